/*
 * Folds a list of already-applied child change sets into one change set that redoes and undoes
 * them as a unit, and parses back the JSON descriptor that lists those children.
 * TryCreateChangeSet validates each child, joins the forward operations in child order and the
 * inverse operations in reverse child order, then replays both through WorkflowChangeSetApplier.
 * That replay proves the forward pass yields the declared final state and the inverse pass
 * restores the base state exactly. CreatePayload writes the descriptor embedded in the result, and
 * TryReadPayload checks that shape strictly when reading it back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// One parsed entry of a batch descriptor; PayloadJson is the child's payload object re-serialized
/// without indentation.
/// </summary>
internal sealed record WorkflowAiHistoryCommandDescriptor(
    int SchemaVersion,
    string Kind,
    Guid CommandId,
    string PayloadJson);

internal static class WorkflowAiHistoryBatchHistory
{
    /// <summary>
    /// Kind given to batch change sets; both methods reject children whose kind has the
    /// workflow.internal. prefix, so a batch cannot contain another batch.
    /// </summary>
    internal const string CommandKind = "workflow.internal.aiHistoryBatch.v1";
    /// <summary>
    /// Serves as both the descriptor's top-level version and each entry's schemaVersion, and the
    /// reader requires both to equal it.
    /// </summary>
    internal const int DescriptorVersion = 1;
    internal const string Description = "AI request";

    /// <summary>
    /// May return true with a null changeSet when the children cancel out, so callers must check
    /// changeSet as well as the result; error stays empty on success.
    /// </summary>
    internal static bool TryCreateChangeSet(
        WorkflowDocumentState baseState,
        WorkflowDocumentState finalState,
        Guid batchId,
        IReadOnlyList<WorkflowChangeSet> children,
        out WorkflowChangeSet? changeSet,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(baseState);
        ArgumentNullException.ThrowIfNull(finalState);
        ArgumentNullException.ThrowIfNull(children);
        changeSet = null;
        error = string.Empty;
        if (batchId == Guid.Empty)
        {
            error = "A private AI history batch requires a non-empty batch ID.";
            return false;
        }

        if (children.Count == 0)
        {
            error = "A private AI history batch requires at least one applied command.";
            return false;
        }

        // Collects child IDs so that a repeated CommandId fails the whole batch.
        var commandIds = new HashSet<Guid>();
        foreach (var child in children)
        {
            // Rejects a child that lacks an ID or kind, is itself internal, already belongs to a
            // history group, has no forward operations, or repeats an earlier ID.
            if (child.CommandId == Guid.Empty
                || string.IsNullOrWhiteSpace(child.CommandKind)
                || child.CommandKind.StartsWith("workflow.internal.", StringComparison.Ordinal)
                || child.HistoryGroupId is not null
                || child.ForwardOperations.Count == 0
                || !commandIds.Add(child.CommandId))
            {
                error = "A private AI history batch contains an invalid, grouped, internal, or duplicate child command.";
                return false;
            }

            try
            {
                // Parsed here only as a check; CreatePayload parses the same text again later and
                // would throw on it without this check.
                _ = WorkflowJsonSemantics.ParseObject(child.CommandPayloadJson);
            }
            catch (Exception exception) when (exception is JsonException or ArgumentException)
            {
                error = "A private AI history batch child payload is not a JSON object.";
                return false;
            }
        }

        var forward = children
            .SelectMany(child => child.ForwardOperations)
            .ToArray();
        // Undo must run the last child's inverse first: for children A then B, forward is
        // A.forward + B.forward and inverse is B.inverse + A.inverse, each child's own inverse
        // order kept.
        var inverse = children
            .Reverse()
            .SelectMany(child => child.InverseOperations)
            .ToArray();
        // The forward operations are replayed from the base state rather than trusting finalState;
        // the applier's own error text is kept when it supplies one.
        if (!WorkflowChangeSetApplier.TryApplyAtomically(
                baseState.Document,
                baseState.EditorState,
                forward,
                out var computedDocument,
                out var computedEditorState,
                out error))
        {
            error = string.IsNullOrWhiteSpace(error)
                ? "The private AI history batch forward operations are invalid."
                : error;
            return false;
        }

        WorkflowDocumentState computedState;
        // Building a state from the computed JSON can throw; those exception types become a false
        // result carrying the exception message.
        try
        {
            computedState = WorkflowDocumentState.Create(computedDocument, computedEditorState);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            error = exception.Message;
            return false;
        }

        if (!StatesExactlyMatch(computedState, finalState))
        {
            error = "The private AI history batch does not reproduce its declared final state.";
            return false;
        }

        // Undo is replayed from finalState, which at this point is known to equal the forward
        // result.
        if (!WorkflowChangeSetApplier.TryApplyAtomically(
                finalState.Document,
                finalState.EditorState,
                inverse,
                out var restoredDocument,
                out var restoredEditorState,
                out error))
        {
            error = string.IsNullOrWhiteSpace(error)
                ? "The private AI history batch inverse operations are invalid."
                : error;
            return false;
        }

        WorkflowDocumentState restoredState;
        try
        {
            restoredState = WorkflowDocumentState.Create(restoredDocument, restoredEditorState);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            error = exception.Message;
            return false;
        }

        if (!StatesExactlyMatch(restoredState, baseState))
        {
            error = "The private AI history batch does not restore its exact base state.";
            return false;
        }

        // When the children leave both document and editor state unchanged, the call succeeds but
        // changeSet stays null.
        if (StatesExactlyMatch(baseState, finalState))
        {
            return true;
        }

        // The batch ID becomes the command ID, and the affected setting IDs and JSON pointers are
        // passed as sequences concatenated from every child in order.
        changeSet = new WorkflowChangeSet(
            batchId,
            CommandKind,
            CreatePayload(children).ToString(Formatting.None),
            Description,
            null,
            forward,
            inverse,
            children.SelectMany(child => child.AffectedSettingIds),
            children.SelectMany(child => child.AffectedJsonPointers),
            null);
        return true;
    }

    /// <summary>
    /// On any failure commands is empty and error is set; declaredPayload still holds the parsed
    /// object when only the shape checks fail.
    /// </summary>
    internal static bool TryReadPayload(
        string payloadJson,
        out IReadOnlyList<WorkflowAiHistoryCommandDescriptor> commands,
        out JObject? declaredPayload,
        out string error)
    {
        commands = [];
        declaredPayload = null;
        error = string.Empty;
        try
        {
            declaredPayload = WorkflowJsonSemantics.ParseObject(payloadJson);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            error = "The private AI history batch descriptor is not valid JSON.";
            return false;
        }

        // Top level must have exactly descriptorVersion and commands, an integer version equal to
        // DescriptorVersion, and a non-empty array. The Integer type test rejects 1.0 or "1" even
        // though Value<int> could convert them; {"descriptorVersion":1,"commands":[]} fails on the
        // empty array.
        if (declaredPayload.Properties().Count() != 2
            || declaredPayload.Properties().Any(property => property.Name is not ("descriptorVersion" or "commands"))
            || declaredPayload["descriptorVersion"] is not JValue { Type: JTokenType.Integer }
            || !TryReadInt(declaredPayload["descriptorVersion"], out var descriptorVersion)
            || descriptorVersion != DescriptorVersion
            || declaredPayload["commands"] is not JArray declaredCommands
            || declaredCommands.Count == 0)
        {
            error = "The private AI history batch descriptor has an invalid shape.";
            return false;
        }

        var parsed = new List<WorkflowAiHistoryCommandDescriptor>(declaredCommands.Count);
        var commandIds = new HashSet<Guid>();
        foreach (var token in declaredCommands)
        {
            // Each entry needs exactly four keys, an integer schemaVersion equal to
            // DescriptorVersion, and a non-blank, untrimmed-free, non-internal kind. It also needs
            // a non-empty GUID string commandId not seen before and an object payload; for
            // example, kind " x" fails the trim comparison.
            if (token is not JObject command
                || command.Properties().Count() != 4
                || command.Properties().Any(property => property.Name is not ("schemaVersion" or "kind" or "commandId" or "payload"))
                || command["schemaVersion"] is not JValue { Type: JTokenType.Integer }
                || !TryReadInt(command["schemaVersion"], out var commandSchemaVersion)
                || commandSchemaVersion != DescriptorVersion
                || command["kind"] is not JValue { Type: JTokenType.String } kind
                || string.IsNullOrWhiteSpace(kind.Value<string>())
                || !string.Equals(kind.Value<string>(), kind.Value<string>()?.Trim(), StringComparison.Ordinal)
                || kind.Value<string>()!.StartsWith("workflow.internal.", StringComparison.Ordinal)
                || command["commandId"] is not JValue { Type: JTokenType.String } commandId
                || !Guid.TryParse(commandId.Value<string>(), out var parsedCommandId)
                || parsedCommandId == Guid.Empty
                || !commandIds.Add(parsedCommandId)
                || command["payload"] is not JObject descriptorPayload)
            {
                error = "The private AI history batch contains an invalid or duplicate command descriptor.";
                return false;
            }

            parsed.Add(new WorkflowAiHistoryCommandDescriptor(
                commandSchemaVersion,
                kind.Value<string>()!,
                parsedCommandId,
                descriptorPayload.ToString(Formatting.None)));
        }

        commands = parsed.AsReadOnly();
        return true;
    }

    /// <summary>
    /// Writes one entry per child in order, embedding each payload as a JSON object rather than a
    /// string, which is the form TryReadPayload requires.
    /// </summary>
    private static JObject CreatePayload(IReadOnlyList<WorkflowChangeSet> children)
        => new()
        {
            ["descriptorVersion"] = DescriptorVersion,
            ["commands"] = new JArray(children.Select(child => new JObject
            {
                ["schemaVersion"] = DescriptorVersion,
                ["kind"] = child.CommandKind,
                ["commandId"] = child.CommandId.ToString(),
                ["payload"] = WorkflowJsonSemantics.ParseObject(child.CommandPayloadJson)
            }))
        };

    /// <summary>
    /// Compares values structurally with JToken.DeepEquals for both the document and the editor
    /// state, so whitespace in the original text does not matter.
    /// </summary>
    private static bool StatesExactlyMatch(WorkflowDocumentState left, WorkflowDocumentState right)
        => JToken.DeepEquals(left.Document, right.Document)
            && JToken.DeepEquals(left.EditorState, right.EditorState);

    /// <summary>
    /// Called only after the Integer type test, so failures here come from range: 3000000000 throws
    /// OverflowException and yields false.
    /// </summary>
    private static bool TryReadInt(JToken? token, out int value)
    {
        value = 0;
        try
        {
            value = token!.Value<int>();
            return true;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or InvalidCastException)
        {
            return false;
        }
    }
}
