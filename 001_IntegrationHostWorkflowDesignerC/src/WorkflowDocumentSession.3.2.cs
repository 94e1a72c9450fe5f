/*
 * Manages a workflow document session: it checks and dispatches command previews, applies them to
 * the session state, and keeps a bounded undo/redo history. It also adopts documents the server
 * has saved and builds or restores draft envelopes. All mutable session data lives in fields
 * shared across the partial class: `state`, `version`, `history`, `historyCursor`,
 * `activeTemplateTextGesture`, `activeAiHistoryBatch` and `draftEnvelopeExtensionData`. The public
 * mutators read and change these fields inside `lock (gate)`. A caller first obtains a preview,
 * then passes it to `Apply`. `Apply` commits the preview only if the session version still equals
 * the preview's base version. Undo, Redo, an applied command and an adoption that changes the
 * document each advance `version` by one, so any older preview becomes stale.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravaZo.Transformations;
using TransformationTemplateParseException = DravaZo.Transformations.TemplateParseException;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using IntegrationHost.WorkflowDesigner.Core.Draft;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Turns a serialized command envelope into a preview without throwing on malformed input. Only
    /// `WorkflowCommandFormatException` is converted. It becomes a Rejected preview built on a
    /// placeholder envelope with kind "invalid", an empty command id, the current version and an
    /// empty payload. Other exceptions propagate to the caller. A Rejected preview has no change
    /// set, so passing it to `Apply` returns Rejected with the same diagnostic.
    /// </summary>
    public WorkflowCommandPreview PreviewSerialized(
        string envelopeJson,
        WorkflowExecutionOptions options = null)
    {
        // Defaults are filled in first, so the rejected preview built in the catch block also
        // carries a non-null options object.
        options ??= new WorkflowExecutionOptions();
        try
        {
            return Preview(
                WorkflowCommandSerialization.Deserialize(envelopeJson),
                options);
        }
        catch (WorkflowCommandFormatException exception)
        {
            WorkflowCommandEnvelope invalidEnvelope = new(
                1,
                "invalid",
                Guid.Empty,
                Version,
                "{}");
            return new WorkflowCommandPreview(
                SessionId,
                Version,
                invalidEnvelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic(
                    "command.envelope.invalid",
                    exception.Message) },
                null);
        }
    }

    /// <summary>
    /// Runs the gate checks in a fixed order before dispatching on the command kind: version, then
    /// schema, then active gesture. A command that is both stale and of an unsupported schema is
    /// reported as StaleVersion. For example, an envelope expecting version 4 while the session is
    /// at 5 never reaches the schema or kind checks. Every rejection returns a preview with no
    /// change set and no candidate state, so `Apply` cannot commit it.
    /// </summary>
    private WorkflowCommandPreview PreviewCore(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (envelope.ExpectedSessionVersion != version)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.StaleVersion,
                null,
                null,
                new[]
                {
                    Diagnostic(
                        "command.sessionVersion.stale",
                        $"Command expected session version {envelope.ExpectedSessionVersion}, but the current version is {version}."),
                });
        }

        if (envelope.SchemaVersion != 1)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[]
                {
                    Diagnostic(
                        "command.schema.unsupported",
                        $"Command schema version {envelope.SchemaVersion} is not supported."),
                });
        }

        // While a template text gesture is open, only further template text updates may be
        // previewed. The kind is compared ordinally, so a differently cased kind string is
        // rejected here.
        if (activeTemplateTextGesture is not null
            && !string.Equals(
                envelope.Kind,
                "workflow.setWorkflowTemplateText.v1",
                StringComparison.Ordinal))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[]
                {
                    Diagnostic(
                        "templateGesture.active",
                        "Commit the active template gesture before previewing another command."),
                });
        }

        // The C# string switch matches kinds exactly and case-sensitively. Any kind not listed,
        // including a known kind with a different version suffix, falls through to the Rejected
        // `command.kind.unsupported` preview.
        return envelope.Kind switch
        {
            "workflow.setWorkflowName.v1" => PreviewSetWorkflowName(envelope, options),
            "workflow.setWorkflowSaveNote.v1" =>
                PreviewSetWorkflowSaveNote(envelope, options),
            "workflow.setActivityDisabled.v1" => PreviewSetDisabled(envelope, options),
            "workflow.moveActivity.v1" => PreviewMoveActivity(envelope, options),
            "workflow.addActivityAfter.v1" => PreviewAddActivityAfter(envelope, options),
            "workflow.deleteActivity.v1" => PreviewDeleteActivity(envelope, options),
            "workflow.changeActivityType.v1" =>
                PreviewChangeActivityType(envelope, options),
            "workflow.updateMllpSetting.v1" =>
                PreviewUpdateMllpSetting(envelope, options),
            "workflow.updateDirectoryFileSetting.v1" =>
                PreviewUpdateDirectoryFileSetting(envelope, options),
            "workflow.updateHttpSetting.v1" =>
                PreviewUpdateHttpSetting(envelope, options),
            "workflow.updateHttpMessageTypeAndTemplate.v1" =>
                PreviewUpdateHttpMessageTypeAndTemplate(envelope, options),
            "workflow.updateWebServiceSetting.v1" =>
                PreviewUpdateWebServiceSetting(envelope, options),
            "workflow.updateDatabaseSetting.v1" =>
                PreviewUpdateDatabaseSetting(envelope, options),
            "workflow.updateTimerSetting.v1" =>
                PreviewUpdateTimerSetting(envelope, options),
            "workflow.updateDicomSetting.v1" =>
                PreviewUpdateDicomSetting(envelope, options),
            "workflow.updateAzureServiceBusSetting.v1" =>
                PreviewUpdateAzureServiceBusSetting(envelope, options),
            "workflow.updateCodeActivitySetting.v1" =>
                PreviewUpdateCodeActivitySetting(envelope, options),
            "workflow.updateCustomActivitySetting.v1" =>
                PreviewUpdateCustomActivitySetting(envelope, options),
            "workflow.mutateActivityMapping.v1" =>
                PreviewMutateActivityMapping(envelope, options),
            "workflow.mutateActivityVariable.v1" =>
                PreviewMutateActivityVariable(envelope, options),
            "workflow.mutateActivityAppendLine.v1" =>
                PreviewMutateActivityAppendLine(envelope, options),
            "workflow.mutateActivityNotification.v1" =>
                PreviewMutateActivityNotification(envelope, options),
            "workflow.mutateActivityComment.v1" =>
                PreviewMutateActivityComment(envelope, options),
            "workflow.mutateActivityForEach.v1" =>
                PreviewMutateActivityForEach(envelope, options),
            "workflow.mutateActivityConditional.v1" =>
                PreviewMutateActivityConditional(envelope, options),
            "workflow.mutateActivityCodeTransformer.v1" =>
                PreviewMutateActivityCodeTransformer(envelope, options),
            "workflow.mutateActivityCustomTransformer.v1" =>
                PreviewMutateActivityCustomTransformer(envelope, options),
            "workflow.mutateActivityFilterCriteria.v1" =>
                PreviewMutateActivityFilterCriteria(envelope, options),
            "workflow.mutateActivityFilterTransformer.v1" =>
                PreviewMutateActivityFilterTransformer(envelope, options),
            "workflow.mutateReceiverWorkflowVariableTransformer.v1" =>
                PreviewMutateReceiverWorkflowVariableTransformer(envelope, options),
            "workflow.setWorkflowTemplateText.v1" =>
                PreviewSetWorkflowTemplateText(envelope, options),
            "workflow.manageNamedTemplate.v1" =>
                PreviewManageWorkflowNamedTemplate(envelope, options),
            "workflow.insertReceiverHl7V2BindingIntoSenderTemplate.v1" =>
                PreviewInsertReceiverHl7V2BindingIntoSenderTemplate(
                    envelope,
                    options),
            "workflow.insertReceiverHl7V2BindingsIntoSenderTemplateBatch.v1" =>
                PreviewInsertReceiverHl7V2BindingsIntoSenderTemplateBatch(
                    envelope,
                    options),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                new[] { Diagnostic(
                    "command.kind.unsupported",
                    $"Command kind '{envelope.Kind}' is not supported.") }),
        };
    }

    /// <summary>
    /// Commits a previously built preview under the session lock, or returns a result explaining
    /// why it cannot. A null preview throws; every other problem is reported as a status and
    /// diagnostics, with state untouched. The checks run in order: ownership, AI batch, staleness,
    /// gesture match, NoChange, success shape and version headroom. Only then does the method
    /// either route to the gesture path or replace the state and push onto history.
    /// </summary>
    public WorkflowOperationResult Apply(WorkflowCommandPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        lock (gate)
        {
            // A preview built by another session carries that session's state and change set, so
            // committing it here would overwrite this document with unrelated data.
            if (preview.OwnerSessionId != SessionId)
            {
                return Result(
                    WorkflowOperationStatus.ConcurrencyConflict,
                    null,
                    new[] { Diagnostic("command.preview.foreign", "The preview belongs to a different document session.") });
            }

            // Previews tagged with an AI history batch id are committed only through the batch
            // lease. Likewise, no ordinary command may land while such a batch is open, as the
            // next check enforces.
            if (preview.AiHistoryBatchId is not null)
            {
                return Result(
                    WorkflowOperationStatus.ConcurrencyConflict,
                    null,
                    new[] { Diagnostic(
                        "aiHistoryBatch.preview.requiresBatch",
                        "An AI history batch preview can only be applied through its active batch lease.") });
            }

            if (activeAiHistoryBatch is not null)
            {
                return Result(
                    WorkflowOperationStatus.ConcurrencyConflict,
                    null,
                    new[] { Diagnostic(
                        "aiHistoryBatch.active",
                        "Complete the active AI history batch before applying another command.") });
            }

            // Both conditions are needed: a preview can be marked stale at creation, or become
            // stale later. For example, a preview built at base version 7 becomes stale when
            // another apply, undo or redo moves the session to 8 before this call.
            if (preview.Status == WorkflowCommandPreviewStatus.StaleVersion
                || preview.BaseVersion != version)
            {
                return Result(WorkflowOperationStatus.StaleVersion, null, new[] { Diagnostic("command.preview.stale", "The preview is stale and cannot be applied.") });
            }

            // Identifies a template text update by ordinal kind match. The branches below use this
            // flag to keep gesture-grouped updates and ordinary updates apart.
            bool templateGestureCommand = string.Equals(
                preview.Envelope.Kind,
                "workflow.setWorkflowTemplateText.v1",
                StringComparison.Ordinal);
            // With a gesture open, the preview must be a readable template text payload for the
            // gesture's own setting and slot. Its command id and its history group id must both
            // equal the gesture id. Any mismatch is a conflict, so unrelated edits cannot slip
            // into the gesture.
            if (activeTemplateTextGesture is not null)
            {
                if (!templateGestureCommand
                    || !WorkflowTemplateTextSemantics.TryReadPublicPayload(
                        preview.Envelope.GetPayloadClone(),
                        out Guid farSettingId,
                        out WorkflowTemplateSlot farSlot,
                        out _)
                    || preview.Envelope.CommandId
                        != activeTemplateTextGesture.GestureId
                    || preview.Options.HistoryGroupId
                        != activeTemplateTextGesture.GestureId
                    || farSettingId != activeTemplateTextGesture.SettingId
                    || farSlot != activeTemplateTextGesture.Slot)
                {
                    return Result(
                        WorkflowOperationStatus.ConcurrencyConflict,
                        null,
                        new[] { Diagnostic(
                            "templateGesture.command.mismatch",
                            "Only an update for the active template gesture can be applied until it is committed or cancelled.") });
                }
            }
            else if (templateGestureCommand
                && preview.Options.HistoryGroupId is not null)
            {
                // A template text update that names a history group but has no open gesture is
                // refused. An ungrouped template text update with no gesture open continues as an
                // ordinary command.
                return Result(
                    WorkflowOperationStatus.ConcurrencyConflict,
                    null,
                    new[] { Diagnostic(
                        "templateGesture.inactive",
                        "A grouped template update cannot be applied without an active template gesture.") });
            }

            // NoChange is answered before the success check. It leaves version and history as they
            // are and passes the preview's diagnostics through.
            if (preview.Status == WorkflowCommandPreviewStatus.NoChange)
            {
                return Result(
                    WorkflowOperationStatus.NoChange,
                    null,
                    preview.Diagnostics);
            }

            // Success alone is not trusted. The commit below dereferences both the change set and
            // the candidate state, so a preview missing either is treated as Rejected.
            if (preview.Status != WorkflowCommandPreviewStatus.Success
                || preview.ChangeSet is null
                || preview.CandidateState is null)
            {
                return Result(WorkflowOperationStatus.Rejected, null, preview.Diagnostics);
            }

            // The version is bumped on every commit. At `long.MaxValue` the increment would
            // overflow, so the command is refused before any state changes.
            if (version == long.MaxValue)
            {
                return Result(WorkflowOperationStatus.ConcurrencyConflict, null, new[] { Diagnostic("session.version.exhausted", "The document session version cannot be advanced further.") });
            }

            // Gesture updates are handed off after all shared checks pass. The ordinary history
            // truncation and push below are not run for them here.
            if (activeTemplateTextGesture is not null)
            {
                return ApplyActiveTemplateTextUpdate(
                    preview,
                    activeTemplateTextGesture);
            }

            // A new edit after one or more undos discards the redo tail. For example, with 5
            // entries and cursor 3, entries 3 and 4 are removed, so the new change set lands at
            // index 3.
            if (historyCursor < history.Count)
            {
                history.RemoveRange(historyCursor, history.Count - historyCursor);
            }

            // The session stores a clone of the candidate state rather than the preview's own
            // instance.
            state = preview.CandidateState.Clone();
            history.Add(preview.ChangeSet);
            historyCursor++;
            // History is bounded by `historyLimit`. Overflow drops the oldest entry and shifts the
            // cursor down by one. For example, with limit 3 and cursor 3, adding a fourth entry
            // makes count 4 and cursor 4. Removing index 0 then leaves count 3 and cursor 3.
            if (history.Count > historyLimit)
            {
                history.RemoveAt(0);
                historyCursor--;
            }

            // The version advances only after state and history are updated. The diagnostics
            // returned come from the new state's projection, not from the preview.
            version++;
            return Result(WorkflowOperationStatus.Applied, preview.ChangeSet, state.Projection.Diagnostics);
        }
    }

    /// <summary>
    /// Previews and applies in one call. Apply's ownership, staleness and gesture checks still
    /// apply to the preview that `Preview` returns.
    /// </summary>
    public WorkflowOperationResult Execute(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options = null)
        => Apply(Preview(envelope, options));

    /// <summary>
    /// Steps the history cursor back one entry by applying that entry's inverse operations to the
    /// current document and editor state. Nothing is committed unless both the atomic apply and the
    /// state rebuild succeed. On success the cursor moves down and the version moves up. The
    /// version moves up rather than down so that previews taken before the undo are rejected as
    /// stale.
    /// </summary>
    public WorkflowOperationResult Undo()
    {
        lock (gate)
        {
            if (activeAiHistoryBatch is not null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[] { Diagnostic(
                        "aiHistoryBatch.active",
                        "Complete the active AI history batch before Undo.") });
            }
            if (activeTemplateTextGesture is not null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[] { Diagnostic(
                        "templateGesture.active",
                        "Commit the active template gesture before Undo.") });
            }

            // A cursor of 0 means every recorded change is already undone, or none was recorded.
            // Nothing happens and the version stays the same.
            if (historyCursor == 0)
            {
                return Result(WorkflowOperationStatus.NoChange, null, Array.Empty<WorkflowDiagnostic>());
            }

            if (version == long.MaxValue)
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[] { Diagnostic("session.version.exhausted", "The document session version cannot be advanced further.") });
            }

            // The entry just below the cursor is the most recently applied change set, and its
            // inverse operations restore the state that existed before it.
            WorkflowChangeSet changeSet = history[historyCursor - 1];
            // The applier returns new document and editor objects through its out parameters. On
            // failure the session state is left as it was, and the result carries the change set
            // that could not be reversed.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                state.Document,
                state.EditorState,
                changeSet.InverseOperations,
                out JObject document,
                out JObject editorState,
                out string error))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    changeSet,
                    new[] { Diagnostic("history.undo.invalid", error) });
            }

            // Rebuilding the state can throw for any reason. Each exception becomes a Rejected
            // result, leaving the cursor, version and state unchanged.
            WorkflowDocumentState restored;
            try
            {
                restored = WorkflowDocumentState.Create(document, editorState);
            }
            catch (Exception exception)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    changeSet,
                    new[] { Diagnostic("history.undo.failed", exception.Message) });
            }

            // The new state, cursor and version are committed together only after every fallible
            // step has passed, so a failure partway never leaves them inconsistent.
            state = restored;
            historyCursor--;
            version++;
            return Result(WorkflowOperationStatus.Applied, changeSet, state.Projection.Diagnostics);
        }
    }

    /// <summary>
    /// Mirrors Undo in the forward direction. It re-applies the forward operations of the entry at
    /// the cursor, then moves the cursor up and advances the version. A cursor equal to the history
    /// count means there is nothing to redo.
    /// </summary>
    public WorkflowOperationResult Redo()
    {
        lock (gate)
        {
            if (activeAiHistoryBatch is not null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[] { Diagnostic(
                        "aiHistoryBatch.active",
                        "Complete the active AI history batch before Redo.") });
            }
            if (activeTemplateTextGesture is not null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[] { Diagnostic(
                        "templateGesture.active",
                        "Commit the active template gesture before Redo.") });
            }

            if (historyCursor >= history.Count)
            {
                return Result(WorkflowOperationStatus.NoChange, null, Array.Empty<WorkflowDiagnostic>());
            }

            if (version == long.MaxValue)
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[] { Diagnostic("session.version.exhausted", "The document session version cannot be advanced further.") });
            }

            // The entry at the cursor is the first undone change set. Its forward operations are
            // applied to the current state, which should equal the state left by the earlier undo.
            WorkflowChangeSet changeSet = history[historyCursor];
            // Uses the same atomic apply as Undo: a failure reports `history.redo.invalid` and
            // leaves the session untouched.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                state.Document,
                state.EditorState,
                changeSet.ForwardOperations,
                out JObject document,
                out JObject editorState,
                out string error))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    changeSet,
                    new[] { Diagnostic("history.redo.invalid", error) });
            }

            // A rebuild failure is reported as Rejected with the change set attached. The cursor
            // stays at the entry that could not be replayed.
            WorkflowDocumentState restored;
            try
            {
                restored = WorkflowDocumentState.Create(document, editorState);
            }
            catch (Exception exception)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    changeSet,
                    new[] { Diagnostic("history.redo.failed", exception.Message) });
            }

            state = restored;
            historyCursor++;
            version++;
            return Result(WorkflowOperationStatus.Applied, changeSet, state.Projection.Diagnostics);
        }
    }

    /// <summary>
    /// Formats only the save projection of the document, so editor state is not part of the
    /// exported JSON. The lock keeps a concurrent apply from swapping `state` while it is being
    /// read.
    /// </summary>
    public string ExportJson(WorkflowJsonFormatting formatting = WorkflowJsonFormatting.Indented)
    {
        lock (gate)
        {
            return WorkflowJsonSemantics.Format(
                WorkflowJsonSemantics.BuildSaveProjection(state.Document),
                formatting);
        }
    }

    /// <summary>
    /// Marks the current state as what the server holds by storing its save fingerprint and the
    /// given server revision. A null revision is stored as an empty string. This is refused while
    /// an AI history batch is open.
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
    /// Adopts a document the server reports as saved, but only if nothing changed locally since the
    /// save began. Version, save fingerprint and base server revision must all equal the values
    /// supplied by the caller; otherwise ConcurrentLocalChange is returned. Argument checks,
    /// parsing and the workflow id check run before taking the lock. A WorkflowPattern that differs
    /// in meaning from the current one clears the undo history and returns AcceptedAndRebased.
    /// </summary>
    public WorkflowServerSaveAdoptionStatus TryAdoptServerSave(
        string persistedDocumentJson,
        long expectedSessionVersion,
        string expectedSaveFingerprint,
        string expectedBaseServerRevision,
        string newBaseServerRevision)
    {
        if (string.IsNullOrWhiteSpace(expectedSaveFingerprint))
        {
            throw new ArgumentException(
                "The submitted save fingerprint is required.",
                nameof(expectedSaveFingerprint));
        }
        if (string.IsNullOrWhiteSpace(expectedBaseServerRevision))
        {
            throw new ArgumentException(
                "The submitted server revision is required.",
                nameof(expectedBaseServerRevision));
        }
        if (string.IsNullOrWhiteSpace(newBaseServerRevision))
        {
            throw new ArgumentException(
                "The persisted server revision is required.",
                nameof(newBaseServerRevision));
        }

        // Parsing happens outside the lock, so a malformed document fails before any session state
        // is read.
        JObject persisted = WorkflowJsonSemantics.ParseObject(persistedDocumentJson);
        string persistedWorkflowId =
            persisted["WorkflowId"]?.ToString() ?? string.Empty;
        // A missing WorkflowId compares as an empty string. The comparison ignores case, unlike
        // the ordinal check used when restoring drafts.
        if (!string.Equals(
            persistedWorkflowId,
            WorkflowId,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The persisted document belongs to a different workflow.");
        }

        lock (gate)
        {
            if (activeAiHistoryBatch is not null)
            {
                return WorkflowServerSaveAdoptionStatus.ConcurrentLocalChange;
            }
            if (version != expectedSessionVersion
                || !string.Equals(
                    state.SaveFingerprint,
                    expectedSaveFingerprint,
                    StringComparison.Ordinal)
                || !string.Equals(
                    baseServerRevision,
                    expectedBaseServerRevision,
                    StringComparison.Ordinal))
            {
                return WorkflowServerSaveAdoptionStatus.ConcurrentLocalChange;
            }

            // Reserved metadata from the persisted document is merged into a deep clone of the
            // editor state. If the method returns VersionExhausted below, the live editor state is
            // left unmodified.
            JObject adoptedEditorState =
                (JObject)state.EditorState.DeepClone();
            WorkflowJsonSemantics.ExtractReservedMetadata(
                persisted,
                adoptedEditorState);
            WorkflowDocumentState adopted = WorkflowDocumentState.Create(
                persisted,
                adoptedEditorState);

            // If either document lacks a WorkflowPattern, the patterns count as not equivalent and
            // the adoption ends in a rebase.
            JToken currentPattern = state.Document["WorkflowPattern"];
            JToken adoptedPattern = adopted.Document["WorkflowPattern"];
            bool semanticallyEquivalent =
                currentPattern is not null
                && adoptedPattern is not null
                && WorkflowJsonSemantics.AreSemanticallyEquivalent(
                    currentPattern,
                    adoptedPattern);
            // Patterns that differ only in values the file projection omits as defaults are
            // treated as equal. The current pattern is copied into the persisted document and the
            // adopted state is rebuilt, so such a save never triggers a rebase.
            if (!semanticallyEquivalent
                && currentPattern is not null
                && adoptedPattern is not null
                && WorkflowJsonSemantics.AreSemanticallyEquivalent(
                    WorkflowFileDefaultOmission.BuildFileProjection(
                        state.Document)["WorkflowPattern"],
                    WorkflowFileDefaultOmission.BuildFileProjection(
                        adopted.Document)["WorkflowPattern"]))
            {
                persisted["WorkflowPattern"] = currentPattern.DeepClone();
                adopted = WorkflowDocumentState.Create(
                    persisted,
                    adoptedEditorState);
                semanticallyEquivalent = true;
            }
            // Whether to bump the version depends on the whole document, not just the pattern. A
            // pattern-equal save that changed other fields still invalidates outstanding previews.
            bool documentChanged =
                !WorkflowJsonSemantics.AreSemanticallyEquivalent(
                    state.Document,
                    adopted.Document);
            // Version exhaustion only blocks an adoption that needs a bump. An adoption that
            // leaves the document unchanged still proceeds at `long.MaxValue`.
            if (documentChanged && version == long.MaxValue)
            {
                return WorkflowServerSaveAdoptionStatus.VersionExhausted;
            }

            // The adopted state becomes both the current state and the new save baseline, recorded
            // under the server's new revision.
            state = adopted;
            baselineSaveFingerprint = adopted.SaveFingerprint;
            baseServerRevision = newBaseServerRevision;
            if (documentChanged)
            {
                version++;
            }

            // Equivalence here covers only the WorkflowPattern. When it holds, the undo history is
            // kept even if other document fields were replaced.
            if (semanticallyEquivalent)
            {
                return WorkflowServerSaveAdoptionStatus.Accepted;
            }

            // A pattern the server changed in meaning no longer matches the state the recorded
            // change sets were built against, so undo and redo are discarded.
            history.Clear();
            historyCursor = 0;
            return WorkflowServerSaveAdoptionStatus.AcceptedAndRebased;
        }
    }

    /// <summary>
    /// Builds a draft envelope from the live extension data under the lock, so the audit and
    /// dispatch entries it contains match the current session state.
    /// </summary>
    public WorkflowDraftEnvelope CreateDraftEnvelope(
        DateTimeOffset savedAtUtc)
    {
        lock (gate)
        {
            return CreateDraftEnvelopeUnderLock(
                savedAtUtc,
                draftEnvelopeExtensionData);
        }
    }

    /// <summary>
    /// Reads the audit entry from the draft extension data under the lock and parses it.
    /// </summary>
    public WorkflowDraftMcpApplicationAuditState GetMcpApplicationAuditState()
    {
        lock (gate)
        {
            JToken token = draftEnvelopeExtensionData["mcpApplicationAudit"];
            return WorkflowDraftMcpApplicationAuditState.Parse(token);
        }
    }

    /// <summary>
    /// Replaces the stored audit entry. The new entry appears in every draft envelope created
    /// afterwards.
    /// </summary>
    public void ReplaceMcpApplicationAuditState(
        WorkflowDraftMcpApplicationAuditState auditState)
    {
        ArgumentNullException.ThrowIfNull(auditState);
        lock (gate)
        {
            draftEnvelopeExtensionData["mcpApplicationAudit"] =
                auditState.ToJsonObject();
        }
    }

    /// <summary>
    /// Builds the envelope from a trial copy of the extension data. The live copy is updated only
    /// after envelope creation returns, so if creation throws, the session keeps its previous audit
    /// state.
    /// </summary>
    public WorkflowDraftEnvelope
        ReplaceMcpApplicationAuditStateAndCreateDraftEnvelope(
            WorkflowDraftMcpApplicationAuditState auditState,
            DateTimeOffset savedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(auditState);
        // The audit state is converted to JSON before the lock is taken.
        JObject auditToken = auditState.ToJsonObject();
        lock (gate)
        {
            JObject trialExtensionData = (JObject)draftEnvelopeExtensionData.DeepClone();
            trialExtensionData["mcpApplicationAudit"] = auditToken;
            WorkflowDraftEnvelope envelope =
                CreateDraftEnvelopeUnderLock(
                    savedAtUtc,
                    trialExtensionData);

            // The session stores a separate deep clone, so the token placed in the trial data and
            // the one kept in the session are different instances.
            draftEnvelopeExtensionData["mcpApplicationAudit"] =
                ((JToken)auditToken).DeepClone();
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
    /// Uses the same trial-then-commit order as the audit variant. An empty dispatch state removes
    /// the key rather than storing an empty object, in both the trial copy and the live data.
    /// </summary>
    public WorkflowDraftEnvelope
        ReplaceMcpSaveDispatchStateAndCreateDraftEnvelope(
            WorkflowDraftMcpSaveDispatchState saveDispatchState,
            DateTimeOffset savedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(saveDispatchState);
        lock (gate)
        {
            JObject trialExtensionData =
                (JObject)draftEnvelopeExtensionData.DeepClone();
            if (saveDispatchState.IsEmpty)
            {
                trialExtensionData.Remove("mcpSaveDispatch");
            }
            else
            {
                trialExtensionData["mcpSaveDispatch"] =
                    saveDispatchState.ToJsonObject();
            }

            WorkflowDraftEnvelope envelope =
                CreateDraftEnvelopeUnderLock(
                    savedAtUtc,
                    trialExtensionData);
            // Reached only after envelope creation succeeded, so the live extension data changes
            // only when a matching envelope is returned.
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
    /// Rebuilds a session from a serialized draft envelope, or returns a status with diagnostics
    /// and no session. The envelope is deserialized first. The embedded document, editor state,
    /// baseline fingerprint, history and both extension entries are then validated in turn. The
    /// first failure returns Invalid with a single diagnostic. JSON, argument and invalid-operation
    /// exceptions become `draft.state.invalid`; other exceptions propagate.
    /// </summary>
    public static WorkflowDraftRestoreResult RestoreDraftEnvelope(string envelopeJson)
    {
        WorkflowDraftEnvelopeReadResult read =
            WorkflowDraftEnvelope.Deserialize(envelopeJson);
        if (read.Status != WorkflowDraftReadStatus.Success
            || read.Envelope is null)
        {
            return new WorkflowDraftRestoreResult(
                read.Status,
                null,
                read.Diagnostics);
        }

        WorkflowDraftEnvelope envelope = read.Envelope;
        try
        {
            JObject document =
                WorkflowJsonSemantics.ParseObject(envelope.DocumentJson);
            // The envelope's workflow id must exactly match the id inside its document, compared
            // ordinally and case-sensitively.
            if (!string.Equals(
                document["WorkflowId"]?.ToString() ?? string.Empty,
                envelope.WorkflowId,
                StringComparison.Ordinal))
            {
                return new WorkflowDraftRestoreResult(
                    WorkflowDraftReadStatus.Invalid,
                    null,
                    new[] { Diagnostic(
                        "draft.workflowId.mismatch",
                        "The draft workflowId does not match its document.") });
            }

            JObject editorState =
                WorkflowJsonSemantics.NormalizeEditorState(
                    envelope.EditorStateJson);
            WorkflowDocumentState state =
                WorkflowDocumentState.Create(document, editorState);
            // This check runs after the state is built, so a draft whose document cannot be built
            // reports `draft.state.invalid`, even if its baseline fingerprint is also missing.
            if (string.IsNullOrWhiteSpace(envelope.BaselineSaveFingerprint))
            {
                return new WorkflowDraftRestoreResult(
                    WorkflowDraftReadStatus.Invalid,
                    null,
                    new[] { Diagnostic(
                        "draft.baseline.missing",
                        "The draft baseline fingerprint is missing.") });
            }
            // The stored history is checked against the restored state before a session is created
            // from it.
            if (!TryValidateDraftHistory(
                state,
                envelope,
                out IReadOnlyList<WorkflowChangeSet> history,
                out WorkflowDiagnostic historyDiagnostic))
            {
                return new WorkflowDraftRestoreResult(
                    WorkflowDraftReadStatus.Invalid,
                    null,
                    new[] { historyDiagnostic });
            }

            // Both extension entries are parsed only to validate them, and the parsed values are
            // discarded. `InvalidDataException` is not among the exceptions the outer handler
            // catches, so each entry catches it here and reports its own diagnostic.
            JObject extensionData = envelope.GetExtensionDataClone();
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
                    new[] { Diagnostic(
                        "draft.mcpApplicationAudit.invalid",
                        exception.Message) });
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
                    new[] { Diagnostic(
                        "draft.mcpSaveDispatch.invalid",
                        exception.Message) });
            }
            // The cursor, history limit and session version are taken from the envelope as stored.
            // The extension data clone becomes the session's live draft extension data.
            WorkflowDocumentSession session = new(
                state,
                envelope.BaselineSaveFingerprint,
                envelope.BaseServerRevision,
                history,
                envelope.HistoryCursor,
                envelope.HistoryLimit,
                envelope.SessionVersion,
                diagnoseNormalization: false,
                draftEnvelopeExtensionData: extensionData);
            return new WorkflowDraftRestoreResult(
                WorkflowDraftReadStatus.Success,
                session,
                state.Projection.Diagnostics);
        }
        catch (Exception exception) when (
            exception is JsonException
            or ArgumentException
            or InvalidOperationException)
        {
            return new WorkflowDraftRestoreResult(
                WorkflowDraftReadStatus.Invalid,
                null,
                new[] { Diagnostic("draft.state.invalid", exception.Message) });
        }
    }
}
