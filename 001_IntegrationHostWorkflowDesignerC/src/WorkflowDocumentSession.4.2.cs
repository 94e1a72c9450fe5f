/*
 * Checks that a saved draft's undo/redo history really leads to the draft's current document and
 * editor state, and builds previews for the session's commands. Validation first undoes the
 * entries before the history cursor, newest first, to rebuild a starting state. It then replays
 * every recorded command forward in a fresh session and requires each regenerated change set, and
 * the state at the cursor, to match. The three private history kinds (legacy transaction, AI
 * batch, template text gesture) get dedicated preview paths that replay uses. Every preview method
 * turns a semantics helper's result into a Ready, NoChange or Rejected preview through
 * CreatePreview, without changing this session's state.
 */
using System.Xml;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Returns true only if the whole chain checks out, and then gives back the history rebuilt
    /// from replay. Entries below HistoryCursor are undo entries; entries at or above it are redo
    /// entries. Redo entries are never undone here but are still replayed. So with 5 entries and
    /// cursor 2, entries 1 and 0 are undone, then entries 0 through 4 are replayed, and the state
    /// after entry 1 must equal the current state.
    /// </summary>
    private static bool TryValidateDraftHistory(
        WorkflowDocumentState currentState,
        WorkflowDraftEnvelope envelope,
        out IReadOnlyList<WorkflowChangeSet> validatedHistory,
        out WorkflowDiagnostic? diagnostic)
    {
        validatedHistory = Array.Empty<WorkflowChangeSet>();
        // Even on success the diagnostic out value is a non-null placeholder with code
        // draft.history.valid and an empty message, so callers must rely on the return value, not
        // on a null check.
        diagnostic = DraftDiagnostic("draft.history.valid", string.Empty);

        // Deep clones keep the rewind from touching the live state's JSON tokens; the cursors are
        // replaced with fresh objects at each successful step.
        var documentCursor = (JObject)currentState.Document.DeepClone();
        var editorCursor = (JObject)currentState.EditorState.DeepClone();
        // Counts down so the newest undoable entry is reversed first. A cursor of 0 skips the
        // loop, so the start state is the current state.
        for (var index = envelope.HistoryCursor - 1; index >= 0; index--)
        {
            // Applies the entry's inverse operations; on failure the cursors keep their previous
            // values and validation stops at this index.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    documentCursor, editorCursor, envelope.History[index].InverseOperations,
                    out var reconstructedDocument,
                    out var reconstructedEditor,
                    out var failure))
            {
                diagnostic = DraftDiagnostic(
                    "draft.history.chain.invalid",
                    $"Draft history entry {index} cannot reconstruct its prior state: {failure}");
                return false;
            }

            documentCursor = reconstructedDocument;
            editorCursor = reconstructedEditor;
        }

        WorkflowDocumentState reconstructedStart;
        // Create validates the rebuilt JSON. Only JSON, argument and invalid-operation exceptions
        // become a draft diagnostic; any other exception propagates to the caller.
        try
        {
            reconstructedStart = WorkflowDocumentState.Create(documentCursor, editorCursor);
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException)
        {
            diagnostic = DraftDiagnostic(
                "draft.history.chain.invalid",
                "Draft history cannot reconstruct a valid starting state: " + exception.Message);
            return false;
        }

        // The replay session starts from the rebuilt state with no history and version 0, and it
        // may replay historical custom transformer catalog actions. Its baseline fingerprint is
        // the start state's own fingerprint.
        var replay = new WorkflowDocumentSession(
            reconstructedStart,
            reconstructedStart.SaveFingerprint,
            envelope.BaseServerRevision,
            Array.Empty<WorkflowChangeSet>(),
            historyCursor: 0,
            historyLimit: envelope.HistoryLimit,
            version: 0,
            allowHistoricalCustomTransformerCatalogReplay: true);

        var replayCommittedHistory = new List<WorkflowChangeSet>(envelope.History.Count);
        for (var index = 0; index < envelope.History.Count; index++)
        {
            // Checked before entry `index` is replayed, so the replay state here is the state
            // after entries 0 to index-1, which must equal the draft's current state. A cursor
            // equal to History.Count never reaches this branch and is checked after the loop.
            if (index == envelope.HistoryCursor && !StatesExactlyMatch(replay.state, currentState))
            {
                diagnostic = DraftDiagnostic(
                    "draft.history.cursorMismatch",
                    "The draft document and editor state do not match the declared history cursor.");
                return false;
            }

            var expected = envelope.History[index];
            // The expected version is taken from the replay session, so each command passes its
            // version check against a counter that advances with every Apply.
            var command = new WorkflowCommandEnvelope(1, expected.CommandKind, expected.CommandId, replay.version, expected.CommandPayloadJson);
            var options = new WorkflowExecutionOptions(expected.HistoryGroupId);
            // The private history kinds go to their own preview builders; any other kind is
            // previewed as an ordinary public command.
            var preview = string.Equals(expected.CommandKind, "workflow.internal.legacyTransaction.v1", StringComparison.Ordinal)
                ? replay.PreviewLegacyHistory(command, options)
                : string.Equals(expected.CommandKind, "workflow.internal.aiHistoryBatch.v1", StringComparison.Ordinal)
                    ? replay.PreviewAiHistoryBatchHistory(command, options)
                : string.Equals(
                    expected.CommandKind,
                    "workflow.internal.templateTextGesture.v1",
                    StringComparison.Ordinal)
                    ? replay.PreviewTemplateTextGestureHistory(command, options)
                    : replay.Preview(command, options);
            // A NoChange preview is rejected here too, because a recorded history entry must
            // produce a change.
            if (preview.Status != WorkflowCommandPreviewStatus.Ready || preview.ChangeSet is null)
            {
                var message = preview.Diagnostics.FirstOrDefault()?.Message ?? "The command was not ready.";
                diagnostic = DraftDiagnostic(
                    "draft.history.commandRejected",
                    $"Draft history entry {index} is not a valid supported command: {message}");
                return false;
            }

            // The recorded entry must have the same replay shape as the change set the command
            // produces now, so a stored change set cannot differ from what its command does.
            if (!expected.HasSameReplayShapeAs(preview.ChangeSet))
            {
                diagnostic = DraftDiagnostic(
                    "draft.history.changeSetMismatch",
                    $"Draft history entry {index} does not match the change set generated by its named command.");
                return false;
            }

            // Apply moves replay.state and replay.version forward so the next entry is previewed
            // against this entry's result.
            var applied = replay.Apply(preview);
            if (applied.Status != WorkflowOperationStatus.Applied || applied.ChangeSet is null)
            {
                diagnostic = DraftDiagnostic(
                    "draft.history.replayFailed",
                    $"Draft history entry {index} could not be replayed atomically.");
                return false;
            }

            // Use the replayed change set, but retain the persisted extension data of the recorded entry.
            replayCommittedHistory.Add(applied.ChangeSet.WithExtensionDataFrom(expected));
        }

        // Covers the cursor at the end of the history, where every entry is an undo entry and the
        // fully replayed state must equal the current state.
        if (envelope.HistoryCursor == envelope.History.Count && !StatesExactlyMatch(replay.state, currentState))
        {
            diagnostic = DraftDiagnostic(
                "draft.history.cursorMismatch",
                "The draft document and editor state do not match the declared history cursor.");
            return false;
        }

        // Only now is the out value replaced; every failure path leaves it as the empty array set
        // at the top.
        validatedHistory = replayCommittedHistory.AsReadOnly();
        return true;
    }

    /// <summary>
    /// Captures the session's workflow id, revisions, fingerprint, history, cursor, limit and
    /// version in one draft envelope. The document and editor state are written as compact JSON
    /// strings. The history list is passed in as it is, and the schema version is fixed at 1.
    /// </summary>
    private WorkflowDraftEnvelope CreateDraftEnvelopeUnderLock(
        DateTimeOffset savedAtUtc,
        JObject extensionData)
    {
        return new WorkflowDraftEnvelope(
            schemaVersion: 1,
            workflowId: WorkflowId,
            baseServerRevision: baseServerRevision,
            baselineSaveFingerprint: baselineSaveFingerprint,
            documentJson: state.Document.ToString(Newtonsoft.Json.Formatting.None),
            editorStateJson: state.EditorState.ToString(Newtonsoft.Json.Formatting.None),
            history: history,
            historyCursor: historyCursor,
            historyLimit: historyLimit,
            version: version,
            savedAtUtc: savedAtUtc,
            extensionData: extensionData);
    }
    /// <summary>
    /// Accepts an AI batch only when the kind matches, the command id is not empty and no history
    /// group is given. It replays each child command in a throwaway session and merges the children
    /// into one change set. The merged change set's payload must deep-equal the batch payload that
    /// was supplied.
    /// </summary>
    private WorkflowCommandPreview PreviewAiHistoryBatchHistory(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // Starts out empty because the out assignment only happens when TryReadPayload is reached.
        // If an earlier condition fails, the generic invalid-descriptor message is used.
        var descriptorError = string.Empty;
        if (string.Equals(envelope.Kind, "workflow.internal.aiHistoryBatch.v1", StringComparison.Ordinal) &&
            envelope.CommandId != Guid.Empty &&
            !options.HistoryGroupId.HasValue &&
            WorkflowAiHistoryBatchHistory.TryReadPayload(
                envelope.PayloadJson,
                out var descriptors,
                out var batchPayload,
                out descriptorError) && batchPayload is not null)
        {
            // Works on a clone of the current state, so the children's applies never change this
            // session. It carries over this session's historical catalog replay flag.
            var replaySession = new WorkflowDocumentSession(
                state.Clone(),
                state.SaveFingerprint,
                baseServerRevision,
                Array.Empty<WorkflowChangeSet>(),
                historyCursor: 0,
                historyLimit: historyLimit,
                version: 0,
                allowHistoricalCustomTransformerCatalogReplay);
            // Copies this session's approved catalog actions so that children that depend on an
            // approval behave in the replay session as they would here.
            foreach (var (action, fingerprint) in approvedCustomTransformerCatalogActions)
            {
                replaySession.approvedCustomTransformerCatalogActions.Add(action, fingerprint);
            }

            var committedChanges = new List<WorkflowChangeSet>(descriptors.Count);
            foreach (var descriptor in descriptors)
            {
                var childEnvelope = new WorkflowCommandEnvelope(
                    descriptor.SchemaVersion,
                    descriptor.Kind,
                    descriptor.CommandId,
                    replaySession.version,
                    descriptor.PayloadJson);
                // Children run with no history group. A child whose change set still carries a
                // group id is rejected, because the batch must be a single history item.
                var childPreview = replaySession.Preview(childEnvelope, new WorkflowExecutionOptions());
                if (childPreview.Status != WorkflowCommandPreviewStatus.Ready ||
                    childPreview.ChangeSet is null ||
                    childPreview.ChangeSet.HistoryGroupId.HasValue)
                {
                    var message = childPreview.Diagnostics.FirstOrDefault()?.Message ?? "The child command was not ready.";
                    return CreatePreview(
                        envelope,
                        options,
                        WorkflowCommandPreviewStatus.Rejected,
                        null,
                        null,
                        Diagnostic(
                            "draft.history.aiBatchReplay.commandRejected",
                            "The private AI history batch child command is invalid: " + message));
                }

                // Applying each child before previewing the next one makes later children see the
                // effects of earlier ones.
                var childResult = replaySession.Apply(childPreview);
                if (childResult.Status != WorkflowOperationStatus.Applied || childResult.ChangeSet is null)
                {
                    return CreatePreview(
                        envelope,
                        options,
                        WorkflowCommandPreviewStatus.Rejected,
                        null,
                        null,
                        Diagnostic(
                            "draft.history.aiBatchReplay.commandFailed",
                            "A private AI history batch child command could not be replayed atomically."));
                }

                committedChanges.Add(childResult.ChangeSet);
            }

            // The combined change set is derived from the state before the batch and the replay
            // session's final state, together with the children's committed change sets.
            if (!WorkflowAiHistoryBatchHistory.TryCreateChangeSet(
                    state, replaySession.state, envelope.CommandId, committedChanges,
                    out var changeSet, out var changeSetError) || changeSet is null)
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    null,
                    null,
                    Diagnostic(
                        "draft.history.aiBatchReplay.invalid",
                        string.IsNullOrWhiteSpace(changeSetError)
                            ? "The private AI history batch does not produce a change."
                            : changeSetError));
            }

            // The check for canonical form: the payload regenerated from the children must equal
            // the supplied payload as JSON. A descriptor that replays correctly but is written
            // differently is therefore still rejected.
            if (!JToken.DeepEquals(batchPayload, WorkflowJsonSemantics.ParseObject(changeSet.CommandPayloadJson)))
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    null,
                    null,
                    Diagnostic(
                        "draft.history.aiBatchReplay.nonCanonical",
                        "The private AI history batch descriptor is not canonical for its base state."));
            }

            // The candidate is the replay session's final state; this session only moves forward
            // if the preview is later applied.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Ready,
                changeSet,
                replaySession.state,
                replaySession.state.Projection.Diagnostics);
        }

        return CreatePreview(
            envelope,
            options,
            WorkflowCommandPreviewStatus.Rejected,
            null,
            null,
            Diagnostic(
                "draft.history.aiBatchReplay.invalid",
                string.IsNullOrWhiteSpace(descriptorError)
                    ? "The private AI history batch descriptor is invalid."
                    : descriptorError));
    }


    /// <summary>
    /// Lets WorkflowLegacyMutation rebuild the change set and candidate state from the legacy
    /// payload. The history group from the options is passed through unchanged, unlike the AI
    /// batch, which forbids one.
    /// </summary>
    private WorkflowCommandPreview PreviewLegacyHistory(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // Stays empty if the kind check short-circuits, which selects the generic
        // invalid-descriptor message.
        var error = string.Empty;
        if (string.Equals(envelope.Kind, "workflow.internal.legacyTransaction.v1", StringComparison.Ordinal) &&
            WorkflowLegacyMutation.TryBuildReplayChangeSet(
                state,
                envelope.CommandId,
                options.HistoryGroupId,
                envelope.PayloadJson,
                out var changeSet,
                out var candidateState,
                out error) && changeSet is not null && candidateState is not null)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Ready,
                changeSet,
                candidateState,
                candidateState.Projection.Diagnostics);
        }

        return CreatePreview(
            envelope,
            options,
            WorkflowCommandPreviewStatus.Rejected,
            null,
            null,
            Diagnostic(
                "draft.history.legacyReplay.invalid",
                string.IsNullOrWhiteSpace(error) ? "The private legacy history descriptor is invalid." : error));
    }

    /// <summary>
    /// Same pattern as the legacy path, delegating to WorkflowTemplateTextGestureHistory. A Ready
    /// result needs a change set and a candidate state; anything else is rejected with the helper's
    /// error or a generic message.
    /// </summary>
    private WorkflowCommandPreview PreviewTemplateTextGestureHistory(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        var error = string.Empty;
        if (string.Equals(envelope.Kind, "workflow.internal.templateTextGesture.v1", StringComparison.Ordinal) &&
            WorkflowTemplateTextGestureHistory.TryBuildReplayChangeSet(
                state,
                envelope.CommandId,
                options.HistoryGroupId,
                envelope.PayloadJson,
                out var changeSet,
                out var candidateState,
                out error) && changeSet is not null && candidateState is not null)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Ready,
                changeSet,
                candidateState,
                candidateState.Projection.Diagnostics);
        }

        return CreatePreview(
            envelope,
            options,
            WorkflowCommandPreviewStatus.Rejected,
            null,
            null,
            Diagnostic(
                "draft.history.templateGestureReplay.invalid",
                string.IsNullOrWhiteSpace(error)
                    ? "The private template gesture history descriptor is invalid."
                    : error));
    }

    /// <summary>
    /// Compares only the document and editor state JSON. Fingerprints, projections and versions are
    /// not part of the match.
    /// </summary>
    private static bool StatesExactlyMatch(WorkflowDocumentState left, WorkflowDocumentState right)
    {
        return JToken.DeepEquals(left.Document, right.Document)
            && JToken.DeepEquals(left.EditorState, right.EditorState);
    }

    /// <summary>
    /// Every draft validation diagnostic has Error severity and targets the semantic id "Draft".
    /// </summary>
    private static WorkflowDiagnostic DraftDiagnostic(string code, string message)
    {
        return new WorkflowDiagnostic(
            code,
            WorkflowDiagnosticSeverity.Error,
            message,
            targetSemanticId: "Draft");
    }

    /// <summary>
    /// The payload is read from a cloned payload, so decoding cannot change the envelope. A history
    /// group is refused. The builder's status is then mapped to Ready, NoChange or Rejected.
    /// </summary>
    private WorkflowCommandPreview PreviewInsertReceiverHl7V2BindingIntoSenderTemplate(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // Decode against an isolated copy of the payload.
        if (!WorkflowTemplateBindingDropSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var payload))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.payload.invalid",
                    "InsertReceiverHl7V2BindingIntoSenderTemplateV1 payload is invalid."));
        }

        // A binding drop must be one history item on its own, so it is refused before any change
        // is built.
        if (options.HistoryGroupId.HasValue)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.bindingDrop.group.invalid",
                    "A binding drop is one discrete history item and cannot join a history group."));
        }

        var status = WorkflowTemplateBindingDropSemantics.TryCreateChangeSet(
            state,
            envelope.CommandId,
            envelope.Kind,
            payload,
            out var changeSet,
            out var candidateState,
            out var failureDiagnostic);
        switch (status)
        {
            // The guard sends a Ready status without a change set or candidate state to the
            // default branch, which rejects it with the builder's failure diagnostic.
            case WorkflowTemplateBindingDropBuildStatus.Ready
                when changeSet is not null && candidateState is not null:
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    changeSet,
                    candidateState,
                    candidateState.Projection.Diagnostics);
            case WorkflowTemplateBindingDropBuildStatus.NoChange:
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.NoChange,
                    null,
                    null,
                    Array.Empty<WorkflowDiagnostic>());
            default:
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    null,
                    null,
                    failureDiagnostic);
        }
    }


    /// <summary>
    /// The batch form of the binding drop, with the same order of steps. The batch payload is
    /// decoded from a clone, a history group is refused, and the builder status is mapped to a
    /// preview.
    /// </summary>
    private WorkflowCommandPreview PreviewInsertReceiverHl7V2BindingsIntoSenderTemplateBatch(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // Decode against an isolated copy of the payload.
        if (!WorkflowTemplateBindingDropSemantics.TryReadPublicBatchPayload(
                envelope.GetPayloadClone(),
                out var payload))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.payload.invalid",
                    "InsertReceiverHl7V2BindingsIntoSenderTemplateBatchV1 payload is invalid."));
        }

        if (options.HistoryGroupId.HasValue)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.bindingDrop.batch.group.invalid",
                    "A binding batch is one discrete history item and cannot join a history group."));
        }

        var status = WorkflowTemplateBindingDropSemantics.TryCreateBatchChangeSet(
            state,
            envelope.CommandId,
            envelope.Kind,
            payload,
            out var changeSet,
            out var candidateState,
            out var failureDiagnostic);
        switch (status)
        {
            // As in the single drop, a Ready status counts only when both outputs are present;
            // otherwise it falls through to rejection.
            case WorkflowTemplateBindingDropBuildStatus.Ready
                when changeSet is not null && candidateState is not null:
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    changeSet,
                    candidateState,
                    candidateState.Projection.Diagnostics);
            case WorkflowTemplateBindingDropBuildStatus.NoChange:
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.NoChange,
                    null,
                    null,
                    Array.Empty<WorkflowDiagnostic>());
            default:
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    null,
                    null,
                    failureDiagnostic);
        }
    }

    /// <summary>
    /// WorkflowNamedTemplateSemantics gets the whole envelope and the history group. A false return
    /// is rejected with its failure detail. A true return without a change set or candidate state
    /// is treated as NoChange rather than as an error.
    /// </summary>
    private WorkflowCommandPreview PreviewManageWorkflowNamedTemplate(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!WorkflowNamedTemplateSemantics.TryCreateChangeSet(
                state,
                envelope,
                options.HistoryGroupId,
                out var changeSet,
                out var candidateState,
                out var failureDetail))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic("command.namedTemplate.invalid", failureDetail));
        }

        return changeSet is not null && candidateState is not null
            ? CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Ready,
                changeSet,
                candidateState,
                candidateState.Projection.Diagnostics)
            : CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>());
    }

    /// <summary>
    /// The payload names a setting, a slot and the new text. The command then has to fit any
    /// template text gesture that is in progress. A value equal to the current one gives NoChange;
    /// otherwise the helper builds the change.
    /// </summary>
    private WorkflowCommandPreview PreviewSetWorkflowTemplateText(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (!WorkflowTemplateTextSemantics.TryReadPublicPayload(
                envelope.GetPayloadClone(),
                out var settingId,
                out var slot,
                out var value))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.payload.invalid",
                    "SetWorkflowTemplateTextV1 payload is invalid."));
        }

        // With no active gesture, an ungrouped edit is allowed but a grouped one is refused. With
        // an active gesture, the command id and the history group must both equal the gesture id,
        // and the setting and slot must be the gesture's own.
        if (activeTemplateTextGesture is null)
        {
            if (options.HistoryGroupId.HasValue)
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    null,
                    null,
                    Diagnostic(
                        "templateGesture.inactive",
                        "A grouped template update requires an active template gesture."));
            }
        }
        else if (envelope.CommandId != activeTemplateTextGesture.GestureId ||
                 options.HistoryGroupId != activeTemplateTextGesture.GestureId ||
                 settingId != activeTemplateTextGesture.SettingId ||
                 slot != activeTemplateTextGesture.Slot)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "templateGesture.command.mismatch",
                    "The template command does not match the active gesture target and identity."));
        }

        // Finds the setting for this slot in the current state. On failure the helper's diagnostic
        // is returned as it is.
        if (!WorkflowTemplateTextSemantics.TryResolveTarget(
                state,
                settingId,
                slot,
                out var setting,
                out var failureDiagnostic) || setting is null)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                failureDiagnostic!);
        }

        // The slot selects which property of the setting holds the text. A missing property counts
        // as an empty string, so sending "" to an absent property gives NoChange.
        var propertyName = WorkflowTemplateTextSemantics.GetPropertyName(slot);
        if (string.Equals(
                setting.Setting[propertyName]?.Value<string>() ?? string.Empty,
                value,
                StringComparison.Ordinal))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null,
                Array.Empty<WorkflowDiagnostic>());
        }

        if (!WorkflowTemplateTextSemantics.TryCreatePublicChangeSet(
                state,
                envelope.CommandId,
                envelope.Kind,
                options.HistoryGroupId,
                settingId,
                slot,
                value,
                out var changeSet,
                out var candidateState,
                out var changeFailure)
            || changeSet is null
            || candidateState is null)
        {
            // The rejection points at the exact property by appending its name to the setting's
            // JSON pointer, so the editor can highlight the field.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.templateChange.invalid",
                    string.IsNullOrWhiteSpace(changeFailure)
                        ? "The template text command did not produce a valid change."
                        : changeFailure,
                    settingId,
                    setting.JsonPointer + "/" + propertyName));
        }

        return CreatePreview(
            envelope,
            options,
            WorkflowCommandPreviewStatus.Ready,
            changeSet,
            candidateState,
            candidateState.Projection.Diagnostics);
    }

    /// <summary>
    /// The payload is read from a clone into a setting id and a patch. Build also receives the raw
    /// payload string. A Ready status without both outputs falls through to the rejecting branch,
    /// which uses the result's diagnostic.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateMllpSetting(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        if (!MllpSettingSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var settingId, out var patch))
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic("command.payload.invalid", $"UpdateMllpSettingV1 payload is invalid."));
        var result = MllpSettingSemantics.Build(state, envelope.CommandId, envelope.Kind, envelope.PayloadJson, options.HistoryGroupId, settingId, patch);
        return result.Status switch
        {
            MllpSettingBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Ready, result.ChangeSet, result.CandidateState, result.CandidateState.Projection.Diagnostics),
            MllpSettingBuildStatus.NoChange => CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, result.Diagnostic!),
        };
    }

    /// <summary>
    /// Same flow as the MLLP setting update, using DirectoryFileSettingSemantics and its build
    /// status values.
    /// </summary>
    private WorkflowCommandPreview PreviewUpdateDirectoryFileSetting(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        if (!DirectoryFileSettingSemantics.TryReadPublicPayload(envelope.GetPayloadClone(), out var settingId, out var patch))
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic("command.payload.invalid", $"UpdateDirectoryFileSettingV1 payload is invalid."));
        var result = DirectoryFileSettingSemantics.Build(state, envelope.CommandId, envelope.Kind, envelope.PayloadJson, options.HistoryGroupId, settingId, patch);
        return result.Status switch
        {
            DirectoryFileSettingBuildStatus.Ready when result.ChangeSet is not null && result.CandidateState is not null =>
                CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Ready, result.ChangeSet, result.CandidateState, result.CandidateState.Projection.Diagnostics),
            DirectoryFileSettingBuildStatus.NoChange => CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null, Array.Empty<WorkflowDiagnostic>()),
            _ => CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, result.Diagnostic!),
        };
    }

}
