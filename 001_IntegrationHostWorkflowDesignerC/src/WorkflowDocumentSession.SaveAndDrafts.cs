/*
 * Handles undo and redo, save baselines, adoption of server saves, and draft envelopes for one
 * workflow document session. Every method that reads or changes the shared fields (state, history,
 * historyCursor, version, the save baselines and draftEnvelopeExtensionData) does so under the
 * gate lock. Undo and Redo move historyCursor across the change-set list by applying inverse or
 * forward operations atomically, then raise the version. TryAdoptServerSave swaps in a persisted
 * server document only if the caller's recorded version, fingerprint and server revision still
 * match. RestoreDraftEnvelope rebuilds a session only after the draft's whole history has been
 * replayed from a reconstructed starting state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Reverts the change set just before historyCursor. It is refused while an AI history batch or
    /// a template text gesture is open. On success the cursor drops by one and the version rises by
    /// one.
    /// </summary>
    public WorkflowOperationResult Undo()
    {
        lock (gate)
        {
            if (activeAiHistoryBatch is not null)
                return Result(WorkflowOperationStatus.Rejected, null,
                    new[] { Diagnostic("aiHistoryBatch.active", "Complete the active AI history batch before Undo.") });
            if (activeTemplateTextGesture is not null)
                return Result(WorkflowOperationStatus.Rejected, null,
                    new[] { Diagnostic("templateGesture.active", "Commit the active template gesture before Undo.") });
            // At cursor 0 nothing has been applied. NoChange leaves the version and the state as
            // they are.
            if (historyCursor == 0) return Result(WorkflowOperationStatus.NoChange, null, Array.Empty<WorkflowDiagnostic>());
            // Checked before any work because a successful undo increments version, and the
            // increment would overflow at long.MaxValue.
            if (version == long.MaxValue)
                return Result(WorkflowOperationStatus.Rejected, null,
                    new[] { Diagnostic("session.version.exhausted", "The document session version cannot be advanced further.") });
            // The entry at cursor - 1 is the most recently applied one. For example, with a cursor
            // of 3 this undoes history[2] and leaves the cursor at 2.
            var changeSet = history[historyCursor - 1];
            // The inverse operations produce a new document and editor pair. If applying them
            // fails, the live state, cursor and version stay unchanged.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    changeSet.InverseOperations,
                    out var document,
                    out var editor,
                    out var error))
            {
                return Result(WorkflowOperationStatus.Rejected, changeSet, new[] { Diagnostic("history.undo.invalid", error) });
            }
            WorkflowDocumentState nextState;
            // Building the state can throw. Catching here turns that into a Rejected result while
            // the session keeps its previous state.
            try
            {
                nextState = WorkflowDocumentState.Create(document, editor);
            }
            catch (Exception exception)
            {
                return Result(WorkflowOperationStatus.Rejected, changeSet, new[] { Diagnostic("history.undo.failed", exception.Message) });
            }
            // State, cursor and version change together, and only after both the apply step and
            // state creation have succeeded.
            state = nextState;
            historyCursor--;
            // The new version is also recorded as the last hand-edit version.
            lastHandEditVersion = ++version;
            return Result(WorkflowOperationStatus.Applied, changeSet, state.Projection.Diagnostics);
        }
    }

    /// <summary>
    /// Reapplies the first undone change set. It follows the same guards and all-or-nothing update
    /// as Undo, but uses forward operations and moves the cursor up.
    /// </summary>
    public WorkflowOperationResult Redo()
    {
        lock (gate)
        {
            if (activeAiHistoryBatch is not null)
                return Result(WorkflowOperationStatus.Rejected, null,
                    new[] { Diagnostic("aiHistoryBatch.active", "Complete the active AI history batch before Redo.") });
            if (activeTemplateTextGesture is not null)
                return Result(WorkflowOperationStatus.Rejected, null,
                    new[] { Diagnostic("templateGesture.active", "Commit the active template gesture before Redo.") });
            // A cursor equal to the history count means nothing is left to redo.
            if (historyCursor >= history.Count) return Result(WorkflowOperationStatus.NoChange, null, Array.Empty<WorkflowDiagnostic>());
            if (version == long.MaxValue)
                return Result(WorkflowOperationStatus.Rejected, null,
                    new[] { Diagnostic("session.version.exhausted", "The document session version cannot be advanced further.") });
            // history[historyCursor] is the earliest undone entry. For example, with five entries
            // and a cursor of 3, this reapplies history[3] and the cursor becomes 4.
            var changeSet = history[historyCursor];
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    changeSet.ForwardOperations,
                    out var document,
                    out var editor,
                    out var error))
            {
                return Result(WorkflowOperationStatus.Rejected, changeSet, new[] { Diagnostic("history.redo.invalid", error) });
            }
            WorkflowDocumentState nextState;
            try
            {
                nextState = WorkflowDocumentState.Create(document, editor);
            }
            catch (Exception exception)
            {
                return Result(WorkflowOperationStatus.Rejected, changeSet, new[] { Diagnostic("history.redo.failed", exception.Message) });
            }
            // Assigned only after success, so a failed redo leaves the session exactly as it was.
            state = nextState;
            historyCursor++;
            lastHandEditVersion = ++version;
            return Result(WorkflowOperationStatus.Applied, changeSet, state.Projection.Diagnostics);
        }
    }

    /// <summary>
    /// Builds the save projection from the document and the editor state together and formats it.
    /// The lock makes both come from the same state snapshot.
    /// </summary>
    public string ExportJson(WorkflowJsonFormatting formatting = WorkflowJsonFormatting.Indented)
    {
        lock (gate)
        {
            return WorkflowJsonSemantics.Format(
                WorkflowJsonSemantics.BuildSaveProjection(state.Document, state.EditorState), formatting);
        }
    }

    /// <summary>
    /// Marks the current save fingerprint as the saved baseline. A null revision is stored as an
    /// empty string.
    /// </summary>
    public void AcceptCurrentAsSaveBaseline(string newBaseServerRevision)
    {
        lock (gate)
        {
            if (activeAiHistoryBatch is not null)
            {
                throw new InvalidOperationException(
                    "Complete the active AI history batch before accepting a save baseline.");
            }
            baselineSaveFingerprint = state.SaveFingerprint;
            baseServerRevision = newBaseServerRevision ?? string.Empty;
        }
    }

    /// <summary>
    /// Adopts a document that the server persisted after a save submitted from this session. The
    /// three expected values say what the session looked like when that save was sent. It returns
    /// ConcurrentLocalChange when the session has moved on since then, and throws on missing
    /// arguments or a different workflow.
    /// </summary>
    public WorkflowServerSaveAdoptionStatus TryAdoptServerSave(
        string persistedDocumentJson,
        long expectedSessionVersion,
        string expectedSaveFingerprint,
        string expectedBaseServerRevision,
        string newBaseServerRevision)
    {
        if (string.IsNullOrWhiteSpace(expectedSaveFingerprint))
            throw new ArgumentException("The submitted save fingerprint is required.", nameof(expectedSaveFingerprint));
        if (string.IsNullOrWhiteSpace(expectedBaseServerRevision))
            throw new ArgumentException("The submitted server revision is required.", nameof(expectedBaseServerRevision));
        if (string.IsNullOrWhiteSpace(newBaseServerRevision))
            throw new ArgumentException("The persisted server revision is required.", nameof(newBaseServerRevision));

        // Parsing and the workflow check happen before the lock is taken. The workflow id is
        // compared without regard to case.
        var persistedDocument = WorkflowJsonSemantics.ParseObject(persistedDocumentJson);
        if (!string.Equals(
                persistedDocument["WorkflowId"]?.ToString() ?? string.Empty,
                WorkflowId,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The persisted document belongs to a different workflow.");
        }

        lock (gate)
        {
            // An open AI batch counts as a local change, so the persisted document is not adopted
            // over it.
            if (activeAiHistoryBatch is not null)
                return WorkflowServerSaveAdoptionStatus.ConcurrentLocalChange;
            // Any difference in version, fingerprint or base revision means the session changed
            // after the save was sent. The state is then left untouched.
            if (version != expectedSessionVersion
                || !string.Equals(state.SaveFingerprint, expectedSaveFingerprint, StringComparison.Ordinal)
                || !string.Equals(baseServerRevision, expectedBaseServerRevision, StringComparison.Ordinal))
            {
                return WorkflowServerSaveAdoptionStatus.ConcurrentLocalChange;
            }

            // Works on a copy of the editor state, so the live editor state is not altered if
            // building the adopted state throws.
            var editorState = (JObject)state.EditorState.DeepClone();
            // Name modes written into the submitted document are copied into the editor state's
            // nameModes map before the persisted document replaces the document.
            CarrySubmittedNameModes(state.Document, editorState);
            // The save projection leaves out a pending save note, so it is carried from the
            // submitted document too; the kept history then still chains to the adopted state.
            if (state.Document[WorkflowJsonSemantics.DesignerSaveNotePropertyName] is { } saveNote)
                persistedDocument[WorkflowJsonSemantics.DesignerSaveNotePropertyName] = saveNote.DeepClone();
            // Both preparation steps run on the persisted document before it becomes the adopted
            // state.
            WorkflowJsonSemantics.ExtractReservedMetadata(persistedDocument, editorState);
            JavaScriptWorkflowFileCompatibility.RestoreForEditor(persistedDocument);
            var adoptedState = WorkflowDocumentState.Create(persistedDocument, editorState);
            var submittedPattern = state.Document["WorkflowPattern"];
            var adoptedPattern = adoptedState.Document["WorkflowPattern"];
            // The direct check holds only when both documents have a WorkflowPattern and the two
            // are semantically equivalent.
            var directPatternEquivalent = submittedPattern is not null
                && adoptedPattern is not null
                && WorkflowJsonSemantics.AreSemanticallyEquivalent(submittedPattern, adoptedPattern);
            // If the direct check fails, the patterns are compared again through the file
            // projection, which omits default values.
            if (!directPatternEquivalent && submittedPattern is not null && adoptedPattern is not null
                && WorkflowJsonSemantics.AreSemanticallyEquivalent(
                    WorkflowFileDefaultOmission.BuildFileProjection(state.Document)["WorkflowPattern"],
                    WorkflowFileDefaultOmission.BuildFileProjection(adoptedState.Document)["WorkflowPattern"]))
            {
                // Persisted pattern values may omit defaults that a live designer projection has made explicit.
                // Merge only that pattern object through the same file-default omission semantics used for save.
                persistedDocument["WorkflowPattern"] = submittedPattern.DeepClone();
                // The state is rebuilt with the submitted pattern, so live values that were made
                // explicit survive adoption.
                adoptedState = WorkflowDocumentState.Create(persistedDocument, editorState);
                directPatternEquivalent = true;
            }
            // Only a semantic change to the document raises the version. Version exhaustion
            // therefore matters only in that case.
            var documentChanged = !WorkflowJsonSemantics.AreSemanticallyEquivalent(state.Document, adoptedState.Document);
            if (documentChanged && version == long.MaxValue)
                return WorkflowServerSaveAdoptionStatus.VersionExhausted;

            // From here the adopted state and its fingerprint become both the live state and the
            // saved baseline.
            state = adoptedState;
            baselineSaveFingerprint = adoptedState.SaveFingerprint;
            baseServerRevision = newBaseServerRevision;
            if (documentChanged)
                version++;
            // When the patterns are equivalent, the existing history still applies to the adopted
            // state and is kept.
            if (directPatternEquivalent)
                return WorkflowServerSaveAdoptionStatus.Accepted;

            // Otherwise the history can no longer be trusted to chain to the adopted document, so
            // it is dropped and the cursor reset.
            history.Clear();
            historyCursor = 0;
            return WorkflowServerSaveAdoptionStatus.AcceptedAndRebased;
        }
    }

    /// <summary>
    /// Walks every object and array under the token. For each object whose WorkflowDesignerNameMode
    /// is the string "auto" or "custom" (any case) and whose Id parses as a Guid, it stores the
    /// lowercased mode under that Guid. For example, "Custom" with a braced Id is stored as
    /// "custom" under the hyphenated form without braces.
    /// </summary>
    private static void CarrySubmittedNameModes(JToken token, JObject editorState)
    {
        if (token is JObject workflowObject)
        {
            // A non-string mode value, such as a number, becomes null and is ignored.
            var mode = (workflowObject["WorkflowDesignerNameMode"] as JValue)?.Type == JTokenType.String
                ? workflowObject["WorkflowDesignerNameMode"]?.Value<string>()
                : null;
            if ((string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(mode, "custom", StringComparison.OrdinalIgnoreCase))
                && Guid.TryParse(workflowObject["Id"]?.ToString(), out var modeId))
            {
                // A missing nameModes value, or one that is not an object, is replaced by a new
                // empty object.
                if (editorState["nameModes"] is not JObject modes)
                {
                    modes = new JObject();
                    editorState["nameModes"] = modes;
                }
                modes[modeId.ToString("D")] = mode.ToLowerInvariant();
            }

            // Recursion continues into an object's properties even after its own mode was
            // recorded, so nested objects are covered too.
            foreach (var property in workflowObject.Properties())
                CarrySubmittedNameModes(property.Value, editorState);
            // Tokens that are neither objects nor arrays end the walk with no effect.
            return;
        }
        if (token is JArray array)
        {
            foreach (var child in array)
                CarrySubmittedNameModes(child, editorState);
        }
    }

    /// <summary>
    /// Snapshots the session into a draft envelope, using the live extension data.
    /// </summary>
    public WorkflowDraftEnvelope CreateDraftEnvelope(DateTimeOffset savedAtUtc)
    {
        lock (gate)
        {
            return CreateDraftEnvelopeUnderLock(
                savedAtUtc,
                draftEnvelopeExtensionData);
        }
    }

    /// <summary>
    /// A missing "mcpApplicationAudit" key gives Parse a null token.
    /// </summary>
    public WorkflowDraftMcpApplicationAuditState GetMcpApplicationAuditState()
    {
        lock (gate)
        {
            return WorkflowDraftMcpApplicationAuditState.Parse(
                draftEnvelopeExtensionData["mcpApplicationAudit"]);
        }
    }

    /// <summary>
    /// Overwrites the stored audit state directly, without building an envelope.
    /// </summary>
    public void ReplaceMcpApplicationAuditState(WorkflowDraftMcpApplicationAuditState auditState)
    {
        ArgumentNullException.ThrowIfNull(auditState);
        lock (gate)
        {
            draftEnvelopeExtensionData["mcpApplicationAudit"] = auditState.ToJsonObject();
        }
    }

    /// <summary>
    /// Converts the audit state before taking the lock. The live extension data changes only if the
    /// envelope built with the replacement succeeds.
    /// </summary>
    public WorkflowDraftEnvelope ReplaceMcpApplicationAuditStateAndCreateDraftEnvelope(
        WorkflowDraftMcpApplicationAuditState auditState,
        DateTimeOffset savedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(auditState);

        var replacementAuditState = auditState.ToJsonObject();
        lock (gate)
        {
            // The submitted snapshot can be rejected by the envelope contract. The live
            // sequence therefore changes only after the complete replacement serializes.
            var replacementExtensionData = (JObject)draftEnvelopeExtensionData.DeepClone();
            replacementExtensionData["mcpApplicationAudit"] = replacementAuditState;
            var envelope = CreateDraftEnvelopeUnderLock(
                savedAtUtc,
                replacementExtensionData);
            // A separate copy is stored, so the live extension data does not share the token
            // placed in the envelope's extension data.
            draftEnvelopeExtensionData["mcpApplicationAudit"] = replacementAuditState.DeepClone();
            return envelope;
        }
    }

    public WorkflowDraftMcpSaveDispatchState GetMcpSaveDispatchState()
    {
        lock (gate)
        {
            return WorkflowDraftMcpSaveDispatchState.Parse(
                draftEnvelopeExtensionData["mcpSaveDispatch"]);
        }
    }

    /// <summary>
    /// Works like the audit replacement. An empty dispatch state removes the "mcpSaveDispatch" key
    /// instead of storing an empty object.
    /// </summary>
    public WorkflowDraftEnvelope ReplaceMcpSaveDispatchStateAndCreateDraftEnvelope(
        WorkflowDraftMcpSaveDispatchState saveDispatchState,
        DateTimeOffset savedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(saveDispatchState);

        lock (gate)
        {
            var replacementExtensionData = (JObject)draftEnvelopeExtensionData.DeepClone();
            if (saveDispatchState.IsEmpty)
            {
                replacementExtensionData.Remove("mcpSaveDispatch");
            }
            else
            {
                replacementExtensionData["mcpSaveDispatch"] =
                    saveDispatchState.ToJsonObject();
            }

            // If the envelope rejects the replacement data, the exception leaves the live
            // extension data unchanged.
            var envelope = CreateDraftEnvelopeUnderLock(
                savedAtUtc,
                replacementExtensionData);
            // The live data is updated the same way as the replacement copy, using a freshly
            // converted object.
            if (saveDispatchState.IsEmpty)
            {
                draftEnvelopeExtensionData.Remove("mcpSaveDispatch");
            }
            else
            {
                draftEnvelopeExtensionData["mcpSaveDispatch"] =
                    saveDispatchState.ToJsonObject();
            }
            return envelope;
        }
    }

    /// <summary>
    /// Rebuilds a session from envelope JSON. Failures are returned as Invalid results with a
    /// diagnostic, not as exceptions.
    /// </summary>
    public static WorkflowDraftRestoreResult RestoreDraftEnvelope(string envelopeJson)
    {
        var read = WorkflowDraftEnvelope.Deserialize(envelopeJson);
        // A failed or empty read passes its own status and diagnostics straight through.
        if (read.Status != WorkflowDraftReadStatus.Success || read.Envelope is null)
            return new WorkflowDraftRestoreResult(read.Status, null, read.Diagnostics);

        var envelope = read.Envelope;
        try
        {
            var document = WorkflowJsonSemantics.ParseObject(envelope.DocumentJson);
            var documentWorkflowId = document["WorkflowId"]?.ToString() ?? string.Empty;
            // The match here is ordinal and case-sensitive, unlike the case-insensitive check in
            // TryAdoptServerSave.
            if (!string.Equals(documentWorkflowId, envelope.WorkflowId, StringComparison.Ordinal))
            {
                return new WorkflowDraftRestoreResult(
                    WorkflowDraftReadStatus.Invalid,
                    null,
                    new[] { Diagnostic("draft.workflowId.mismatch", "The draft workflowId does not match its document.") });
            }
            var editorState = WorkflowJsonSemantics.NormalizeEditorState(envelope.EditorStateJson);
            var state = WorkflowDocumentState.Create(document, editorState);
            // A blank baseline fingerprint is refused even when the document and editor state are
            // otherwise valid.
            if (string.IsNullOrWhiteSpace(envelope.BaselineSaveFingerprint))
            {
                return new WorkflowDraftRestoreResult(
                    WorkflowDraftReadStatus.Invalid,
                    null,
                    new[] { Diagnostic("draft.baseline.missing", "The draft baseline fingerprint is missing.") });
            }
            // The history must replay to the declared state before the session is built.
            if (!TryValidateDraftHistory(state, envelope, out var restoredHistory, out var historyDiagnostic))
            {
                return new WorkflowDraftRestoreResult(
                    WorkflowDraftReadStatus.Invalid,
                    null,
                    new[] { historyDiagnostic });
            }

            // Both parses below only validate the extension data; their results are discarded. An
            // InvalidDataException becomes an Invalid result.
            var extensionData = envelope.GetExtensionDataClone();
            try
            {
                WorkflowDraftMcpApplicationAuditState.Parse(
                    extensionData["mcpApplicationAudit"]);
            }
            catch (InvalidDataException exception)
            {
                return new WorkflowDraftRestoreResult(
                    WorkflowDraftReadStatus.Invalid,
                    null,
                    new[] { Diagnostic("draft.mcpApplicationAudit.invalid", exception.Message) });
            }
            try
            {
                WorkflowDraftMcpSaveDispatchState.Parse(
                    extensionData["mcpSaveDispatch"]);
            }
            catch (InvalidDataException exception)
            {
                return new WorkflowDraftRestoreResult(
                    WorkflowDraftReadStatus.Invalid,
                    null,
                    new[] { Diagnostic("draft.mcpSaveDispatch.invalid", exception.Message) });
            }

            // The restored session keeps the draft's version and cursor.
            var restored = new WorkflowDocumentSession(
                state,
                envelope.BaselineSaveFingerprint,
                envelope.BaseServerRevision,
                restoredHistory,
                envelope.HistoryCursor,
                envelope.HistoryLimit,
                envelope.SessionVersion,
                allowHistoricalCustomTransformerCatalogReplay: false,
                draftEnvelopeExtensionData: extensionData);
            // Success carries the diagnostics of the restored projection.
            return new WorkflowDraftRestoreResult(
                WorkflowDraftReadStatus.Success,
                restored,
                state.Projection.Diagnostics);
        }
        // The envelope has a strict schema, but its embedded document/editor JSON has its own schemas.
        // Convert those errors to the restore failure rather than escaping the host interop boundary.
        catch (Exception exception)
            when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            // Only JSON, argument and invalid-operation exceptions are converted here; any other
            // exception still propagates.
            return new WorkflowDraftRestoreResult(
                WorkflowDraftReadStatus.Invalid,
                null,
                new[] { Diagnostic("draft.state.invalid", exception.Message) });
        }
    }

    /// <summary>
    /// First applies the inverse operations of the entries before the cursor to reach the starting
    /// state. It then replays every entry as a real command in a fresh session and checks two
    /// things: that each regenerated change set matches the stored one, and that the replay state
    /// equals the draft state at the cursor.
    /// </summary>
    private static bool TryValidateDraftHistory(
        WorkflowDocumentState currentState,
        WorkflowDraftEnvelope envelope,
        out IReadOnlyList<WorkflowChangeSet> validatedHistory,
        out WorkflowDiagnostic diagnostic)
    {
        // Default values so both out parameters are assigned on every return path.
        validatedHistory = Array.Empty<WorkflowChangeSet>();
        diagnostic = DraftDiagnostic("draft.history.valid", string.Empty);

        // Reconstruct the state before the retained change sets. Never seed the chain from the final
        // document; its canonical fingerprint is an output of validation, not evidence that replay is real.
        var baseDocument = (JObject)currentState.Document.DeepClone();
        var baseEditor = (JObject)currentState.EditorState.DeepClone();
        // Walks backwards from the cursor. For example, a cursor of 3 applies the inverses of
        // entries 2, 1 and 0 in that order.
        for (int index = envelope.HistoryCursor - 1; index >= 0; index--)
        {
            // The same variables serve as input and output, so each step's result feeds the next
            // inverse.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    baseDocument,
                    baseEditor,
                    envelope.History[index].InverseOperations,
                    out baseDocument,
                    out baseEditor,
                    out var reconstructionError))
            {
                diagnostic = DraftDiagnostic(
                    "draft.history.chain.invalid",
                    $"Draft history entry {index} cannot reconstruct its prior state: {reconstructionError}");
                return false;
            }
        }
        WorkflowDocumentState firstState;
        try
        {
            // The reconstructed pair must still form a valid state, or replay cannot start.
            firstState = WorkflowDocumentState.Create(baseDocument, baseEditor);
        }
        catch (Exception exception)
            when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            diagnostic = DraftDiagnostic(
                "draft.history.chain.invalid",
                "Draft history cannot reconstruct a valid starting state: " + exception.Message);
            return false;
        }

        // Starts at version 0 with no history, so replay versions are independent of the draft's
        // SessionVersion; historical custom transformer catalog entries may be replayed.
        var replaySession = new WorkflowDocumentSession(
            firstState,
            firstState.SaveFingerprint,
            envelope.BaseServerRevision,
            Array.Empty<WorkflowChangeSet>(),
            0,
            envelope.HistoryLimit,
            0,
            allowHistoricalCustomTransformerCatalogReplay: true);
        // Holds the validated change sets in their original order.
        var validated = new List<WorkflowChangeSet>(envelope.History.Count);
        for (int index = 0; index < envelope.History.Count; index++)
        {
            // Before replaying the entry at the cursor, the replay must already equal the draft
            // state. Entries after the cursor, the redo side, are still replayed to prove they are
            // valid.
            if (index == envelope.HistoryCursor
                && !StatesExactlyMatch(replaySession.state, currentState))
            {
                diagnostic = DraftDiagnostic(
                    "draft.history.cursorMismatch",
                    "The draft document and editor state do not match the declared history cursor.");
                return false;
            }

            var retained = envelope.History[index];
            // Each command targets the replay session's current version, so every entry replays
            // against the state the previous entries left behind.
            var command = new WorkflowCommandEnvelope(
                1,
                retained.CommandKind,
                retained.CommandId,
                replaySession.version,
                retained.CommandPayloadJson);
            var options = new WorkflowExecutionOptions(retained.HistoryGroupId);
            WorkflowCommandPreview preview;
            // The three internal bundled kinds use their own preview paths. Every other kind goes
            // through the ordinary Preview.
            if (string.Equals(
                retained.CommandKind,
                "workflow.internal.legacyTransaction.v1",
                StringComparison.Ordinal))
            {
                preview = replaySession.PreviewLegacyHistory(command, options);
            }
            else if (string.Equals(
                         retained.CommandKind,
                         "workflow.internal.aiHistoryBatch.v1",
                         StringComparison.Ordinal))
            {
                preview = replaySession.PreviewAiHistoryBatchHistory(command, options);
            }
            else if (string.Equals(
                         retained.CommandKind,
                         "workflow.internal.templateTextGesture.v1",
                         StringComparison.Ordinal))
            {
                preview = replaySession.PreviewTemplateTextGestureHistory(command, options);
            }
            else
            {
                preview = replaySession.Preview(command, options);
            }

            // The first diagnostic, if any, becomes the reason for the rejection.
            if (preview.Status != WorkflowCommandPreviewStatus.Ready || preview.ChangeSet is null)
            {
                var reason = preview.Diagnostics.FirstOrDefault()?.Message ?? "The command was not ready.";
                diagnostic = DraftDiagnostic(
                    "draft.history.commandRejected",
                    $"Draft history entry {index} is not a valid supported command: {reason}");
                return false;
            }

            // The stored entry must have the same replay shape as the change set its command
            // regenerates. A mismatch is described field by field.
            if (!retained.HasSameReplayShapeAs(preview.ChangeSet))
            {
                diagnostic = DraftDiagnostic(
                    "draft.history.changeSetMismatch",
                    $"Draft history entry {index} ({retained.CommandKind}) does not match the change set generated by its named command: " +
                    DescribeDraftReplayMismatch(retained, preview.ChangeSet));
                return false;
            }

            // Applying the preview advances the replay session's state and version for the next
            // entry.
            var applied = replaySession.Apply(preview);
            if (applied.Status != WorkflowOperationStatus.Applied || applied.ChangeSet is null)
            {
                diagnostic = DraftDiagnostic(
                    "draft.history.replayFailed",
                    $"Draft history entry {index} could not be replayed atomically.");
                return false;
            }

            // Ordinary change sets are the validated live change-set objects. Internal bundled commands
            // generate the original sub-command transactions during replay; the retained bundle is the
            // persisted entry, so it is the value stored at this cursor.
            validated.Add(applied.ChangeSet.WithExtensionDataFrom(retained));
        }

        // When the cursor equals the history count, the check inside the loop never fires, so the
        // state is compared after all entries have been replayed.
        if (envelope.HistoryCursor == envelope.History.Count
            && !StatesExactlyMatch(replaySession.state, currentState))
        {
            diagnostic = DraftDiagnostic(
                "draft.history.cursorMismatch",
                "The draft document and editor state do not match the declared history cursor.");
            return false;
        }

        // Only a fully validated chain replaces the empty default.
        validatedHistory = validated.AsReadOnly();
        return true;
    }

    /// <summary>
    /// Reports the first differing field in a fixed order. The payloads are compared as parsed JSON
    /// rather than as raw strings.
    /// </summary>
    private static string? DescribeDraftReplayMismatch(
        WorkflowChangeSet retained,
        WorkflowChangeSet regenerated)
    {
        if (retained.CommandId != regenerated.CommandId)
            return "commandId differs.";
        if (!string.Equals(retained.CommandKind, regenerated.CommandKind, StringComparison.Ordinal))
            return "commandKind differs.";
        if (!JToken.DeepEquals(
                WorkflowJsonSemantics.ParseObject(retained.CommandPayloadJson),
                WorkflowJsonSemantics.ParseObject(regenerated.CommandPayloadJson)))
        {
            return "commandPayloadJson differs.";
        }
        if (!string.Equals(retained.Description, regenerated.Description, StringComparison.Ordinal))
            return "description differs.";
        if (retained.HistoryGroupId != regenerated.HistoryGroupId)
            return "historyGroupId differs.";
        // The operation lists are checked next. If none of the listed fields differ, a generic
        // descriptor message is returned.
        return DescribeDraftOperationMismatch("forward", retained.ForwardOperations, regenerated.ForwardOperations)
            ?? DescribeDraftOperationMismatch("inverse", retained.InverseOperations, regenerated.InverseOperations)
            ?? (!retained.AffectedSettingIds.SequenceEqual(regenerated.AffectedSettingIds)
                ? "affectedSettingIds differs."
                : !retained.AffectedJsonPointers.SequenceEqual(
                    regenerated.AffectedJsonPointers,
                    StringComparer.Ordinal)
                    ? "affectedJsonPointers differs."
                    : "the replay descriptor differs.");
    }

    /// <summary>
    /// Returns null when the counts match and every operation has the same replay shape. Otherwise
    /// it describes the first differing operation.
    /// </summary>
    private static string? DescribeDraftOperationMismatch(
        string direction,
        IReadOnlyList<WorkflowChangeOperation> retained,
        IReadOnlyList<WorkflowChangeOperation> regenerated)
    {
        if (retained.Count != regenerated.Count)
            return direction + " operation count differs.";

        for (int operationIndex = 0; operationIndex < retained.Count; operationIndex++)
        {
            var expected = retained[operationIndex];
            var actual = regenerated[operationIndex];
            if (expected.HasSameReplayShapeAs(actual))
                continue;

            // If the shapes differ in none of these five fields, this list stays empty.
            var differences = new List<string>();
            if (expected.Scope != actual.Scope)
                differences.Add("scope");
            if (expected.Kind != actual.Kind)
                differences.Add("kind");
            if (!string.Equals(expected.JsonPointer, actual.JsonPointer, StringComparison.Ordinal))
                differences.Add("jsonPointer");
            if (!string.Equals(expected.ValueJson, actual.ValueJson, StringComparison.Ordinal))
                differences.Add("valueJson");
            if (!string.Equals(expected.ExpectedJson, actual.ExpectedJson, StringComparison.Ordinal))
                differences.Add("expectedJson");

            // For example, this yields "forward operation 2 (/x) differs in valueJson."
            return $"{direction} operation {operationIndex} ({actual.JsonPointer}) differs in {string.Join(", ", differences)}.";
        }
        return null;
    }

    /// <summary>
    /// Must be called while holding gate. The envelope records format version 1, the compact JSON
    /// of the document and editor state, the history list, the cursor, the limit and the version.
    /// </summary>
    private WorkflowDraftEnvelope CreateDraftEnvelopeUnderLock(
        DateTimeOffset savedAtUtc,
        JObject extensionData)
    {
        return new WorkflowDraftEnvelope(
            1,
            WorkflowId,
            baseServerRevision,
            baselineSaveFingerprint,
            state.Document.ToString(Formatting.None),
            state.EditorState.ToString(Formatting.None),
            history,
            historyCursor,
            historyLimit,
            version,
            savedAtUtc,
            extensionData);
    }
}
