/*
 * Holds one undoable history entry: a command's id, kind, payload and description, the forward and
 * inverse operations that apply and revert it, and the setting ids and JSON pointers it touches.
 * Instances are immutable. The internal constructor snapshots its inputs, drops duplicate ids and
 * pointers, and keeps any unrecognized JSON properties as extension data. ToJsonObject and
 * TryFromJsonObject turn an entry into a JObject and back, carrying unrecognized properties at
 * both the change-set and operation level through a read and write cycle. HasSameReplayShapeAs
 * compares two entries while ignoring that extension data, and WithExtensionDataFrom copies one
 * entry's extension data onto another.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed class WorkflowChangeSet
{
    /// <summary>
    /// Property names written by ToJsonObject, matched case-sensitively. They are filtered out of
    /// extension data so a stored unknown property can never duplicate or override a real field.
    /// </summary>
    private static readonly HashSet<string> KnownPropertyNames = new(StringComparer.Ordinal)
    {
        "commandId", "commandKind", "commandPayload", "description", "historyGroupId",
        "forwardOperations", "inverseOperations", "affectedSettingIds", "affectedJsonPointers"
    };

    private readonly ReadOnlyCollection<WorkflowChangeOperation> forwardOperations;
    private readonly ReadOnlyCollection<WorkflowChangeOperation> inverseOperations;
    private readonly ReadOnlyCollection<Guid> affectedSettingIds;
    private readonly ReadOnlyCollection<string> affectedJsonPointers;
    /// <summary>
    /// Private deep copy of unrecognized top-level properties. It is never handed out directly;
    /// ToJsonObject clones it again before returning.
    /// </summary>
    private readonly JObject extensionData;

    internal WorkflowChangeSet(Guid commandId, string commandKind, string commandPayloadJson,
        string description, Guid? historyGroupId, IEnumerable<WorkflowChangeOperation> forwardOperations,
        IEnumerable<WorkflowChangeOperation> inverseOperations, IEnumerable<Guid> affectedSettingIds,
        IEnumerable<string> affectedJsonPointers, JObject? extensionData = null)
    {
        // Null strings are normalized here, with an empty string for kind and description and "{}"
        // for the payload, so the getters never return null.
        CommandId = commandId; CommandKind = commandKind ?? string.Empty;
        CommandPayloadJson = commandPayloadJson ?? "{}"; Description = description ?? string.Empty;
        // Each list is copied into an array, so later changes to the caller's sequences do not
        // alter this instance.
        HistoryGroupId = historyGroupId; this.forwardOperations = Array.AsReadOnly(forwardOperations.ToArray());
        this.inverseOperations = Array.AsReadOnly(inverseOperations.ToArray());
        // Duplicates are removed while the first occurrence keeps its position; for example the
        // ids [a, b, a] become [a, b]. Pointers are compared ordinally, so "/A" and "/a" both
        // stay.
        this.affectedSettingIds = Array.AsReadOnly(affectedSettingIds.Distinct().ToArray());
        this.affectedJsonPointers = Array.AsReadOnly(affectedJsonPointers.Distinct(StringComparer.Ordinal).ToArray());
        // Known names are stripped and each value is deep-cloned, so the caller's JObject can be
        // mutated afterwards without affecting this instance.
        this.extensionData = new JObject((extensionData ?? new JObject()).Properties()
            .Where(property => !KnownPropertyNames.Contains(property.Name))
            .Select(property => new JProperty(property.Name, property.Value!.DeepClone())));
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
        // The extension data is written first and the known fields are assigned after it, so the
        // known fields always win and the caller may mutate the returned clone.
        JObject json = (JObject)extensionData.DeepClone();
        json["commandId"] = CommandId.ToString(); json["commandKind"] = CommandKind;
        json["commandPayload"] = WorkflowJsonSemantics.ParseObject(CommandPayloadJson);
        json["description"] = Description;
        // The key is always present. A missing group is written as an explicit JSON null, which
        // TryFromJsonObject reads back as no group.
        json["historyGroupId"] = HistoryGroupId?.ToString() is { } value ? new JValue(value) : JValue.CreateNull();
        json["forwardOperations"] = new JArray(forwardOperations.Select(ToJsonObject));
        json["inverseOperations"] = new JArray(inverseOperations.Select(ToJsonObject));
        json["affectedSettingIds"] = new JArray(affectedSettingIds.Select(id => id.ToString()));
        json["affectedJsonPointers"] = new JArray(affectedJsonPointers);
        return json;
    }

    /// <summary>
    /// Returns false with a message and a null changeSet at the first problem found; nothing is
    /// thrown for malformed input. Only historyGroupId may be absent.
    /// </summary>
    internal static bool TryFromJsonObject(JObject json, out WorkflowChangeSet? changeSet, out string error)
    {
        changeSet = null;
        error = string.Empty;
        // The indexer yields null for a missing key, so the null-conditional Type check rejects
        // missing fields and wrong token types alike. The payload must be a JSON object, not a
        // string of JSON.
        if (json["commandId"]?.Type is not JTokenType.String || !Guid.TryParse(json["commandId"]!.Value<string>(), out Guid commandId)
            || json["commandKind"]?.Type is not JTokenType.String
            || json["commandPayload"] is not JObject
            || json["description"]?.Type is not JTokenType.String
        || json["forwardOperations"] is not JArray forwardJson || json["inverseOperations"] is not JArray inverseJson
        || json["affectedSettingIds"] is not JArray settingJson || json["affectedJsonPointers"] is not JArray pointerJson)
        {
            error = "A history change set is missing a required field or contains an invalid field type.";
            return false;
        }

        Guid? groupId = null;
        if (json["historyGroupId"]?.Type is JTokenType.String)
        {
            if (!Guid.TryParse(json["historyGroupId"]!.Value<string>(), out Guid parsedGroup))
            {
                error = "A history change set historyGroupId is invalid.";
                return false;
            }

            groupId = parsedGroup;
        }
        else if (json["historyGroupId"] is not null && json["historyGroupId"]!.Type != JTokenType.Null)
        {
            error = "A history change set historyGroupId has an invalid type.";
            return false;
        }
        // Either call sets error on failure. The inverse list is only read if the forward list
        // succeeded.
        if (!TryReadOperations(forwardJson, out List<WorkflowChangeOperation> forward, out error)
            || !TryReadOperations(inverseJson, out List<WorkflowChangeOperation> inverse, out error))
        {
            return false;
        }

        // Every entry must be a GUID string. Duplicates are accepted here and later removed by the
        // constructor.
        var affectedSettingIds = new List<Guid>(settingJson.Count);
        foreach (JToken setting in settingJson)
        {
            if (setting.Type != JTokenType.String || !Guid.TryParse(setting.Value<string>(), out Guid parsedSetting))
            {
                error = "A history change set affectedSettingIds entry is invalid.";
                return false;
            }

            affectedSettingIds.Add(parsedSetting);
        }

        var affectedPointers = new List<string>(pointerJson.Count);
        foreach (JToken pointer in pointerJson)
        {
            if (pointer.Type != JTokenType.String)
            {
                error = "A history change set affectedJsonPointers entry is invalid.";
                return false;
            }

            // Only the token type is checked; pointer syntax is not validated.
            affectedPointers.Add(pointer.Value<string>() ?? string.Empty);
        }
        // Unrecognized top-level properties are deep-copied so they are written back out by
        // ToJsonObject.
        var unknown = new JObject(json.Properties()
            .Where(property => !KnownPropertyNames.Contains(property.Name))
            .Select(property => new JProperty(property.Name, property.Value!.DeepClone())));
        // The payload object is re-serialized without indentation, so the original whitespace and
        // layout of the payload are not kept.
        changeSet = new WorkflowChangeSet(
            commandId, json["commandKind"]!.Value<string>() ?? string.Empty, ((JToken)json["commandPayload"]!).ToString(Newtonsoft.Json.Formatting.None),
            json["description"]!.Value<string>() ?? string.Empty, groupId, forward, inverse,
            affectedSettingIds, affectedPointers, unknown);
        return true;
    }

    /// <summary>
    /// Keeps this entry's replay data but takes the extension data from source, and pairs
    /// operations by index. Zip stops at the shorter list, so if source has fewer operations the
    /// result has fewer too.
    /// </summary>
    internal WorkflowChangeSet WithExtensionDataFrom(WorkflowChangeSet source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new WorkflowChangeSet(
            CommandId, CommandKind, CommandPayloadJson, Description, HistoryGroupId,
            forwardOperations.Zip(source.forwardOperations, (operation, sourceOperation)
                => operation.WithExtensionDataFrom(sourceOperation)),
            inverseOperations.Zip(source.inverseOperations, (operation, sourceOperation)
                => operation.WithExtensionDataFrom(sourceOperation)),
            affectedSettingIds, affectedJsonPointers, source.extensionData);
    }

    /// <summary>Compares replay semantics, ignoring unknown future metadata captured for round-tripping.</summary>
    internal bool HasSameReplayShapeAs(WorkflowChangeSet other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Payloads are compared as parsed JSON, so formatting differences in the strings do not
        // matter. Setting ids must match in order. Pointers match either in order or after an
        // ordinal sort; because the constructor already removed duplicates, the sorted comparison
        // amounts to set equality.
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
            && (affectedJsonPointers.SequenceEqual(other.affectedJsonPointers, StringComparer.Ordinal)
                || affectedJsonPointers.OrderBy(pointer => pointer, StringComparer.Ordinal)
                    .SequenceEqual(other.affectedJsonPointers.OrderBy(pointer => pointer, StringComparer.Ordinal),
                        StringComparer.Ordinal));
    }

    /// <summary>
    /// Extension data goes in first, and the five known keys overwrite any same-named entries. Enum
    /// values are written by name, which is the form TryReadOperations parses case-sensitively.
    /// </summary>
    private static JObject ToJsonObject(WorkflowChangeOperation operation)
    {
        JObject result = operation.GetExtensionDataClone();
        result["scope"] = operation.Scope.ToString();
        result["kind"] = operation.Kind.ToString();
        result["jsonPointer"] = operation.JsonPointer;
        result["valueJson"] = operation.ValueJson is null ? JValue.CreateNull() : operation.ValueJson;
        result["expectedJson"] = operation.ExpectedJson is null ? JValue.CreateNull() : operation.ExpectedJson;
        return result;
    }

    /// <summary>
    /// Aborts on the first invalid element and returns false; the partially filled list is then
    /// left as it is.
    /// </summary>
    private static bool TryReadOperations(JArray array, out List<WorkflowChangeOperation> operations, out string error)
    {
        operations = new List<WorkflowChangeOperation>(array.Count);
        error = string.Empty;
        foreach (JToken token in array)
        {
            // Enum.TryParse also accepts numeric strings. For example, "99" parses to an undefined
            // value, and the IsDefined check is what rejects it.
            if (token is not JObject json || json["scope"]?.Type is not JTokenType.String
                || json["kind"]?.Type is not JTokenType.String
                || json["jsonPointer"]?.Type is not JTokenType.String
                || !Enum.TryParse(json["scope"]!.Value<string>(), false, out WorkflowChangeScope scope) || !Enum.IsDefined(scope)
                || !Enum.TryParse(json["kind"]!.Value<string>(), false, out WorkflowChangeKind kind) || !Enum.IsDefined(kind))
            {
                error = "A history change operation is invalid.";
                return false;
            }
            // valueJson and expectedJson hold JSON text as strings. Absent or null means no value,
            // while any other token type, such as an inline object, is an error.
            if (json["valueJson"] is { Type: not JTokenType.String and not JTokenType.Null }
                || json["expectedJson"] is { Type: not JTokenType.String and not JTokenType.Null })
            {
                error = "A history change operation JSON value has an invalid type.";
                return false;
            }

            // Unrecognized per-operation properties are preserved for round-tripping, just as at
            // the change-set level.
            var unknown = new JObject(json.Properties()
                .Where(property => property.Name is not ("scope" or "kind" or "jsonPointer" or "valueJson" or "expectedJson"))
                .Select(property => new JProperty(property.Name, property.Value!.DeepClone())));
            operations.Add(new WorkflowChangeOperation(
                scope, kind, json["jsonPointer"]!.Value<string>() ?? string.Empty,
                json["valueJson"]?.Type is JTokenType.String ? json["valueJson"]!.Value<string>() : null,
                json["expectedJson"]?.Type is JTokenType.String ? json["expectedJson"]!.Value<string>() : null,
                unknown));
        }
        return true;
    }

    /// <summary>
    /// Operation lists match either pairwise in order or, as a fallback, as the same multiset. The
    /// fallback applies only when no two operations in either list share a scope and pointer.
    /// </summary>
    private static bool OperationsHaveSameReplayShape(
        IReadOnlyList<WorkflowChangeOperation> left,
        IReadOnlyList<WorkflowChangeOperation> right)
    {
        if (left.Count != right.Count) return false;
        // This is the fast path for identical order. It is also the only way two lists with
        // repeated places can match.
        if (left.Zip(right, static (leftOperation, rightOperation)
            => leftOperation.HasSameReplayShapeAs(rightOperation)).All(static matches => matches)) return true;

        // Builds one sortable string per operation, joined with the unit-separator control
        // character. A null value becomes "\0", so a null value and an empty string produce
        // different keys.
        static string Key(WorkflowChangeOperation operation)
        {
            const char separator = '\u001F';
            return string.Join(separator, operation.Scope, operation.Kind, operation.JsonPointer,
                operation.ValueJson ?? "\0", operation.ExpectedJson ?? "\0");
        }
        // True when every (Scope, JsonPointer) pair is unique. For example, two operations on the
        // same scope and "/a" make this false.
        static bool DistinctPlaces(IReadOnlyList<WorkflowChangeOperation> operations)
            => operations.Select(operation => (operation.Scope, operation.JsonPointer)).Distinct().Count()
                == operations.Count;

        // Sorting both key lists ordinally and comparing them in order tests multiset equality,
        // which ignores the order of the operations.
        return DistinctPlaces(left) && DistinctPlaces(right)
            && left.Select(Key).OrderBy(key => key, StringComparer.Ordinal)
                .SequenceEqual(right.Select(Key).OrderBy(key => key, StringComparer.Ordinal), StringComparer.Ordinal);
    }
}
