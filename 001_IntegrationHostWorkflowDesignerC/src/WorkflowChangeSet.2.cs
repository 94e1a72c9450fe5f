/*
 * Holds one designer command as a history entry: its id, kind, payload, description, optional
 * group id, the forward and inverse operation lists and the affected setting ids and JSON
 * pointers. It also carries any unrecognised JSON properties so that they survive a save and load
 * round trip. ToJsonObject writes the entry out and TryFromJsonObject validates and reads it back,
 * reporting failures through an error string instead of throwing. WithExtensionDataFrom copies
 * unrecognised properties from another instance, and HasSameReplayShapeAs compares every field
 * except those extras.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed class WorkflowChangeSet
{
    /// <summary>
    /// These are the property names ToJsonObject writes. They are removed from extension data so
    /// stored extras can never clash with or replace a real field. The comparison is ordinal, so
    /// "CommandId" counts as an extra property.
    /// </summary>
    private static readonly HashSet<string> KnownPropertyNames = new(StringComparer.Ordinal)
    {
        "commandId",
        "commandKind",
        "commandPayload",
        "description",
        "historyGroupId",
        "forwardOperations",
        "inverseOperations",
        "affectedSettingIds",
        "affectedJsonPointers"
    };

    private readonly ReadOnlyCollection<WorkflowChangeOperation> forwardOperations;
    private readonly ReadOnlyCollection<WorkflowChangeOperation> inverseOperations;
    private readonly ReadOnlyCollection<Guid> affectedSettingIds;
    private readonly ReadOnlyCollection<string> affectedJsonPointers;
    /// <summary>
    /// Unrecognised top-level properties. Each property value is deep-cloned when the instance is
    /// built and the whole object is cloned again on output, so callers never share these tokens
    /// with the change set.
    /// </summary>
    private readonly JObject extensionData;

    internal WorkflowChangeSet(
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        string description,
        Guid? historyGroupId,
        IEnumerable<WorkflowChangeOperation> forwardOperations,
        IEnumerable<WorkflowChangeOperation> inverseOperations,
        IEnumerable<Guid> affectedSettingIds,
        IEnumerable<string> affectedJsonPointers,
        JObject? extensionData = null)
    {
        // Null strings become empty and a null payload becomes "{}". Every input sequence is
        // copied into an array, so later changes to the caller's collections have no effect here.
        CommandId = commandId;
        CommandKind = commandKind ?? string.Empty;
        CommandPayloadJson = commandPayloadJson ?? "{}";
        Description = description ?? string.Empty;
        HistoryGroupId = historyGroupId;
        this.forwardOperations = Array.AsReadOnly(forwardOperations.ToArray());
        this.inverseOperations = Array.AsReadOnly(inverseOperations.ToArray());
        // Duplicates are dropped and the first occurrence keeps its place, so [a, b, a] becomes
        // [a, b]. Loaded data also passes through here, so duplicates stored in a document do not
        // survive a round trip.
        this.affectedSettingIds = Array.AsReadOnly(affectedSettingIds.Distinct().ToArray());
        this.affectedJsonPointers = Array.AsReadOnly(
            affectedJsonPointers.Distinct(StringComparer.Ordinal).ToArray());
        // Known names are filtered out here as well, so extras passed by any caller are cleaned
        // the same way.
        this.extensionData = new JObject((extensionData ?? new JObject())
            .Properties()
            .Where(property => !KnownPropertyNames.Contains(property.Name))
            .Select(property => new JProperty(property.Name, property.Value.DeepClone())));
    }

    public Guid CommandId { get; }

    public string CommandKind { get; }

    public string CommandPayloadJson { get; }

    public string Description { get; }

    public Guid? HistoryGroupId { get; }

    public IReadOnlyList<WorkflowChangeOperation> ForwardOperations => forwardOperations;

    public IReadOnlyList<WorkflowChangeOperation> InverseOperations => inverseOperations;

    public IReadOnlyList<Guid> AffectedSettingIds => affectedSettingIds;

    public IReadOnlyList<string> AffectedJsonPointers => affectedJsonPointers;

    internal JObject ToJsonObject()
    {
        // The output starts from a copy of the extras and then sets the known fields. Because the
        // extras never hold known names, each known field is appended after them.
        var document = (JObject)extensionData.DeepClone();
        document["commandId"] = CommandId.ToString();
        document["commandKind"] = CommandKind;
        // The payload is kept as a string but written as a nested JSON object, which is what
        // TryFromJsonObject requires.
        document["commandPayload"] = WorkflowJsonSemantics.ParseObject(CommandPayloadJson);
        document["description"] = Description;
        // A missing group id is written as an explicit JSON null, which the reader accepts.
        document["historyGroupId"] = HistoryGroupId is Guid historyGroupId
            ? new JValue(historyGroupId.ToString())
            : JValue.CreateNull();
        document["forwardOperations"] = new JArray(forwardOperations.Select(ToJsonObject));
        document["inverseOperations"] = new JArray(inverseOperations.Select(ToJsonObject));
        document["affectedSettingIds"] = new JArray(affectedSettingIds.Select(id => id.ToString()));
        document["affectedJsonPointers"] = new JArray(affectedJsonPointers);
        return document;
    }

    /// <summary>
    /// On any failure this returns false, leaves changeSet null and puts a message in error.
    /// </summary>
    internal static bool TryFromJsonObject(
        JObject json,
        out WorkflowChangeSet? changeSet,
        out string error)
    {
        changeSet = null;
        error = string.Empty;

        // Each type check comes before Guid.TryParse, so a numeric token is rejected instead of
        // being converted. A missing property gives a null Type, which also fails its check.
        if (json["commandId"]?.Type != JTokenType.String
            || !Guid.TryParse(json["commandId"]?.Value<string>(), out var commandId)
            || json["commandKind"]?.Type != JTokenType.String
            || json["commandPayload"] is not JObject commandPayload
            || json["description"]?.Type != JTokenType.String
            || json["forwardOperations"] is not JArray forwardArray
            || json["inverseOperations"] is not JArray inverseArray
            || json["affectedSettingIds"] is not JArray affectedSettingArray
            || json["affectedJsonPointers"] is not JArray affectedPointerArray)
        {
            error = "A history change set is missing a required field or contains an invalid field type.";
            return false;
        }

        Guid? historyGroupId = null;
        // historyGroupId is optional. A missing or null value gives no group, and a string must
        // parse as a Guid. Any other type, such as the number 42, is rejected.
        if (json["historyGroupId"] is { Type: JTokenType.String })
        {
            if (!Guid.TryParse(json["historyGroupId"]?.Value<string>(), out var parsedGroupId))
            {
                error = "A history change set historyGroupId is invalid.";
                return false;
            }

            historyGroupId = parsedGroupId;
        }
        else if (json["historyGroupId"] is not null && json["historyGroupId"]?.Type != JTokenType.Null)
        {
            error = "A history change set historyGroupId has an invalid type.";
            return false;
        }

        // The second call runs only if the first succeeds, so error holds the message from
        // whichever array failed.
        if (!TryReadOperations(forwardArray, out var forwardOperations, out error)
            || !TryReadOperations(inverseArray, out var inverseOperations, out error))
        {
            return false;
        }

        var affectedSettingIds = new List<Guid>(affectedSettingArray.Count);
        foreach (var token in affectedSettingArray)
        {
            // The first entry that is not a Guid string rejects the whole change set.
            if (token.Type != JTokenType.String
                || !Guid.TryParse(token.Value<string>(), out var id))
            {
                error = "A history change set affectedSettingIds entry is invalid.";
                return false;
            }

            affectedSettingIds.Add(id);
        }

        var affectedPointers = new List<string>(affectedPointerArray.Count);
        foreach (var token in affectedPointerArray)
        {
            if (token.Type != JTokenType.String)
            {
                error = "A history change set affectedJsonPointers entry is invalid.";
                return false;
            }

            affectedPointers.Add(token.Value<string>() ?? string.Empty);
        }

        // This copies every property that is not a known field, so unknown data from the loaded
        // document is kept.
        var extensionData = new JObject(json.Properties()
            .Where(property => !KnownPropertyNames.Contains(property.Name))
            .Select(property => new JProperty(property.Name, property.Value.DeepClone())));

        changeSet = new WorkflowChangeSet(
            commandId,
            json["commandKind"]?.Value<string>() ?? string.Empty,
            commandPayload.ToString(Newtonsoft.Json.Formatting.None),
            json["description"]?.Value<string>() ?? string.Empty,
            historyGroupId,
            forwardOperations,
            inverseOperations,
            affectedSettingIds,
            affectedPointers,
            extensionData);
        return true;
    }

    /// <summary>
    /// Returns a copy that keeps this instance's replay fields but takes the top-level extras from
    /// source. Operations are paired by index, and Zip stops at the shorter list, so with 3
    /// operations here and 2 in source the result has 2.
    /// </summary>
    internal WorkflowChangeSet WithExtensionDataFrom(WorkflowChangeSet source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new WorkflowChangeSet(
            CommandId,
            CommandKind,
            CommandPayloadJson,
            Description,
            HistoryGroupId,
            forwardOperations.Zip(
                source.forwardOperations,
                (operation, sourceOperation) => operation.WithExtensionDataFrom(sourceOperation)),
            inverseOperations.Zip(
                source.inverseOperations,
                (operation, sourceOperation) => operation.WithExtensionDataFrom(sourceOperation)),
            affectedSettingIds,
            affectedJsonPointers,
            source.extensionData);
    }

    /// <summary>
    /// The payload is compared as parsed JSON rather than as text, so a difference only in
    /// formatting still counts as equal. The affected lists are compared in order. Extension data
    /// is ignored.
    /// </summary>
    internal bool HasSameReplayShapeAs(WorkflowChangeSet other)
    {
        ArgumentNullException.ThrowIfNull(other);

        return CommandId == other.CommandId
            && string.Equals(CommandKind, other.CommandKind, StringComparison.Ordinal)
            && JToken.DeepEquals(
                WorkflowJsonSemantics.ParseObject(CommandPayloadJson),
                WorkflowJsonSemantics.ParseObject(other.CommandPayloadJson))
            && string.Equals(Description, other.Description, StringComparison.Ordinal)
            && HistoryGroupId == other.HistoryGroupId
            && OperationsHaveSameReplayShape(forwardOperations, other.forwardOperations)
            && OperationsHaveSameReplayShape(inverseOperations, other.inverseOperations)
            && affectedSettingIds.SequenceEqual(other.affectedSettingIds)
            && affectedJsonPointers.SequenceEqual(
                other.affectedJsonPointers,
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Extras are written first and the five known fields are then set on top of them. A null
    /// valueJson or expectedJson is written as an explicit JSON null.
    /// </summary>
    private static JObject ToJsonObject(WorkflowChangeOperation operation)
    {
        var document = operation.GetExtensionDataClone();
        document["scope"] = operation.Scope.ToString();
        document["kind"] = operation.Kind.ToString();
        document["jsonPointer"] = operation.JsonPointer;
        document["valueJson"] = operation.ValueJson is null
            ? JValue.CreateNull()
            : new JValue(operation.ValueJson);
        document["expectedJson"] = operation.ExpectedJson is null
            ? JValue.CreateNull()
            : new JValue(operation.ExpectedJson);
        return document;
    }

    /// <summary>
    /// Reads the operations in order and stops at the first invalid entry.
    /// </summary>
    private static bool TryReadOperations(
        JArray array,
        out List<WorkflowChangeOperation> operations,
        out string error)
    {
        operations = new List<WorkflowChangeOperation>(array.Count);
        error = string.Empty;
        foreach (var token in array)
        {
            if (token is not JObject document
                || document["scope"]?.Type != JTokenType.String
                || document["kind"]?.Type != JTokenType.String
                || document["jsonPointer"]?.Type != JTokenType.String
                || !Enum.TryParse(document["scope"]?.Value<string>(), out WorkflowChangeScope scope)
                || !Enum.IsDefined(scope)
                || !Enum.TryParse(document["kind"]?.Value<string>(), out WorkflowChangeKind kind)
                || !Enum.IsDefined(kind))
            {
                error = "A history change operation is invalid.";
                return false;
            }

            // A property pattern does not match a missing token, so an absent valueJson or
            // expectedJson passes this check. Only a present value that is neither null nor a
            // string is rejected.
            if (document["valueJson"] is { Type: not (JTokenType.Null or JTokenType.String) }
                || document["expectedJson"] is { Type: not (JTokenType.Null or JTokenType.String) })
            {
                error = "A history change operation JSON value has an invalid type.";
                return false;
            }

            // These literal names must match the fields written by the private ToJsonObject.
            // Otherwise a known field would be copied into the extras as well.
            var extensionData = new JObject(document.Properties()
                .Where(property => property.Name != "scope"
                    && property.Name != "kind"
                    && property.Name != "jsonPointer"
                    && property.Name != "valueJson"
                    && property.Name != "expectedJson")
                .Select(property => new JProperty(property.Name, property.Value.DeepClone())));
            operations.Add(new WorkflowChangeOperation(
                scope,
                kind,
                document["jsonPointer"]?.Value<string>() ?? string.Empty,
                document["valueJson"]?.Type == JTokenType.String
                    ? document["valueJson"]?.Value<string>()
                    : null,
                document["expectedJson"]?.Type == JTokenType.String
                    ? document["expectedJson"]?.Value<string>()
                    : null,
                extensionData));
        }

        return true;
    }

    private static bool OperationsHaveSameReplayShape(
        IReadOnlyList<WorkflowChangeOperation> left,
        IReadOnlyList<WorkflowChangeOperation> right)
    {
        // Counts are compared first because Zip stops at the shorter list, so without this check a
        // longer list could match its own prefix.
        return left.Count == right.Count
            && left.Zip(right, static (leftOperation, rightOperation) => leftOperation.HasSameReplayShapeAs(rightOperation)).All(static matches => matches);
    }
}
