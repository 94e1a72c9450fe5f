/*
 * Builds one combined history change set for all commands applied during a single AI turn, and
 * reads its JSON descriptor back. TryCreateChangeSet checks each child change set and joins their
 * forward operations in order and their inverse operations in reverse order. It then replays both
 * lists and requires exact JSON equality in both directions before it emits a change set. That
 * change set's payload lists each child's kind, id and payload, and TryReadPayload parses that
 * descriptor with strict shape rules. WorkflowAiHistoryBatch holds the owner session, a fresh
 * batch id and the disposition that Complete sets.
 */
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Recorder for the history batch of one AI turn.
/// </summary>
internal sealed class WorkflowAiHistoryBatch {
    private WorkflowAiHistoryBatch(Guid ownerSessionId) {
        OwnerSessionId = ownerSessionId;
        // Each batch gets a new random id, so it passes the non-empty batch id check in
        // TryCreateChangeSet.
        BatchId = Guid.NewGuid();
    }

    internal Guid OwnerSessionId { get; }
    internal Guid BatchId { get; }
    internal WorkflowAiHistoryBatchDisposition Disposition { get; private set; }

    internal static WorkflowAiHistoryBatch Create(Guid ownerSessionId) =>
        new(ownerSessionId);

    /// <summary>
    /// Rejects the enum's default value, which is what Disposition holds before any call. A later
    /// call overwrites an earlier disposition.
    /// </summary>
    internal void Complete(WorkflowAiHistoryBatchDisposition disposition) {
        if (disposition == default) {
            throw new ArgumentOutOfRangeException(nameof(disposition));
        }

        Disposition = disposition;
    }
}

internal sealed record WorkflowAiHistoryCommandDescriptor(
    int SchemaVersion,
    string Kind,
    Guid CommandId,
    string PayloadJson);

internal static class WorkflowAiHistoryBatchHistory {
    /// <summary>
    /// This kind starts with the same "workflow.internal." prefix that both child commands and
    /// descriptor kinds refuse, so a batch change set cannot become a child of another batch.
    /// </summary>
    internal const string CommandKind = "workflow.internal.aiHistoryBatch.v1";
    internal const int DescriptorVersion = 1;
    internal const string Description = "AI request";

    /// <summary>
    /// Succeeds only if the forward operations take baseState exactly to finalState and the inverse
    /// operations take finalState exactly back to baseState. If base and final are already equal,
    /// it returns true with changeSet still null, so callers must check for null.
    /// </summary>
    internal static bool TryCreateChangeSet(
        WorkflowDocumentState baseState,
        WorkflowDocumentState finalState,
        Guid batchId,
        IReadOnlyList<WorkflowChangeSet> children,
        out WorkflowChangeSet? changeSet,
        out string error) {

        ArgumentNullException.ThrowIfNull(baseState);
        ArgumentNullException.ThrowIfNull(finalState);
        ArgumentNullException.ThrowIfNull(children);
        changeSet = null;
        error = string.Empty;
        if (batchId == Guid.Empty) {
            error = "A private AI history batch requires a non-empty batch ID.";
            return false;
        }

        if (children.Count == 0) {
            error = "A private AI history batch requires at least one applied command.";
            return false;
        }

        // Collects child command ids. HashSet.Add returns false for a repeated id, and that child
        // is then treated as invalid.
        HashSet<Guid> childIds = [];
        foreach (WorkflowChangeSet child in children) {
            // A child is rejected if it has an empty id, a blank kind, an internal kind, an
            // existing history group, no forward operations, or an id already seen.
            bool invalidChild = child.CommandId == Guid.Empty ||
                string.IsNullOrWhiteSpace(child.CommandKind) ||
                child.CommandKind.StartsWith("workflow.internal.", StringComparison.Ordinal) ||
                child.HistoryGroupId is not null ||
                child.ForwardOperations.Count == 0 ||
                !childIds.Add(child.CommandId);

            if (invalidChild) {
                error = "A private AI history batch contains an invalid, grouped, internal, or duplicate child command.";
                return false;
            }

            // The payload must parse as a JSON object because CreatePayload parses it again to
            // embed it in the descriptor.
            try {
                _ = WorkflowJsonSemantics.ParseObject(child.CommandPayloadJson);
            } catch (Exception ex) when (ex is JsonException or ArgumentException) {
                error = "A private AI history batch child payload is not a JSON object.";
                return false;
            }
        }

        WorkflowChangeOperation[] forwardOperations = children
            .SelectMany(child => child.ForwardOperations)
            .ToArray();
        // Undo must run in the opposite order. For children A then B, forward is A's operations
        // then B's, and inverse is B's inverse operations then A's, each child's list kept in its
        // stored order.
        WorkflowChangeOperation[] inverseOperations = children
            .Reverse()
            .SelectMany(child => child.InverseOperations)
            .ToArray();

        if (!WorkflowChangeSetApplier.TryApplyAtomically(
                baseState.Document,
                baseState.EditorState,
                forwardOperations,
                out JObject? projectedDocument,
                out JObject? projectedEditorState,
                out error)) {
            // Keeps the applier's own message when it gives one and falls back to a generic
            // message only when it is blank.
            error = string.IsNullOrWhiteSpace(error)
                ? "The private AI history batch forward operations are invalid."
                : error;
            return false;
        }

        WorkflowDocumentState projectedState;
        try {
            projectedState = WorkflowDocumentState.Create(
                projectedDocument!,
                projectedEditorState!);
        } catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException) {
            error = ex.Message;
            return false;
        }

        // The forward replay must reproduce finalState in both the document and the editor state,
        // not just the document.
        if (!StatesExactlyMatch(projectedState, finalState)) {
            error = "The private AI history batch does not reproduce its declared final state.";
            return false;
        }

        // Replays the inverse list from finalState to prove that undoing the whole batch lands
        // exactly on baseState.
        if (!WorkflowChangeSetApplier.TryApplyAtomically(
                finalState.Document,
                finalState.EditorState,
                inverseOperations,
                out JObject? restoredDocument,
                out JObject? restoredEditorState,
                out error)) {
            error = string.IsNullOrWhiteSpace(error)
                ? "The private AI history batch inverse operations are invalid."
                : error;
            return false;
        }

        WorkflowDocumentState restoredState;
        try {
            restoredState = WorkflowDocumentState.Create(
                restoredDocument!,
                restoredEditorState!);
        } catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException) {
            error = ex.Message;
            return false;
        }

        if (!StatesExactlyMatch(restoredState, baseState)) {
            error = "The private AI history batch does not restore its exact base state.";
            return false;
        }

        // A turn whose commands cancel out produces no history entry but still counts as success.
        if (StatesExactlyMatch(baseState, finalState)) {
            return true;
        }

        // The batch is recorded under batchId and the internal kind. Affected setting ids and JSON
        // pointers are concatenated from all children in child order.
        changeSet = new WorkflowChangeSet(
            batchId,
            CommandKind,
            CreatePayload(children).ToString(Formatting.None),
            Description,
            historyGroupId: null,
            forwardOperations,
            inverseOperations,
            children.SelectMany(child => child.AffectedSettingIds),
            children.SelectMany(child => child.AffectedJsonPointers),
            null);
        return true;
    }

    /// <summary>
    /// Accepts only the exact shape CreatePayload writes: an object with "descriptorVersion" equal
    /// to 1 and a non-empty "commands" array. On failure, commands stays empty, and declaredPayload
    /// is null only when parsing failed.
    /// </summary>
    internal static bool TryReadPayload(
        string payloadJson,
        out IReadOnlyList<WorkflowAiHistoryCommandDescriptor> commands,
        out JObject? declaredPayload,
        out string error) {
        commands = Array.Empty<WorkflowAiHistoryCommandDescriptor>();
        declaredPayload = null;
        error = string.Empty;
        try {
            declaredPayload = WorkflowJsonSemantics.ParseObject(payloadJson);
        } catch (Exception ex) when (ex is JsonException or ArgumentException) {
            error = "The private AI history batch descriptor is not valid JSON.";
            return false;
        }

        // The version must be a JSON integer token, so a string "1" or a float 1.0 fails the
        // token-type test even where TryReadInt could convert it. Extra or missing top-level
        // properties also fail.
        if (declaredPayload.Properties().Count() != 2 ||
            declaredPayload.Properties().Any(property => property.Name is not ("descriptorVersion" or "commands")) ||
            declaredPayload["descriptorVersion"] is not JValue descriptorVersionValue ||
            descriptorVersionValue.Type != JTokenType.Integer ||
            !TryReadInt(declaredPayload["descriptorVersion"], out int declaredDescriptorVersion) ||
            declaredDescriptorVersion != DescriptorVersion ||
            declaredPayload["commands"] is not JArray declaredCommands ||
            declaredCommands.Count == 0) {
            error = "The private AI history batch descriptor has an invalid shape.";
            return false;
        }

        List<WorkflowAiHistoryCommandDescriptor> parsed = new(declaredCommands.Count);
        HashSet<Guid> ids = [];
        foreach (JToken token in declaredCommands) {
            // Each entry needs exactly four properties: an integer schemaVersion of 1, a non-blank
            // untrimmed-free kind outside the internal prefix, a string commandId that parses to a
            // non-empty GUID not already seen, and an object payload.
            if (token is not JObject entry ||
                entry.Properties().Count() != 4 ||
                entry.Properties().Any(property =>
                    property.Name is not ("schemaVersion" or "kind" or "commandId" or "payload")) ||
                entry["schemaVersion"] is not JValue schemaVersionValue ||
                schemaVersionValue.Type != JTokenType.Integer ||
                !TryReadInt(entry["schemaVersion"], out int schemaVersion) ||
                schemaVersion != 1 ||
                entry["kind"] is not JValue kindValue ||
                kindValue.Type != JTokenType.String ||
                string.IsNullOrWhiteSpace(entry["kind"]!.Value<string>()) ||
                !string.Equals(entry["kind"]!.Value<string>(), entry["kind"]!.Value<string>()?.Trim(), StringComparison.Ordinal) ||
                entry["kind"]!.Value<string>()!.StartsWith("workflow.internal.", StringComparison.Ordinal) ||
                entry["commandId"] is not JValue commandIdValue ||
                commandIdValue.Type != JTokenType.String ||
                !Guid.TryParse(entry["commandId"]!.Value<string>(), out Guid commandId) ||
                commandId == Guid.Empty ||
                !ids.Add(commandId) ||
                entry["payload"] is not JObject payload) {
                error = "The private AI history batch contains an invalid or duplicate command descriptor.";
                return false;
            }

            // The payload is stored as compact JSON text, the same form CreatePayload writes.
            parsed.Add(new(
                schemaVersion,
                entry["kind"]!.Value<string>()!,
                commandId,
                payload.ToString(Formatting.None)));
        }

        commands = parsed.AsReadOnly();
        return true;
    }

    /// <summary>
    /// Writes the descriptor that TryReadPayload accepts. schemaVersion is always 1, and each
    /// child's payload is embedded as a parsed object rather than a string.
    /// </summary>
    private static JObject CreatePayload(IReadOnlyList<WorkflowChangeSet> children) =>
        new() {
            ["descriptorVersion"] = DescriptorVersion,
            ["commands"] = new JArray(children.Select(child => new JObject {
                ["schemaVersion"] = 1,
                ["kind"] = child.CommandKind,
                ["commandId"] = child.CommandId.ToString(),
                ["payload"] = WorkflowJsonSemantics.ParseObject(child.CommandPayloadJson)
            }))
        };

    /// <summary>
    /// Two states match only when both their documents and their editor states are deeply equal as
    /// JSON.
    /// </summary>
    private static bool StatesExactlyMatch(WorkflowDocumentState left, WorkflowDocumentState right) {
        return JToken.DeepEquals(left.Document, right.Document) &&
            JToken.DeepEquals(left.EditorState, right.EditorState);
    }

    /// <summary>
    /// Returns false with value 0 when the token cannot convert to int, for example when it is out
    /// of range.
    /// </summary>
    private static bool TryReadInt(JToken? token, out int value) {
        value = 0;
        try {
            value = token!.Value<int>();
            return true;
        } catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException) {
            return false;
        }
    }
}
