/*
 * Groups several edits into one undo entry for the session, for three kinds of grouping: AI
 * history batches, typing stretches and template text gestures. Every method works under the
 * `gate` lock and answers with a `WorkflowOperationResult` rather than throwing, except for
 * argument checks. Each grouping keeps a snapshot of the base state, the history list and the
 * cursor taken when it began. Each change rebuilds `history` as the base entries up to the base
 * cursor plus one aggregate entry, or restores the base snapshot when nothing differs. Version
 * checks protect every change, and applied changes advance `version` so that callers holding an
 * older version are answered StaleVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;

namespace IntegrationHost.WorkflowDesigner.Core
{
    public sealed partial class WorkflowDocumentSession
    {
        /// <summary>Undoes a committed typed-agent transaction only when it is still the
        /// exact aggregate entry at the session's Undo cursor.</summary>
        internal WorkflowOperationResult UndoAiHistoryBatch(WorkflowAiHistoryBatch batch)
        {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            lock (gate)
            {
                // An inactive batch that this session already closed as Undone yields NoChange, so
                // repeating the undo is harmless. Any other inactive batch is rejected.
                if (!IsActiveAiHistoryBatch(batch))
                {
                    return batch.OwnerSessionId == SessionId &&
                           batch.Disposition == WorkflowAiHistoryBatchDisposition.Undone
                        ? Result(WorkflowOperationStatus.NoChange, null)
                        : Result(WorkflowOperationStatus.Rejected, null,
                            Diagnostic("aiHistoryBatch.inactive",
                                "The AI history batch is not active in this document session."));
                }
                // A null aggregate leaves nothing to invert, so the batch is only closed and
                // marked Undone without touching state or history.
                WorkflowChangeSet aggregate = activeAiHistoryBatch.CurrentAggregate;
                if (aggregate == null)
                {
                    activeAiHistoryBatch = null;
                    batch.Complete(WorkflowAiHistoryBatchDisposition.Undone);
                    return Result(WorkflowOperationStatus.NoChange, null);
                }
                // Undo is allowed only when the cursor sits at the end of a non-empty history and
                // that last entry is this batch's aggregate: same command id, the internal AI
                // batch command kind, and the same replay shape. A later edit or an earlier undo
                // that moved the cursor makes the batch no longer the current Undo unit.
                if (historyCursor == 0 || historyCursor != history.Count ||
                    history[historyCursor - 1].CommandId != batch.BatchId ||
                    !string.Equals(history[historyCursor - 1].CommandKind,
                        "workflow.internal.aiHistoryBatch.v1", StringComparison.Ordinal) ||
                    !history[historyCursor - 1].HasSameReplayShapeAs(aggregate))
                {
                    return Result(WorkflowOperationStatus.Rejected, aggregate,
                        Diagnostic("aiHistoryBatch.notCurrent",
                            "The exact AI history batch is no longer the current Undo unit."));
                }
                // Success increments `version`, so a version already at `long.MaxValue` is
                // rejected before any work is done.
                if (version == long.MaxValue)
                {
                    return Result(WorkflowOperationStatus.Rejected, aggregate,
                        Diagnostic("session.version.exhausted",
                            "The document session version cannot be advanced to undo the AI request."));
                }
                // The inverse operations are applied to the current document and editor state and
                // yield new objects in the out parameters. On failure the session state is
                // untouched and the applier's message is returned.
                if (!WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document, state.EditorState,
                    aggregate.InverseOperations,
                    out JObject inverseDocument,
                    out JObject inverseEditor,
                    out string error))
                {
                    return Result(WorkflowOperationStatus.Rejected, aggregate,
                        Diagnostic("aiHistoryBatch.undo.invalid", error));
                }
                WorkflowDocumentState nextState;
                // Building the state can throw for a document that the operations accepted. The
                // exception is turned into a rejection, and `state` stays as it was.
                try { nextState = WorkflowDocumentState.Create(inverseDocument, inverseEditor); }
                catch (Exception exception)
                {
                    return Result(WorkflowOperationStatus.Rejected, aggregate,
                        Diagnostic("aiHistoryBatch.undo.failed", exception.Message));
                }
                // The commit happens only after every check has passed. The aggregate entry stays
                // in `history`; only the cursor moves below it. The new version is also recorded
                // as `lastHandEditVersion`, and the batch is closed as Undone.
                state = nextState;
                historyCursor--;
                lastHandEditVersion = ++version;
                activeAiHistoryBatch = null;
                batch.Complete(WorkflowAiHistoryBatchDisposition.Undone);
                return Result(WorkflowOperationStatus.Applied, aggregate,
                    state.Projection.Diagnostics);
            }
        }

        /// <summary>
        /// Undoes only the newest child command of the active batch. The batch stays open and the
        /// aggregate is rebuilt from the children that remain.
        /// </summary>
        internal WorkflowOperationResult UndoLastAiHistoryBatchCommand(WorkflowAiHistoryBatch batch)
        {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            lock (gate)
            {
                if (!IsActiveAiHistoryBatch(batch))
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("aiHistoryBatch.inactive",
                            "The AI history batch is not active in this document session."));
                var transaction = activeAiHistoryBatch;
                // With no child left to undo, the answer is NoChange rather than a rejection.
                if (!transaction.CanUndo) return Result(WorkflowOperationStatus.NoChange, null);
                if (version == long.MaxValue)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("session.version.exhausted",
                            "The document session version cannot be advanced further."));
                // The last element of `ChildChangeSets` is the most recent child, so its inverse
                // operations are applied to the current state.
                var child = transaction.ChildChangeSets[transaction.ChildChangeSets.Count - 1];
                if (!WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState,
                        child.InverseOperations, out var document, out var editorState, out var error))
                    return Result(WorkflowOperationStatus.Rejected, child,
                        Diagnostic("aiHistoryBatch.undo.invalid", error));
                WorkflowDocumentState candidate;
                try { candidate = WorkflowDocumentState.Create(document, editorState); }
                catch (Exception exception)
                {
                    return Result(WorkflowOperationStatus.Rejected, child,
                        Diagnostic("aiHistoryBatch.undo.failed", exception.Message));
                }
                // The aggregate is rebuilt from the base snapshot and the children minus the last
                // one. With one child, for example, the list becomes empty, and the rebuild
                // restores the base snapshot instead of using `candidate`.
                var children = transaction.ChildChangeSets.Take(transaction.ChildChangeSets.Count - 1).ToArray();
                // A failed rebuild returns before `state` or `history` is changed, so the
                // rejection leaves the session as it was.
                if (!TryRebuildActiveAiHistoryUnderLock(transaction, candidate, children,
                        out var aggregate, out error))
                    return Result(WorkflowOperationStatus.Rejected, child,
                        Diagnostic("aiHistoryBatch.undo.aggregate.invalid", error));
                // `RecordUndo` is handed the rebuilt aggregate, which is null when no children
                // remain.
                transaction.RecordUndo(child, aggregate);
                // Only `version` advances here; `lastHandEditVersion` stays as it was, unlike in
                // the whole-batch undo above.
                version++;
                return Result(WorkflowOperationStatus.Applied, child, state.Projection.Diagnostics);
            }
        }

        /// <summary>
        /// Undoes or redoes `count` child commands of the active batch in one step and returns the
        /// number applied, which is either `count` or 0. The children are applied in order on a
        /// private candidate state, so a failure at any child leaves the session unchanged.
        /// </summary>
        internal (WorkflowOperationResult Result, int Count) ExecuteAiHistoryBatchCommands(
            WorkflowAiHistoryBatch batch, bool undo, int count)
        {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            // The range is 1 to 32. A value outside it is a caller error and throws instead of
            // returning a result.
            if (count < 1 || count > 32)
                throw new ArgumentOutOfRangeException(nameof(count));
            lock (gate)
            {
                if (!IsActiveAiHistoryBatch(batch))
                    return (Result(WorkflowOperationStatus.Rejected, null,
                            Diagnostic("aiHistoryBatch.inactive",
                                "The AI history batch is not active in this document session.")),
                        0);
                var transaction = activeAiHistoryBatch;
                // Undo takes the last `count` children, newest first. For example, children A, B,
                // C, D with count 2 give D, C. Redo asks the transaction for the next `count` redo
                // entries.
                var children = undo
                    ? transaction.ChildChangeSets.TakeLast(count).Reverse().ToArray()
                    : transaction.PeekRedo(count);
                // When fewer than `count` children are available, nothing is applied: the answer
                // is NoChange with a count of 0, not a partial run.
                if (children.Length != count) return (Result(WorkflowOperationStatus.NoChange, null), 0);
                // Each child adds one version, so there must be room for `count` increments. For
                // example, version `long.MaxValue - 2` with count 3 is rejected.
                if (version > long.MaxValue - count)
                    return (Result(WorkflowOperationStatus.Rejected, children[0],
                            Diagnostic("session.version.exhausted",
                                "The document session version cannot be advanced further.")),
                        0);
                // `candidate` starts as the live state and is replaced by each freshly created
                // state. Each child's operations therefore build on the result of the previous
                // child.
                WorkflowDocumentState candidate = state;
                foreach (var child in children)
                {
                    var operations = undo ? child.InverseOperations : child.ForwardOperations;
                    if (!WorkflowChangeSetApplier.TryApplyAtomically(candidate.Document,
                            candidate.EditorState, operations, out var document, out var editorState, out var applyError))
                        return (Result(WorkflowOperationStatus.Rejected, child,
                                Diagnostic(undo ? "aiHistoryBatch.undo.invalid" : "aiHistoryBatch.redo.invalid", applyError)),
                            0);
                    try { candidate = WorkflowDocumentState.Create(document, editorState); }
                    catch (Exception exception)
                    {
                        return (Result(WorkflowOperationStatus.Rejected, child,
                                Diagnostic(undo ? "aiHistoryBatch.undo.failed" : "aiHistoryBatch.redo.failed",
                                    exception.Message)),
                            0);
                    }
                }
                // Undo keeps the first `Count - count` children. Redo appends the redone children,
                // in the order they were peeked, after the existing ones.
                var nextChildren = undo
                    ? transaction.ChildChangeSets.Take(transaction.ChildChangeSets.Count - count).ToArray()
                    : transaction.ChildChangeSets.Concat(children).ToArray();
                // A redo always adds at least one child, so a rebuild that yields no aggregate
                // counts as a failure for redo. For undo, a null aggregate means the base snapshot
                // was restored.
                if (!TryRebuildActiveAiHistoryUnderLock(transaction, candidate, nextChildren,
                        out var aggregate, out var error) || (!undo && aggregate == null))
                    return (Result(WorkflowOperationStatus.Rejected, children[0],
                            Diagnostic(undo ? "aiHistoryBatch.undo.aggregate.invalid" : "aiHistoryBatch.redo.aggregate.invalid",
                                error)),
                        0);
                // The transaction's undo and redo bookkeeping is updated only after the rebuild
                // has replaced `state` and `history`.
                if (undo) transaction.RecordUndoRange(children, aggregate);
                else transaction.RecordRedoRange(children, aggregate);
                // For example, version 10 with count 3 becomes 13, one step for each child,
                // matching the capacity check above.
                version += count;
                // The result carries the last child applied, which is the oldest of the undone
                // children or the newest of the redone ones.
                return (Result(WorkflowOperationStatus.Applied, children[children.Length - 1], state.Projection.Diagnostics), count);
            }
        }

        /// <summary>
        /// Reapplies the next redo child of the active batch with its forward operations. It then
        /// rebuilds the aggregate with that child appended, mirroring
        /// `UndoLastAiHistoryBatchCommand`.
        /// </summary>
        internal WorkflowOperationResult RedoLastAiHistoryBatchCommand(WorkflowAiHistoryBatch batch)
        {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            lock (gate)
            {
                if (!IsActiveAiHistoryBatch(batch))
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("aiHistoryBatch.inactive",
                            "The AI history batch is not active in this document session."));
                var transaction = activeAiHistoryBatch;
                // Having no redo entry, or a null one, is reported as NoChange.
                if (!transaction.TryPeekRedo(out var child) || child == null)
                    return Result(WorkflowOperationStatus.NoChange, null);
                if (version == long.MaxValue)
                    return Result(WorkflowOperationStatus.Rejected, child,
                        Diagnostic("session.version.exhausted",
                            "The document session version cannot be advanced further."));
                if (!WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState,
                        child.ForwardOperations, out var document, out var editorState, out var error))
                    return Result(WorkflowOperationStatus.Rejected, child,
                        Diagnostic("aiHistoryBatch.redo.invalid", error));
                WorkflowDocumentState candidate;
                try { candidate = WorkflowDocumentState.Create(document, editorState); }
                catch (Exception exception)
                {
                    return Result(WorkflowOperationStatus.Rejected, child,
                        Diagnostic("aiHistoryBatch.redo.failed", exception.Message));
                }
                // The candidate history is the current children plus this child. A rebuild that
                // gives no aggregate is rejected, because one child is always present.
                if (!TryRebuildActiveAiHistoryUnderLock(transaction, candidate,
                        transaction.ChildChangeSets.Append(child).ToArray(), out var aggregate, out error)
                    || aggregate == null)
                    return Result(WorkflowOperationStatus.Rejected, child,
                        Diagnostic("aiHistoryBatch.redo.aggregate.invalid", error));
                transaction.RecordRedo(child, aggregate);
                version++;
                return Result(WorkflowOperationStatus.Applied, child, state.Projection.Diagnostics);
            }
        }

        /// <summary>
        /// False whenever the batch is not the active one, so callers can query any batch.
        /// </summary>
        internal bool CanUndoAiHistoryBatchCommand(WorkflowAiHistoryBatch batch)
        {
            lock (gate) return IsActiveAiHistoryBatch(batch) && activeAiHistoryBatch.CanUndo;
        }

        internal bool CanRedoAiHistoryBatchCommand(WorkflowAiHistoryBatch batch)
        {
            lock (gate) return IsActiveAiHistoryBatch(batch) && activeAiHistoryBatch.CanRedo;
        }

        /// <summary>
        /// Must be called while `gate` is held; it replaces `state`, `history` and `historyCursor`
        /// in place. Any failure returns false before those fields are touched, and callers rely on
        /// this to reject without rollback.
        /// </summary>
        private bool TryRebuildActiveAiHistoryUnderLock(AiHistoryBatchTransaction transaction,
            WorkflowDocumentState candidate, IReadOnlyList<WorkflowChangeSet> children,
            out WorkflowChangeSet aggregate, out string error)
        {
            aggregate = null;
            error = string.Empty;
            // An empty child list skips building an aggregate and leaves it null, which selects
            // the restore branch below.
            if (children.Count > 0 && !WorkflowAiHistoryBatchHistory.TryCreateChangeSet(
                transaction.BaseState, candidate, transaction.Lease.BatchId, children,
                out aggregate, out error))
                return false;
            history.Clear();
            // No aggregate means the batch has no net children. The session then goes back to
            // exactly the snapshot taken when the batch began: state, full history and cursor.
            if (aggregate == null)
            {
                state = transaction.BaseState.Clone();
                history.AddRange(transaction.BaseHistory);
                historyCursor = transaction.BaseHistoryCursor;
            }
            else
            {
                // Entries past the base cursor, the old redo tail, are dropped. The aggregate
                // becomes the single newest entry and the cursor sits after it.
                state = candidate.Clone();
                history.AddRange(transaction.BaseHistory.Take(transaction.BaseHistoryCursor));
                history.Add(aggregate);
                historyCursor = history.Count;
                // The oldest entries are trimmed to `historyLimit`, and the cursor moves with
                // them. For example, 5 kept entries plus the aggregate make 6 with a limit of 4,
                // so two are removed and the cursor goes from 6 to 4.
                while (history.Count > historyLimit)
                {
                    history.RemoveAt(0);
                    historyCursor--;
                }
            }
            return true;
        }

        /// <summary>
        /// Closes the active batch with the given disposition and leaves state and history as they
        /// are, so the rebuilt aggregate stays in history. Repeating the call with the same
        /// disposition on a batch this session owns gives NoChange; any other mismatch is rejected.
        /// </summary>
        private WorkflowOperationResult CompleteAiHistoryBatch(WorkflowAiHistoryBatch batch,
            WorkflowAiHistoryBatchDisposition disposition)
        {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            lock (gate)
            {
                if (IsActiveAiHistoryBatch(batch))
                {
                    activeAiHistoryBatch = null;
                    batch.Complete(disposition);
                    return Result(WorkflowOperationStatus.NoChange, null);
                }
                return batch.OwnerSessionId == SessionId && batch.Disposition == disposition
                    ? Result(WorkflowOperationStatus.NoChange, null)
                    : Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("aiHistoryBatch.inactive",
                            "The AI history batch is not active in this document session."));
            }
        }

        /// <summary>
        /// Null when no typing stretch is open.
        /// </summary>
        internal Guid? ActiveTypingStretchId { get => activeTypingStretch?.StretchId; }

        /// <summary>
        /// Opens a typing stretch that collects later updates into one undo entry, snapshotting
        /// state, history and cursor. Begin changes no content, so it returns NoChange without
        /// advancing `version`.
        /// </summary>
        internal WorkflowOperationResult BeginTypingStretch(long expectedSessionVersion, Guid stretchId)
        {
            lock (gate)
            {
                if (expectedSessionVersion != version)
                    return Result(WorkflowOperationStatus.StaleVersion, null,
                        Diagnostic("typingStretch.sessionVersion.stale",
                            "The typing stretch belongs to a stale document version."));
                // An empty id is rejected. So is an open template gesture or AI batch, or a
                // stretch with another id. Beginning again with the id of the open stretch passes
                // this check.
                if (stretchId == Guid.Empty || activeTemplateTextGesture != null ||
                    activeAiHistoryBatch != null ||
                    (activeTypingStretch != null && activeTypingStretch.StretchId != stretchId))
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("typingStretch.active",
                            "Close the active authoring gesture before beginning this typing stretch."));
                // Three version increments are kept in reserve so that an open stretch can still
                // be updated and cancelled.
                if (version > long.MaxValue - 3)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("session.version.exhausted",
                            "The document version cannot support a cancellable typing stretch."));
                // `??=` keeps an existing stretch with the same id, so a repeated begin keeps the
                // original snapshot instead of taking a new one.
                activeTypingStretch ??= new TypingStretchTransaction(
                    stretchId, state.Clone(), history, historyCursor);
                return Result(WorkflowOperationStatus.NoChange, null);
            }
        }

        /// <summary>
        /// Runs `update` under the lock and then folds the whole stretch, from its base snapshot to
        /// the current state, into one history entry. A repeated update therefore replaces that
        /// entry instead of stacking new ones.
        /// </summary>
        internal WorkflowOperationResult UpdateTypingStretch(
            long expectedSessionVersion, Guid stretchId,
            Func<WorkflowOperationResult> update, string pathDescription = null)
        {
            if (update == null) throw new ArgumentNullException(nameof(update));
            lock (gate)
            {
                if (expectedSessionVersion != version)
                    return Result(WorkflowOperationStatus.StaleVersion, null,
                        Diagnostic("typingStretch.sessionVersion.stale",
                            "The typing update belongs to a stale document version."));
                var transaction = activeTypingStretch;
                if (transaction == null || transaction.StretchId != stretchId)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("typingStretch.inactive", "The typing stretch is no longer active."));
                if (version > long.MaxValue - 3)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("session.version.exhausted",
                            "The document version cannot support this typing update."));
                // A snapshot taken before `update` runs, used to roll the session back if building
                // the aggregate throws one of the caught exception types.
                var previousState = state;
                var previousHistory = history.ToArray();
                var previousCursor = historyCursor;
                var result = update();
                // A result that was not applied, such as rejected or stale, is passed through
                // unchanged with no history rewriting.
                if (result.Status != WorkflowOperationStatus.Applied) return result;
                try
                {
                    // Description precedence: the explicit path description, then the one stored
                    // by an earlier update, then the description from the update's own change set.
                    var description = pathDescription ?? transaction.Description ?? result.ChangeSet.Description;
                    // Typing that brings the content back to something semantically equal to the
                    // base yields no child. The stretch then collapses to no history entry at all.
                    // Otherwise, one change set running from base to current is built and keyed by
                    // the stretch id.
                    var child = WorkflowLegacyMutation.AreStatesSemanticallyEquivalent(
                        transaction.BaseState.Document, transaction.BaseState.EditorState,
                        state.Document, state.EditorState)
                        ? null
                        : WorkflowLegacyMutation.BuildChangeSet(stretchId, description, stretchId,
                            transaction.BaseState.Document, transaction.BaseState.EditorState,
                            state.Document, state.EditorState);
                    history.Clear();
                    // The collapse case restores the base snapshot exactly, including its history
                    // and cursor.
                    if (child == null)
                    {
                        state = transaction.BaseState.Clone();
                        history.AddRange(transaction.BaseHistory);
                        historyCursor = transaction.BaseHistoryCursor;
                    }
                    else
                    {
                        // `state` is left as `update` produced it. Only history is rebuilt: the
                        // base entries up to the base cursor, then the stretch's single child,
                        // trimmed to `historyLimit` as in the AI batch rebuild.
                        history.AddRange(transaction.BaseHistory.Take(transaction.BaseHistoryCursor));
                        history.Add(child);
                        historyCursor = history.Count;
                        while (history.Count > historyLimit)
                        {
                            history.RemoveAt(0);
                            historyCursor--;
                        }
                    }
                    // Stored so that later updates without a path description keep the same label.
                    transaction.Description = description;
                    // When the stretch collapsed, the caller still gets the update's own change
                    // set in the result.
                    return Result(WorkflowOperationStatus.Applied, child ?? result.ChangeSet, state.Projection.Diagnostics);
                }
                catch (Exception exception) when (exception is JsonException || exception is ArgumentException || exception is InvalidOperationException)
                {
                    // The rollback restores the state, history and cursor from before this update.
                    // It does not touch `version`.
                    state = previousState;
                    history.Clear();
                    history.AddRange(previousHistory);
                    historyCursor = previousCursor;
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("typingStretch.aggregate.invalid", exception.Message));
                }
            }
        }

        /// <summary>
        /// Closes the stretch and keeps its single aggregate entry as ordinary history. Nothing
        /// changes in content, so the result is NoChange.
        /// </summary>
        internal WorkflowOperationResult CommitTypingStretch(long expectedSessionVersion, Guid stretchId)
        {
            lock (gate)
            {
                if (expectedSessionVersion != version)
                    return Result(WorkflowOperationStatus.StaleVersion, null,
                        Diagnostic("typingStretch.sessionVersion.stale",
                            "The typing close belongs to a stale document version."));
                var transaction = activeTypingStretch;
                if (transaction == null || transaction.StretchId != stretchId)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("typingStretch.inactive", "The typing stretch is no longer active."));
                activeTypingStretch = null;
                return Result(WorkflowOperationStatus.NoChange, null);
            }
        }

        /// <summary>
        /// Discards everything the stretch did and returns the session to its base snapshot.
        /// `version` is advanced only if something visible differed.
        /// </summary>
        internal WorkflowOperationResult CancelTypingStretch(long expectedSessionVersion, Guid stretchId)
        {
            lock (gate)
            {
                if (expectedSessionVersion != version)
                    return Result(WorkflowOperationStatus.StaleVersion, null,
                        Diagnostic("typingStretch.sessionVersion.stale",
                            "The typing cancel belongs to a stale document version."));
                var transaction = activeTypingStretch;
                if (transaction == null || transaction.StretchId != stretchId)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("typingStretch.inactive", "The typing stretch is no longer active."));
                // A difference in state, cursor or any history entry counts as visible. Cancelling
                // a stretch whose updates collapsed back to base is therefore NoChange.
                var visibleChanged = !StatesExactlyMatch(state, transaction.BaseState) ||
                                     historyCursor != transaction.BaseHistoryCursor ||
                                     !history.SequenceEqual(transaction.BaseHistory);
                // A visible cancel needs one more increment. Versions at `long.MaxValue - 1` or
                // higher are rejected so that the increment cannot overflow.
                if (visibleChanged && version >= long.MaxValue - 1)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("session.version.exhausted",
                            "The document version cannot cancel this typing stretch."));
                // The base snapshot is restored whether or not anything changed, and the stretch
                // is closed in both cases.
                state = transaction.BaseState.Clone();
                history.Clear();
                history.AddRange(transaction.BaseHistory);
                historyCursor = transaction.BaseHistoryCursor;
                activeTypingStretch = null;
                // A visible cancel counts as a hand edit, so `lastHandEditVersion` follows the new
                // version.
                if (visibleChanged) lastHandEditVersion = ++version;
                return Result(visibleChanged ? WorkflowOperationStatus.Applied : WorkflowOperationStatus.NoChange,
                    null, state.Projection.Diagnostics);
            }
        }

        /// <summary>
        /// Enters a cancellable template text gesture for a resolvable setting slot. Repeating the begin
        /// with the same gesture, setting and slot changes nothing; any other active gesture or an active
        /// AI history batch rejects it.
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
                    return Result(WorkflowOperationStatus.StaleVersion, null,
                        Diagnostic("templateGesture.sessionVersion.stale",
                        $"Template gesture expected session version {expectedSessionVersion}, but the current version is {version}."));
                // An open AI batch or typing stretch blocks a gesture, and this is checked before
                // any gesture-specific validation.
                if (activeAiHistoryBatch != null)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("aiHistoryBatch.active",
                            "Complete the active AI history batch before beginning a template gesture."));
                if (activeTypingStretch != null)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("typingStretch.active",
                            "Close the active typing stretch before beginning a template gesture."));
                if (gestureId == Guid.Empty)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("templateGesture.id.invalid", "A template gesture ID cannot be empty."));
                // Repeating begin with the same id, setting and slot is idempotent. A different
                // triple while a gesture is open is rejected.
                if (activeTemplateTextGesture != null)
                {
                    if (activeTemplateTextGesture.GestureId == gestureId &&
                        activeTemplateTextGesture.SettingId == settingId &&
                        activeTemplateTextGesture.Slot == slot)
                        return Result(WorkflowOperationStatus.NoChange, null);
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("templateGesture.active", "A different template gesture is already active."));
                }
                // Three version increments are reserved, as for typing stretches, so that updates
                // and cancellation remain possible.
                if (version > long.MaxValue - 3)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("session.version.exhausted",
                            "The document session does not have enough version capacity to begin a cancellable template gesture."));
                // The setting and slot must resolve against the current state. A resolver failure
                // is returned with the resolver's own diagnostic, and a null target is also
                // treated as a failure.
                if (!WorkflowTemplateTextSemantics.TryResolveTarget(state, settingId, slot,
                        out var target, out var diagnostic) || target == null)
                    return Result(WorkflowOperationStatus.Rejected, null, diagnostic);
                // The gesture stores a clone of the state and the current history and cursor as
                // its base.
                activeTemplateTextGesture = new TemplateTextGestureTransaction(
                    gestureId, settingId, slot, state.Clone(), history, historyCursor);
                return Result(WorkflowOperationStatus.NoChange, null);
            }
        }

        /// <summary>
        /// Applies a template text edit for the active gesture only; stale or inactive updates are rejected.
        /// </summary>
        internal WorkflowOperationResult UpdateTemplateTextGesture(long expectedSessionVersion,
            Guid gestureId, string text)
        {
            lock (gate)
            {
                if (expectedSessionVersion != version)
                    return Result(WorkflowOperationStatus.StaleVersion, null,
                        Diagnostic("templateGesture.sessionVersion.stale",
                        $"Template gesture expected session version {expectedSessionVersion}, but the current version is {version}."));
                if (activeTemplateTextGesture == null || activeTemplateTextGesture.GestureId != gestureId)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("templateGesture.inactive", "The requested template gesture is not active."));
                if (version > long.MaxValue - 3)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("session.version.exhausted",
                            "The document session does not have enough version capacity to update and still cancel this template gesture."));
                // The gesture's stored setting and slot are used, so callers supply only the text.
                // Null text is sent as an empty string. The command carries the current version
                // and the gesture id.
                var command = WorkflowCommandEnvelope.Create(new SetWorkflowTemplateTextV1(
                    activeTemplateTextGesture.SettingId,
                    activeTemplateTextGesture.Slot,
                    text ?? string.Empty), version, gestureId);
                // Runs the command through the session's normal `Execute` path, passing the
                // gesture id in the execution options.
                return Execute(command, new WorkflowExecutionOptions(gestureId));
            }
        }

        internal WorkflowOperationResult CommitTemplateTextGesture(
            long expectedSessionVersion, Guid gestureId)
        {
            lock (gate)
            {
                if (expectedSessionVersion != version)
                    return Result(WorkflowOperationStatus.StaleVersion, null,
                        Diagnostic("templateGesture.sessionVersion.stale",
                        $"Template gesture expected session version {expectedSessionVersion}, but the current version is {version}."));
                if (activeTemplateTextGesture == null || activeTemplateTextGesture.GestureId != gestureId)
                    return Result(WorkflowOperationStatus.Rejected, null,
                        Diagnostic("templateGesture.inactive", "The requested template gesture is not active."));
                // Commit only closes the gesture; the edits already made remain in state and
                // history, and `version` does not change.
                activeTemplateTextGesture = null;
                return Result(WorkflowOperationStatus.NoChange, null);
            }
        }
    }
}
