/*
 * Manages several kinds of edit on a workflow document session, all under the same `gate` lock and
 * over shared fields: `state`, `history`, `historyCursor`, `version`, `activeAiHistoryBatch` and
 * `activeTemplateTextGesture`. Redo inside an AI history batch re-applies a stored change set and
 * rebuilds the session history so the batch shows as one aggregate entry on top of its base
 * history. Template text gestures follow Begin, then any number of Update calls, then Commit or
 * Cancel; Begin snapshots state and history, and Cancel restores that snapshot. Legacy mutations
 * capture a candidate under the lock, let a callback edit it outside the lock, and then
 * re-validate and commit it as one change set through `Apply`. `Preview` refuses to route commands
 * while an AI batch is active.
 */
using System.Security.Cryptography;
using DravaZo.WorkflowExpressions;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using IntegrationHost.WorkflowDesigner.Core.Completions;
using IntegrationHost.WorkflowDesigner.Core.Operations;
using IntegrationHost.WorkflowDesigner.Core.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Replays the exact stored forward history with one public session version advance.
    /// </summary>
    internal WorkflowOperationResult RedoLastAiHistoryBatchCommand(WorkflowAiHistoryBatch batch)
    {
        // A null batch throws before the lock is taken.
        ArgumentNullException.ThrowIfNull(batch);

        lock (gate)
        {
            // A batch that fails this check is rejected, and neither its redo entries nor the
            // session change.
            if (!IsActiveAiHistoryBatch(batch))
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic("aiHistoryBatch.inactive", "The AI history batch is not active in this document session.")
                });
            }

            var activeBatch = activeAiHistoryBatch!;
            // Peeking leaves the redo entry in place, so any rejection below keeps it available.
            // It is only recorded as redone at the end, after every check has passed.
            if (!activeBatch.TryPeekRedo(out var redoChangeSet) || redoChangeSet is null)
            {
                // An empty redo stack is not an error: it returns NoChange without advancing the
                // version.
                return Result(WorkflowOperationStatus.NoChange, null);
            }

            // A successful redo ends with `version++`. Refusing at long.MaxValue keeps that
            // increment from overflowing.
            if (version == long.MaxValue)
            {
                return Result(WorkflowOperationStatus.Rejected, redoChangeSet, new[]
                {
                    Diagnostic("session.version.exhausted", "The document session version cannot be advanced further.")
                });
            }

            // The forward operations are applied to the live document and editor state to produce
            // candidate outputs. The live `state` is only replaced later, inside the rebuild.
            if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    redoChangeSet.ForwardOperations,
                    out var candidateDocument,
                    out var candidateEditorState,
                    out var applyError))
            {
                return Result(WorkflowOperationStatus.Rejected, redoChangeSet, new[]
                {
                    Diagnostic("aiHistoryBatch.redo.invalid", applyError)
                });
            }

            WorkflowDocumentState candidateState;
            WorkflowChangeSet[] candidateChildren;
            WorkflowChangeSet? candidateAggregate;
            try
            {
                // Any exception while building the state becomes a Rejected result, and the
                // session is left as it was.
                candidateState = WorkflowDocumentState.Create(candidateDocument, candidateEditorState);
            }
            catch (Exception exception)
            {
                return Result(WorkflowOperationStatus.Rejected, redoChangeSet, new[]
                {
                    Diagnostic("aiHistoryBatch.redo.failed", exception.Message)
                });
            }

            // The redone change set joins the batch's existing children at the end, so the
            // aggregate covers them all. For example, children [A, B] plus redo C gives [A, B, C].
            candidateChildren = activeBatch.ChildChangeSets.Append(redoChangeSet).ToArray();

            // On success the rebuild has already replaced `state` and `history`. A null aggregate
            // is also treated as failure, because this list always holds at least the redone
            // entry.
            if (!TryRebuildActiveAiHistoryUnderLock(
                    activeBatch,
                    candidateState,
                    candidateChildren,
                    out candidateAggregate,
                    out applyError) || candidateAggregate is null)
            {
                return Result(WorkflowOperationStatus.Rejected, redoChangeSet, new[]
                {
                    Diagnostic("aiHistoryBatch.redo.aggregate.invalid", applyError)
                });
            }

            // The batch's own redo bookkeeping is updated only after the session state and history
            // were rebuilt successfully.
            activeBatch.RecordRedo(redoChangeSet, candidateAggregate);

            // The version advances exactly once per redo, however many forward operations the
            // change set carries.
            version++;
            return Result(
                WorkflowOperationStatus.Applied,
                redoChangeSet,
                state.Projection.Diagnostics);
        }
    }

    internal bool CanUndoAiHistoryBatchCommand(WorkflowAiHistoryBatch batch)
    {
        lock (gate)
        {
            // Returns false whenever the batch is not the active one, regardless of what the batch
            // itself reports.
            return IsActiveAiHistoryBatch(batch) && activeAiHistoryBatch!.CanUndo;
        }
    }

    internal bool CanRedoAiHistoryBatchCommand(WorkflowAiHistoryBatch batch)
    {
        lock (gate)
        {
            return IsActiveAiHistoryBatch(batch) && activeAiHistoryBatch!.CanRedo;
        }
    }

    /// <summary>
    /// Rewrites the session so the whole batch appears as a single history entry after the batch's
    /// base cursor. An empty child list instead restores the base state, history and cursor
    /// exactly. The oldest entries are dropped when `historyLimit` is exceeded. For example, a base
    /// history of 5 entries with cursor 3 and a limit of 3 works like this: take 3, add the
    /// aggregate to get 4 entries with cursor 4, then drop one to get 3 entries with cursor 3.
    /// </summary>
    private bool TryRebuildActiveAiHistoryUnderLock(
        AiHistoryBatchTransaction transaction,
        WorkflowDocumentState candidateState,
        IReadOnlyList<WorkflowChangeSet> candidateChildren,
        out WorkflowChangeSet? aggregate,
        out string error)
    {
        aggregate = null;
        error = string.Empty;
        // When there are no children, creating the aggregate is skipped. `aggregate` stays null,
        // which selects the restore-to-base branch below.
        if (candidateChildren.Count > 0 &&
            !WorkflowAiHistoryBatchHistory.TryCreateChangeSet(
                transaction.BaseState,
                candidateState,
                transaction.Lease.BatchId,
                candidateChildren,
                out aggregate,
                out error))
        {
            return false;
        }

        // History is cleared only after the aggregate was built, so a failure above returns with
        // history untouched.
        history.Clear();
        if (aggregate is null)
        {
            state = transaction.BaseState.Clone();
            history.AddRange(transaction.BaseHistory);
            historyCursor = transaction.BaseHistoryCursor;
        }
        else
        {
            state = candidateState.Clone();
            // Base entries beyond the cursor the batch started from are dropped. The aggregate
            // then becomes the newest entry and the cursor sits at the end.
            history.AddRange(transaction.BaseHistory.Take(transaction.BaseHistoryCursor));
            history.Add(aggregate);
            historyCursor = history.Count;
            // Each entry removed from the front shifts every remaining index down by one, so the
            // cursor is decremented along with it.
            while (history.Count > historyLimit)
            {
                history.RemoveAt(0);
                historyCursor--;
            }
        }

        return true;
    }

    /// <summary>
    /// Ends the active batch with the given disposition; it does not touch `state`, `history` or
    /// `version`. Repeating the completion on the same session with the same disposition is
    /// NoChange. Any other inactive batch is rejected.
    /// </summary>
    private WorkflowOperationResult CompleteAiHistoryBatch(
        WorkflowAiHistoryBatch batch,
        WorkflowAiHistoryBatchDisposition disposition)
    {
        ArgumentNullException.ThrowIfNull(batch);

        lock (gate)
        {
            if (IsActiveAiHistoryBatch(batch))
            {
                // The session detaches the batch first. It keeps whatever state and history the
                // batch last built.
                activeAiHistoryBatch = null;
                batch.Complete(disposition);
                return Result(WorkflowOperationStatus.NoChange, null);
            }

            // Completing twice with the same disposition on the owning session is accepted as a
            // no-op, so repeated completion calls do not fail.
            if (batch.OwnerSessionId == SessionId && batch.Disposition == disposition)
            {
                return Result(WorkflowOperationStatus.NoChange, null);
            }

            return Result(WorkflowOperationStatus.Rejected, null, new[]
            {
                Diagnostic("aiHistoryBatch.inactive", "The AI history batch is not active in this document session.")
            });
        }
    }

    /// <summary>
    /// Starts a cancellable text edit on one template slot. The checks run in this order: stale
    /// version, active AI batch, empty gesture id, an existing gesture, version headroom, then
    /// target resolution. Beginning does not advance `version`, so the caller's expected version
    /// remains valid for the first update.
    /// </summary>
    internal WorkflowOperationResult BeginTemplateTextGesture(
        long expectedSessionVersion,
        Guid gestureId,
        Guid settingId,
        WorkflowTemplateSlot slot)
    {
        lock (gate)
        {
            if (expectedSessionVersion != version)
            {
                return Result(
                    WorkflowOperationStatus.StaleVersion,
                    null,
                    new[]
                    {
                        Diagnostic(
                            "templateGesture.sessionVersion.stale",
                            $"Template gesture expected session version {expectedSessionVersion}, but the current version is {version}.")
                    });
            }

            if (activeAiHistoryBatch is not null)
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic(
                        "aiHistoryBatch.active",
                        "Complete the active AI history batch before beginning a template gesture.")
                });
            }

            if (gestureId == Guid.Empty)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[] { Diagnostic("templateGesture.id.invalid", "A template gesture ID cannot be empty.") });
            }

            if (activeTemplateTextGesture is not null)
            {
                // Re-beginning the same gesture with the same id, setting and slot is idempotent.
                // Any other combination collides with the active gesture.
                if (activeTemplateTextGesture.GestureId == gestureId &&
                    activeTemplateTextGesture.SettingId == settingId &&
                    activeTemplateTextGesture.Slot == slot)
                {
                    return Result(WorkflowOperationStatus.NoChange, null);
                }

                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[] { Diagnostic("templateGesture.active", "A different template gesture is already active.") });
            }

            // Reserves version headroom for the updates and the cancel that may follow. For
            // example, version long.MaxValue - 3 passes, while long.MaxValue - 2 is rejected.
            if (version > long.MaxValue - 3L)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[]
                    {
                        Diagnostic(
                            "session.version.exhausted",
                            "The document session does not have enough version capacity to begin a cancellable template gesture.")
                    });
            }

            // Snapshot the visible text and complete history before this gesture can publish a preview.
            if (!WorkflowTemplateTextSemantics.TryResolveTarget(
                    state,
                    settingId,
                    slot,
                    out var targetSetting,
                    out var targetDiagnostic) || targetSetting is null)
            {
                // The resolver's diagnostic is passed through as the only reason for rejection.
                return Result(WorkflowOperationStatus.Rejected, null, new[] { targetDiagnostic! });
            }

            // The snapshot holds the base state, the history and the cursor. Cancel later compares
            // the session against it and restores from it.
            activeTemplateTextGesture = new TemplateTextGestureTransaction(
                gestureId,
                settingId,
                slot,
                state.Clone(),
                history,
                historyCursor);
            return Result(WorkflowOperationStatus.NoChange, null);
        }
    }

    /// <summary>
    /// Writes the given text into the gesture's slot as a normal command, through `Execute`. The
    /// gesture id serves as the command id on both the envelope and the options. Null text is
    /// written as an empty string.
    /// </summary>
    internal WorkflowOperationResult UpdateTemplateTextGesture(
        long expectedSessionVersion,
        Guid gestureId,
        string text)
    {
        lock (gate)
        {
            if (expectedSessionVersion != version)
            {
                return Result(
                    WorkflowOperationStatus.StaleVersion,
                    null,
                    new[]
                    {
                        Diagnostic(
                            "templateGesture.sessionVersion.stale",
                            $"Template gesture expected session version {expectedSessionVersion}, but the current version is {version}.")
                    });
            }

            if (activeTemplateTextGesture is null || activeTemplateTextGesture.GestureId != gestureId)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[] { Diagnostic("templateGesture.inactive", "The requested template gesture is not active.") });
            }

            // This is the same headroom rule as in Begin, so an update cannot use up the version
            // room a later cancel needs.
            if (version > long.MaxValue - 3L)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[]
                    {
                        Diagnostic(
                            "session.version.exhausted",
                            "The document session does not have enough version capacity to update and still cancel this template gesture.")
                    });
            }

            var envelope = WorkflowCommandEnvelope.Create(
                new SetWorkflowTemplateTextV1(
                    activeTemplateTextGesture.SettingId,
                    activeTemplateTextGesture.Slot,
                    text ?? string.Empty),
                version,
                commandId: gestureId);
            // C# `lock` is reentrant, so calling `Execute` while holding `gate` works even if
            // `Execute` takes `gate` itself.
            return Execute(envelope, new WorkflowExecutionOptions(commandId: gestureId));
        }
    }

    /// <summary>
    /// Committing keeps every edit already applied by the updates. It only clears the gesture,
    /// without changing the version, state or history.
    /// </summary>
    internal WorkflowOperationResult CommitTemplateTextGesture(long expectedSessionVersion, Guid gestureId)
    {
        lock (gate)
        {
            if (expectedSessionVersion != version)
            {
                return Result(
                    WorkflowOperationStatus.StaleVersion,
                    null,
                    new[]
                    {
                        Diagnostic(
                            "templateGesture.sessionVersion.stale",
                            $"Template gesture expected session version {expectedSessionVersion}, but the current version is {version}.")
                    });
            }

            if (activeTemplateTextGesture is null || activeTemplateTextGesture.GestureId != gestureId)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[] { Diagnostic("templateGesture.inactive", "The requested template gesture is not active.") });
            }

            activeTemplateTextGesture = null;
            return Result(WorkflowOperationStatus.NoChange, null);
        }
    }

    /// <summary>
    /// Rolls the session back to the snapshot taken at Begin. The version advances once for the
    /// whole rollback, however many updates were applied.
    /// </summary>
    internal WorkflowOperationResult CancelTemplateTextGesture(long expectedSessionVersion, Guid gestureId)
    {
        lock (gate)
        {
            if (expectedSessionVersion != version)
            {
                return Result(
                    WorkflowOperationStatus.StaleVersion,
                    null,
                    new[]
                    {
                        Diagnostic(
                            "templateGesture.sessionVersion.stale",
                            $"Template gesture expected session version {expectedSessionVersion}, but the current version is {version}.")
                    });
            }

            var transaction = activeTemplateTextGesture;
            if (transaction is null || transaction.GestureId != gestureId)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[] { Diagnostic("templateGesture.inactive", "The requested template gesture is not active.") });
            }

            // When the session still matches the gesture's snapshot exactly, cancelling does not
            // consume another public session version.
            if (StatesExactlyMatch(state, transaction.BaseState) &&
                historyCursor == transaction.BaseHistoryCursor &&
                history.SequenceEqual(transaction.BaseHistory))
            {
                activeTemplateTextGesture = null;
                return Result(WorkflowOperationStatus.NoChange, null);
            }

            // The restore below needs one increment. For example, version long.MaxValue - 2
            // becomes long.MaxValue - 1, while long.MaxValue - 1 is refused.
            if (version >= long.MaxValue - 1L)
            {
                return Result(
                    WorkflowOperationStatus.Rejected,
                    null,
                    new[]
                    {
                        Diagnostic("session.version.exhausted", "The document session version cannot be advanced to cancel this template gesture.")
                    });
            }

            // The base history fully replaces the current history, which discards any entries the
            // updates added.
            state = transaction.BaseState.Clone();
            history.Clear();
            history.AddRange(transaction.BaseHistory);
            historyCursor = transaction.BaseHistoryCursor;
            // Clear only after the fallible restoration operations above have completed. Keeping the
            // transaction active after failure lets callers retry cancellation rather than accepting a
            // half-restored session by observing an inactive gesture.
            activeTemplateTextGesture = null;
            // The version is advanced after the gesture is cleared, so a rejected cancel above
            // leaves the gesture still active and the version unchanged.
            version++;
            return Result(
                WorkflowOperationStatus.Applied,
                null,
                state.Projection.Diagnostics);
        }
    }

    /// <summary>
    /// Captures immutable input for a compatibility mutation over both graph and editor state. The
    /// returned candidate owns copies; caller changes do not affect the live session until committed.
    /// </summary>
    internal WorkflowLegacyMutationCandidate CreateLegacyMutationCandidate()
    {
        lock (gate)
        {
            // The candidate records the session id and the current version. `CommitLegacyMutation`
            // uses them to reject candidates that are foreign or stale; no active-batch or gesture
            // checks happen here.
            return WorkflowLegacyMutation.CreateCandidate(SessionId, version, state.Document, state.EditorState);
        }
    }

    /// <summary>
    /// Runs a mutation against a candidate captured under the session gate and then commits it. The
    /// callback runs outside the gate; a candidate from another session or a stale version cannot
    /// mutate, and no live state is replaced if the callback throws.
    /// </summary>
    internal WorkflowOperationResult ExecuteLegacyMutation(
        long expectedSessionVersion,
        string description,
        Action<WorkflowLegacyMutationCandidate> mutation,
        Guid? commandId = null)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        // The candidate is assigned under the lock but used after the lock is released.
        WorkflowLegacyMutationCandidate candidate;
        lock (gate)
        {
            if (activeAiHistoryBatch is not null)
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic("aiHistoryBatch.active", "Complete the active AI history batch before applying a legacy mutation.")
                });
            }

            if (activeTemplateTextGesture is not null)
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic(
                        "templateGesture.active",
                        "Commit the active template gesture before applying a legacy mutation.")
                });
            }

            // The version check comes after the batch and gesture checks, so those conflicts are
            // reported as Rejected rather than StaleVersion.
            if (expectedSessionVersion != version)
            {
                return Result(WorkflowOperationStatus.StaleVersion, null, new[]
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

        try
        {
            // The callback runs without holding `gate`, so other session calls can proceed
            // meanwhile. If they change the version, the commit below reports the candidate as
            // stale.
            mutation(candidate);
        }
        catch (Exception exception)
        {
            lock (gate)
            {
                // A blank exception message is replaced with a generic one, so the diagnostic
                // always has text.
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic(
                        "legacy.mutation.failed",
                        string.IsNullOrWhiteSpace(exception.Message)
                            ? "The legacy mutation failed."
                            : exception.Message)
                });
            }
        }

        // The commit takes the lock again and repeats every check, because the session may have
        // moved on while the callback ran.
        return CommitLegacyMutation(candidate, description, commandId);
    }

    /// <summary>
    /// Commits the complete state held by a caller-supplied candidate as one change set.
    /// When nothing changes, no new id, history entry, or session-version increment is created.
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
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic("aiHistoryBatch.active", "Complete the active AI history batch before applying a legacy mutation.")
                });
            }

            if (activeTemplateTextGesture is not null)
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic(
                        "templateGesture.active",
                        "Commit the active template gesture before applying a legacy mutation.")
                });
            }

            // Reject foreign or stale candidates before examining or interpreting model bytes.
            if (candidate.OwnerSessionId != SessionId)
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic(
                        "legacy.candidate.foreign",
                        "The legacy mutation candidate belongs to a different document session.")
                });
            }

            if (candidate.BaseVersion != version)
            {
                return Result(WorkflowOperationStatus.StaleVersion, null, new[]
                {
                    Diagnostic(
                        "legacy.candidate.stale",
                        $"Legacy mutation candidate version {candidate.BaseVersion} is stale; the current version is {version}.")
                });
            }

            if (string.IsNullOrWhiteSpace(description))
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic("legacy.description.required", "A legacy mutation description is required.")
                });
            }

            // A null `commandId` is allowed, and a new Guid is generated for the change set below;
            // only an explicit Guid.Empty is rejected.
            if (commandId == Guid.Empty)
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic("legacy.commandId.invalid", "A legacy mutation command ID cannot be empty.")
                });
            }

            // `Apply` is expected to advance the version, so an exhausted counter is refused
            // before any work is done.
            if (version == long.MaxValue)
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic("session.version.exhausted", "The document session version cannot be advanced further.")
                });
            }

            if (!WorkflowLegacyMutation.TryNormalizeCandidate(
                    candidate,
                    out var mutatedDocument,
                    out var mutatedEditorState,
                    out var normalizationError))
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic("legacy.candidate.invalid", normalizationError)
                });
            }

            if (!WorkflowLegacyMutation.HasSameWorkflowIdentity(state.Document, mutatedDocument))
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic("legacy.workflowId.mismatch", "The legacy mutation candidate belongs to a different workflow.")
                });
            }

            // An edit that is semantically equivalent returns NoChange with the current
            // diagnostics. It creates no id, no history entry and no version increment.
            if (WorkflowLegacyMutation.AreStatesSemanticallyEquivalent(
                    state.Document,
                    state.EditorState,
                    mutatedDocument,
                    mutatedEditorState))
            {
                return Result(WorkflowOperationStatus.NoChange, null, state.Projection.Diagnostics);
            }

            WorkflowChangeSet changeSet;
            WorkflowDocumentState candidateState;
            try
            {
                // The description is trimmed before it is stored, and the blank check above
                // ensures it is still non-empty.
                changeSet = WorkflowLegacyMutation.BuildChangeSet(
                    commandId ?? Guid.NewGuid(),
                    description.Trim(),
                    null,
                    state.Document,
                    state.EditorState,
                    mutatedDocument,
                    mutatedEditorState);
                // The change set must be non-empty and must re-apply cleanly to the live state.
                // The state those operations produce, not the normalized candidate, becomes what
                // is committed, so history replays exactly.
                if (changeSet.ForwardOperations.Count == 0 ||
                    !WorkflowChangeSetApplier.TryApplyAtomically(
                        state.Document,
                        state.EditorState,
                        changeSet.ForwardOperations,
                        out var candidateDocument,
                        out var candidateEditorState,
                        out var verificationError))
                {
                    return Result(WorkflowOperationStatus.Rejected, null, new[]
                    {
                        Diagnostic(
                            "legacy.changeSet.invalid",
                            string.IsNullOrWhiteSpace(verificationError)
                                ? "The legacy mutation did not produce an exact change set."
                                : verificationError)
                    });
                }

                candidateState = WorkflowDocumentState.Create(candidateDocument, candidateEditorState);
            }
            catch (Exception exception) when (
                exception is JsonException or ArgumentException or InvalidOperationException)
            {
                return Result(WorkflowOperationStatus.Rejected, null, new[]
                {
                    Diagnostic("legacy.candidate.invalid", exception.Message)
                });
            }

            // The change set's command id and payload are wrapped in an internal command envelope
            // tied to the current version.
            var envelope = new WorkflowCommandEnvelope(
                1,
                "workflow.internal.legacyTransaction.v1",
                changeSet.CommandId,
                version,
                changeSet.CommandPayloadJson);
            // A preview already marked Changed, carrying the verified candidate state, is handed
            // to `Apply`. Legacy commits therefore go through the same apply path as ordinary
            // previews.
            var preview = new WorkflowCommandPreview(
                SessionId,
                version,
                envelope,
                new WorkflowExecutionOptions(commandId: null),
                WorkflowCommandPreviewStatus.Changed,
                changeSet,
                candidateState: candidateState,
                candidateState.Projection.Diagnostics,
                previewFingerprint: null);
            return Apply(preview);
        }
    }

    public WorkflowCommandPreview Preview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // Options are defaulted before the lock is taken, so `PreviewCore` always receives a
        // non-null value.
        options ??= new WorkflowExecutionOptions();

        lock (gate)
        {
            // While an AI batch is active, a Rejected preview is returned instead of routing the
            // command, and the session is not touched.
            if (activeAiHistoryBatch is not null)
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
                            "aiHistoryBatch.active",
                            "Use the active AI history batch to preview commands until it is completed.")
                    });
            }

            return PreviewCore(envelope, options);
        }
    }
}
