/*
 * Runs edits to the workflow document through a preview-then-apply pipeline, with every read and
 * write of session state done under the `gate` lock. A command envelope is checked and dispatched
 * by `Kind` in `PreviewCore`, which yields a `WorkflowCommandPreview`. `Apply` then checks that
 * preview again against the live `version`. It either hands it to the active template gesture or
 * replaces `state`, trims redo entries from `history`, appends the change set and advances
 * `version`. Legacy mutations snapshot a candidate under the lock and run the caller's delegate
 * outside it. They are then diffed into a change set, replayed and sent through `Apply` as an
 * internal transaction. Cancelling a template gesture restores the state and history saved when
 * the gesture began.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Undoes everything done during a template text gesture by restoring the state, history and
    /// cursor saved in it. Returns NoChange when nothing has moved since the gesture began, and
    /// Applied with a new version otherwise.
    /// </summary>
    internal WorkflowOperationResult CancelTemplateTextGesture(
        long expectedSessionVersion,
        Guid gestureId)
    {
        lock (gate)
        {
            // The version check runs before the gesture lookup, so a caller holding an older
            // version gets StaleVersion even when its gesture ID is correct.
            if (expectedSessionVersion != version)
            {
                return Result(
                    WorkflowOperationStatus.StaleVersion,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "templateGesture.sessionVersion.stale",
                            $"Template gesture expected session version {expectedSessionVersion}, but the current version is {version}.")
                    });
            }

            var gesture = activeTemplateTextGesture;
            // An unknown or different gesture ID is rejected and leaves the active gesture in
            // place.
            if (gesture is null || gesture.GestureId != gestureId)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[] { Diagnostic("templateGesture.inactive", "The requested template gesture is not active.") });

            // When state, cursor and every history entry still equal the base, the gesture is only
            // dropped. The version is not bumped, so clients holding the current version stay
            // current.
            if (StatesExactlyMatch(state, gesture.BaseState)
                && historyCursor == gesture.BaseHistoryCursor
                && history.SequenceEqual(gesture.BaseHistory))
            {
                activeTemplateTextGesture = null;
                return Result(WorkflowOperationStatus.NoChange);
            }
            // This rejects once the version reaches long.MaxValue - 1 and leaves the gesture
            // active. The increment below therefore never overflows.
            if (version >= long.MaxValue - 1)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "session.version.exhausted",
                            "The document session version cannot be advanced to cancel this template gesture.")
                    });

            // The session takes a Clone of the saved base rather than the saved instance itself.
            state = gesture.BaseState.Clone();
            // The list is refilled in place rather than reassigned, and the cursor below is
            // restored with it so undo and redo positions match the base exactly.
            history.Clear();
            history.AddRange(gesture.BaseHistory);
            historyCursor = gesture.BaseHistoryCursor;
            activeTemplateTextGesture = null;
            // A cancel counts as a hand edit: it records the new version in lastHandEditVersion,
            // as Apply does.
            lastHandEditVersion = ++version;
            return Result(WorkflowOperationStatus.Applied, null, state.Projection.Diagnostics);
        }
    }

    /// <summary>
    /// Snapshots the current document and editor state, tagged with this session's ID and version.
    /// CommitLegacyMutation later checks both tags, so a candidate taken before any other change
    /// comes back StaleVersion.
    /// </summary>
    internal WorkflowLegacyMutationCandidate CreateLegacyMutationCandidate()
    {
        lock (gate)
            return WorkflowLegacyMutation.CreateCandidate(
                SessionId,
                version,
                state.Document,
                state.EditorState);
    }

    /// <summary>
    /// Runs a caller-supplied edit against a snapshot and commits the result. It is rejected while
    /// an AI history batch or a template gesture is active, and reports StaleVersion when the
    /// caller's version is out of date.
    /// </summary>
    internal WorkflowOperationResult ExecuteLegacyMutation(
        long expectedSessionVersion,
        string description,
        Action<WorkflowLegacyMutationCandidate> mutation,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        WorkflowLegacyMutationCandidate candidate;
        // The checks and the snapshot share one lock, so the candidate's base version is exactly
        // the version that was just checked.
        lock (gate)
        {
            if (activeAiHistoryBatch is not null)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.active",
                            "Complete the active AI history batch before applying a legacy mutation.")
                    });

            if (activeTemplateTextGesture is not null)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "templateGesture.active",
                            "Commit the active template gesture before applying a legacy mutation.")
                    });

            if (expectedSessionVersion != version)
            {
                return Result(
                    WorkflowOperationStatus.StaleVersion,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "legacy.sessionVersion.stale",
                            $"Legacy mutation expected session version {expectedSessionVersion}, but the current version is {version}.")
                    });
            }

            candidate = WorkflowLegacyMutation.CreateCandidate(
                SessionId,
                version,
                state.Document,
                state.EditorState);
        }

        // The delegate runs without holding the gate, so other session calls may proceed
        // meanwhile. If they advance the version, the commit below reports StaleVersion.
        try
        {
            mutation(candidate);
        }
        catch (Exception exception)
        {
            // An exception from the delegate becomes a Rejected result instead of propagating. For
            // example, an exception with a blank message gives "The legacy mutation failed.".
            lock (gate)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "legacy.mutation.failed",
                            string.IsNullOrWhiteSpace(exception.Message)
                                ? "The legacy mutation failed."
                                : exception.Message)
                    });
            }
        }

        // The commit checks everything again, because the lock was released while the delegate
        // ran.
        return CommitLegacyMutation(candidate, description, commandId);
    }

    /// <summary>
    /// Checks a candidate in a fixed order: AI batch, template gesture, owning session, base
    /// version, description, command ID, version headroom, normalization, workflow identity and
    /// semantic equality. It then builds a change set, proves it by replay and applies it.
    /// </summary>
    internal WorkflowOperationResult CommitLegacyMutation(
        WorkflowLegacyMutationCandidate candidate,
        string description,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        lock (gate)
        {
            if (activeAiHistoryBatch is not null)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.active",
                            "Complete the active AI history batch before applying a legacy mutation.")
                    });

            if (activeTemplateTextGesture is not null)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "templateGesture.active",
                            "Commit the active template gesture before applying a legacy mutation.")
                    });

            if (candidate.OwnerSessionId != SessionId)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "legacy.candidate.foreign",
                            "The legacy mutation candidate belongs to a different document session.")
                    });

            // A candidate built against an older version is reported as StaleVersion rather than
            // Rejected, so callers can retake a candidate and retry.
            if (candidate.BaseVersion != version)
                return Result(
                    WorkflowOperationStatus.StaleVersion,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "legacy.candidate.stale",
                            $"Legacy mutation candidate version {candidate.BaseVersion} is stale; the current version is {version}.")
                    });

            if (string.IsNullOrWhiteSpace(description))
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "legacy.description.required",
                            "A legacy mutation description is required.")
                    });

            // A null command ID is allowed and replaced by a new GUID below; only an explicit
            // Guid.Empty is refused.
            if (commandId == Guid.Empty)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "legacy.commandId.invalid",
                            "A legacy mutation command ID cannot be empty.")
                    });

            // Apply increments the version, so a session already at long.MaxValue is refused here
            // before any change set work.
            if (version == long.MaxValue)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "session.version.exhausted",
                            "The document session version cannot be advanced further.")
                    });

            // Normalization yields the candidate's document root and editor state, and any failure
            // text becomes the diagnostic.
            if (!WorkflowLegacyMutation.TryNormalizeCandidate(
                candidate,
                out var candidateRoot,
                out var candidateEditor,
                out var normalizationError))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic("legacy.candidate.invalid", normalizationError)
                    });
            }

            if (!WorkflowLegacyMutation.HasSameWorkflowIdentity(state.Document, candidateRoot))
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "legacy.workflowId.mismatch",
                            "The legacy mutation candidate belongs to a different workflow.")
                    });
            }

            // A candidate that differs from the current state only in ways
            // AreStatesSemanticallyEquivalent ignores returns NoChange. It keeps the current
            // diagnostics, adds no history entry and bumps no version.
            if (WorkflowLegacyMutation.AreStatesSemanticallyEquivalent(
                state.Document,
                state.EditorState,
                candidateRoot,
                candidateEditor))
            {
                return Result(
                    WorkflowOperationStatus.NoChange,
                    null,
                    state.Projection.Diagnostics);
            }

            WorkflowChangeSet changeSet;
            WorkflowDocumentState candidateState;
            try
            {
                // The description is trimmed before it is stored: "  Rename step  " becomes
                // "Rename step".
                changeSet = WorkflowLegacyMutation.BuildChangeSet(
                    commandId ?? Guid.NewGuid(),
                    description.Trim(),
                    null,
                    state.Document,
                    state.EditorState,
                    candidateRoot,
                    candidateEditor);
                // Declared and initialized ahead of the condition because, when the first test
                // short-circuits, the out argument is never assigned. Without the initial value
                // the code that reads it would not compile.
                var applyFailure = string.Empty;
                // An empty forward list is rejected even though the candidate differs
                // semantically. Otherwise the forward operations must replay cleanly on the
                // current document, and the committed state is the replayed result rather than the
                // candidate itself.
                if (changeSet.ForwardOperations.Count == 0 ||
                    !WorkflowChangeSetApplier.TryApplyAtomically(
                        state.Document,
                        state.EditorState,
                        changeSet.ForwardOperations,
                        out var rebuiltRoot,
                        out var rebuiltEditor,
                        out applyFailure))
                {
                    return Result(
                        WorkflowOperationStatus.Rejected,
                        diagnostics: new[]
                        {
                            Diagnostic(
                                "legacy.changeSet.invalid",
                                string.IsNullOrWhiteSpace(applyFailure)
                                    ? "The legacy mutation did not produce an exact change set."
                                    : applyFailure)
                        });
                }

                candidateState = WorkflowDocumentState.Create(
                    rebuiltRoot,
                    rebuiltEditor);
            }
            catch (Exception exception) when (
                exception is JsonException or
                ArgumentException or
                InvalidOperationException)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic("legacy.candidate.invalid", exception.Message)
                    });
            }

            // This internal kind has no branch in PreviewCore's switch, so Preview would reject
            // it; the envelope only travels attached to the preview built below.
            var envelope = new WorkflowCommandEnvelope(
                1,
                "workflow.internal.legacyTransaction.v1",
                changeSet.CommandId,
                version,
                changeSet.CommandPayloadJson);
            // The preview is marked Ready with default execution options and the replayed state as
            // its candidate.
            var preview = new WorkflowCommandPreview(
                SessionId,
                version,
                envelope,
                new WorkflowExecutionOptions(),
                WorkflowCommandPreviewStatus.Ready,
                changeSet,
                candidateState,
                candidateState.Projection.Diagnostics);
            // Apply takes the gate again from inside this lock, which re-enters the lock already
            // held. The AI batch and gesture checks have already passed here, so Apply takes its
            // normal history path.
            return Apply(preview);
        }
    }

    /// <summary>
    /// Public entry point that checks a command without changing the session. A missing options
    /// object becomes a default one, and an active AI history batch turns every preview into a
    /// Rejected one.
    /// </summary>
    public WorkflowCommandPreview Preview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        options ??= new WorkflowExecutionOptions();

        lock (gate)
        {
            if (activeAiHistoryBatch is not null)
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.active",
                            "Use the active AI history batch to preview commands until it is completed.")
                    });

            return PreviewCore(envelope, options);
        }
    }

    /// <summary>
    /// Called with the gate held. The checks run in order: version, then schema, then active
    /// gesture, then kind, so a stale envelope with an unsupported schema reports StaleVersion.
    /// </summary>
    private WorkflowCommandPreview PreviewCore(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        if (envelope.ExpectedSessionVersion != version)
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.StaleVersion,
                diagnostics: new[]
                {
                    Diagnostic(
                        "command.sessionVersion.stale",
                        $"Command expected session version {envelope.ExpectedSessionVersion}, but the current version is {version}.")
                });

        if (envelope.SchemaVersion != 1)
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                diagnostics: new[]
                {
                    Diagnostic("command.schema.unsupported", $"Command schema version {envelope.SchemaVersion} is not supported.")
                });

        // While a template gesture is active, only the template text kind can be previewed. Apply
        // later checks that the update matches the gesture's ID, setting and slot.
        if (activeTemplateTextGesture is not null &&
            !string.Equals(
                envelope.Kind,
                "workflow.setWorkflowTemplateText.v1",
                StringComparison.Ordinal))
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                diagnostics: new[]
                {
                    Diagnostic(
                        "templateGesture.active",
                        "Commit the active template gesture before previewing another command.")
                });

        // The string switch compares exactly and is case-sensitive, so a kind with a different
        // suffix or different casing falls to the unsupported branch.
        return envelope.Kind switch
        {
            "workflow.setWorkflowName.v1" => PreviewSetWorkflowName(envelope, options),
            "workflow.setWorkflowSaveNote.v1" => PreviewSetWorkflowSaveNote(envelope, options),
            "workflow.setDocumentationNote.v1" => PreviewSetDocumentationNote(envelope, options),
            "workflow.setActivityDisabled.v1" => PreviewSetDisabled(envelope, options),
            "workflow.moveActivity.v1" => PreviewMoveActivity(envelope, options),
            "workflow.addActivityAfter.v1" => PreviewAddActivityAfter(envelope, options),
            "workflow.deleteActivity.v1" => PreviewDeleteActivity(envelope, options),
            "workflow.changeActivityType.v1" => PreviewChangeActivityType(envelope, options),
            "workflow.updateMllpSetting.v1" => PreviewUpdateMllpSetting(envelope, options),
            "workflow.updateDirectoryFileSetting.v1" => PreviewUpdateDirectoryFileSetting(envelope, options),
            "workflow.updateHttpSetting.v1" => PreviewUpdateHttpSetting(envelope, options),
            "workflow.updateHttpMessageTypeAndTemplate.v1" => PreviewUpdateHttpMessageTypeAndTemplate(envelope, options),
            "workflow.updateWebServiceSetting.v1" => PreviewUpdateWebServiceSetting(envelope, options),
            "workflow.updateDatabaseSetting.v1" => PreviewUpdateDatabaseSetting(envelope, options),
            "workflow.updateTimerSetting.v1" => PreviewUpdateTimerSetting(envelope, options),
            "workflow.updateDicomSetting.v1" => PreviewUpdateDicomSetting(envelope, options),
            "workflow.updateAzureServiceBusSetting.v1" => PreviewUpdateAzureServiceBusSetting(envelope, options),
            "workflow.updateCodeActivitySetting.v1" => PreviewUpdateCodeActivitySetting(envelope, options),
            "workflow.updateCustomActivitySetting.v1" => PreviewUpdateCustomActivitySetting(envelope, options),
            "workflow.mutateActivityMapping.v1" => PreviewMutateActivityMapping(envelope, options),
            "workflow.mutateActivityVariable.v1" => PreviewMutateActivityVariable(envelope, options),
            "workflow.mutateActivityAppendLine.v1" => PreviewMutateActivityAppendLine(envelope, options),
            "workflow.mutateActivityNotification.v1" => PreviewMutateActivityNotification(envelope, options),
            "workflow.mutateActivityComment.v1" => PreviewMutateActivityComment(envelope, options),
            "workflow.mutateActivityForEach.v1" => PreviewMutateActivityForEach(envelope, options),
            "workflow.mutateActivityConditional.v1" => PreviewMutateActivityConditional(envelope, options),
            "workflow.mutateActivityCodeTransformer.v1" => PreviewMutateActivityCodeTransformer(envelope, options),
            "workflow.mutateActivityCustomTransformer.v1" => PreviewMutateActivityCustomTransformer(envelope, options),
            "workflow.mutateActivityFilterCriteria.v1" => PreviewMutateActivityFilterCriteria(envelope, options),
            "workflow.mutateConditionSet.v1" => PreviewMutateWorkflowConditionSet(envelope, options),
            "workflow.mutateActivityFilterTransformer.v1" => PreviewMutateActivityFilterTransformer(envelope, options),
            "workflow.mutateReceiverWorkflowVariableTransformer.v1" => PreviewMutateReceiverWorkflowVariableTransformer(envelope, options),
            "workflow.setWorkflowTemplateText.v1" => PreviewSetWorkflowTemplateText(envelope, options),
            "workflow.manageNamedTemplate.v1" => PreviewManageWorkflowNamedTemplate(envelope, options),
            "workflow.insertReceiverHl7V2BindingIntoSenderTemplate.v1" =>
                PreviewInsertReceiverHl7V2BindingIntoSenderTemplate(envelope, options),
            "workflow.insertReceiverHl7V2BindingsIntoSenderTemplateBatch.v1" =>
                PreviewInsertReceiverHl7V2BindingsIntoSenderTemplateBatch(envelope, options),
            _ => CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                diagnostics: new[] { Diagnostic("command.kind.unsupported", $"Command kind '{envelope.Kind}' is not supported.") })
        };
    }

    /// <summary>
    /// Wraps deserialization so that only a malformed envelope becomes a Rejected preview. That
    /// preview has the kind "invalid", an empty command ID and no change set or candidate state.
    /// Passing it to Apply can never change the document, because it is not Ready.
    /// </summary>
    public WorkflowCommandPreview PreviewSerialized(
        string envelopeJson,
        WorkflowExecutionOptions? options = null)
    {
        options ??= new WorkflowExecutionOptions();
        try
        {
            return Preview(WorkflowCommandSerialization.Deserialize(envelopeJson), options);
        }
        catch (WorkflowCommandFormatException exception)
        {
            // The placeholder envelope uses the Version property read at this point, outside any
            // lock taken in this method.
            var envelope = new WorkflowCommandEnvelope(
                1,
                "invalid",
                Guid.Empty,
                Version,
                "{}");
            return new WorkflowCommandPreview(
                SessionId,
                Version,
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null!,
                null!,
                diagnostics: new[]
                {
                    Diagnostic("command.envelope.invalid", exception.Message)
                });
        }
    }

    /// <summary>
    /// Commits a preview if it still matches the live session. It checks the owning session, AI
    /// batch ownership, staleness and template gesture rules, then the preview's status, before
    /// touching state.
    /// </summary>
    public WorkflowOperationResult Apply(WorkflowCommandPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        lock (gate)
        {
            if (preview.OwnerSessionId != SessionId)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[] { Diagnostic("command.preview.foreign", "The preview belongs to a different document session.") });

            // Previews created for an AI history batch carry its ID and are refused here whatever
            // their status.
            if (preview.AiHistoryBatchId is not null)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.preview.requiresBatch",
                            "An AI history batch preview can only be applied through its active batch lease.")
                    });

            if (activeAiHistoryBatch is not null)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "aiHistoryBatch.active",
                            "Complete the active AI history batch before applying another command.")
                    });

            // A preview is stale either because it was built stale or because the session has
            // moved since. Either way it returns StaleVersion, never Rejected.
            if (preview.Status == WorkflowCommandPreviewStatus.StaleVersion || preview.BaseVersion != version)
                return Result(
                    WorkflowOperationStatus.StaleVersion,
                    diagnostics: new[] { Diagnostic("command.preview.stale", "The preview is stale and cannot be applied.") });

            var isTemplateTextPreview = string.Equals(
                preview.Envelope.Kind,
                "workflow.setWorkflowTemplateText.v1",
                StringComparison.Ordinal);
            // During a gesture, the only preview allowed through is a template text update. Its
            // readable payload must match the active gesture on command ID, history group, setting
            // ID and slot; anything else is rejected.
            if (activeTemplateTextGesture is not null)
            {
                if (isTemplateTextPreview &&
                    WorkflowTemplateTextSemantics.TryReadPublicPayload(
                        preview.Envelope.GetPayloadClone(),
                        out var previewedSettingId,
                        out var previewedSlot,
                        out _) &&
                    preview.Envelope.CommandId == activeTemplateTextGesture.GestureId &&
                    preview.Options.HistoryGroupId == activeTemplateTextGesture.GestureId &&
                    previewedSettingId == activeTemplateTextGesture.SettingId &&
                    previewedSlot == activeTemplateTextGesture.Slot)
                {
                    // The same gesture advances only its lightweight preview.
                }
                else
                {
                    return Result(
                        WorkflowOperationStatus.Rejected,
                        diagnostics: new[]
                        {
                            Diagnostic(
                                "templateGesture.command.mismatch",
                                "Only an update for the active template gesture can be applied until it is committed or cancelled.")
                        });
                }
            }
            else if (isTemplateTextPreview && preview.Options.HistoryGroupId is not null)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "templateGesture.inactive",
                            "A grouped template update cannot be applied without an active template gesture.")
                    });
            }
            // A NoChange preview returns before the version headroom check, so it succeeds even at
            // long.MaxValue and never bumps the version.
            if (preview.Status == WorkflowCommandPreviewStatus.NoChange)
                return Result(WorkflowOperationStatus.NoChange, null, preview.Diagnostics);

            // Rejected previews pass their own diagnostics back. A Ready preview missing its
            // change set or candidate state is also rejected rather than dereferenced.
            if (preview.Status != WorkflowCommandPreviewStatus.Ready || preview.ChangeSet is null || preview.CandidateState is null)
                return Result(WorkflowOperationStatus.Rejected, null, preview.Diagnostics);

            if (version == long.MaxValue)
                return Result(
                    WorkflowOperationStatus.Rejected,
                    diagnostics: new[]
                    {
                        Diagnostic(
                            "session.version.exhausted",
                            "The document session version cannot be advanced further.")
                    });

            // Gesture updates go to their own path and skip the history handling below.
            if (activeTemplateTextGesture is not null)
                return ApplyActiveTemplateTextUpdate(preview, activeTemplateTextGesture);

            // Applying after an undo discards the redo tail. For example, with 5 entries and
            // cursor 3, entries 3 and 4 are removed, the new change set becomes entry 3, and the
            // cursor moves to 4.
            if (historyCursor < history.Count)
                history.RemoveRange(historyCursor, history.Count - historyCursor);
            state = preview.CandidateState.Clone();
            history.Add(preview.ChangeSet);
            historyCursor++;
            // Only one entry is trimmed because history grows by one per apply. With a limit of
            // 100 and 101 entries, the oldest is removed and the cursor drops from 101 to 100.
            if (history.Count > historyLimit)
            {
                history.RemoveAt(0);
                historyCursor--;
            }
            lastHandEditVersion = ++version;
            return Result(WorkflowOperationStatus.Applied, preview.ChangeSet, state.Projection.Diagnostics);
        }
    }

    /// <summary>
    /// Previews and applies in two separate lock acquisitions. If another call advances the version
    /// in between, Apply returns StaleVersion instead of applying.
    /// </summary>
    public WorkflowOperationResult Execute(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions? options = null)
        => Apply(Preview(envelope, options));

}
