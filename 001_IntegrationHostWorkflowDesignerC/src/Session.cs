/*
 * Private helpers for the document session: a check for whether a setting already sits unchanged
 * in the workflow pattern, and three transaction records. Each record snapshots the document
 * state, the change history and the history cursor when an AI history batch, a typing stretch or a
 * template text gesture begins. The AI batch record also keeps its own undo and redo stacks of
 * child change sets, together with the latest aggregate change set. Its range operations check
 * each step by reference identity.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Returns false only when some object in the document's WorkflowPattern array has the same Id,
    /// ignoring case, and is deep-equal to the setting. For example, an entry with the same Id that
    /// differs in one property still makes the setting count as new. Entries that are not objects
    /// are skipped.
    /// </summary>
    private bool IsSettingNewToPattern(JObject setting)
    {
        return !state.Document["WorkflowPattern"]!.OfType<JObject>().Any(previous =>
            string.Equals(previous["Id"]?.ToString(), setting["Id"]?.ToString(), StringComparison.OrdinalIgnoreCase)
            && JToken.DeepEquals(previous, setting));
    }

    private sealed class AiHistoryBatchTransaction(
        WorkflowAiHistoryBatch lease,
        WorkflowDocumentState baseState,
        IEnumerable<WorkflowChangeSet> baseHistory,
        int baseHistoryCursor)
    {
        /// <summary>
        /// Applied children run from oldest to newest, so the last element is the one the next undo
        /// removes.
        /// </summary>
        private readonly List<WorkflowChangeSet> childChangeSets = [];
        /// <summary>
        /// The top of the stack is the child that was undone most recently, which is the next one
        /// to redo.
        /// </summary>
        private readonly Stack<WorkflowChangeSet> redoChildChangeSets = [];

        internal WorkflowAiHistoryBatch Lease { get; } = lease;
        /// <summary>
        /// Only this transaction clones the base state; the other two keep the reference they are
        /// given.
        /// </summary>
        internal WorkflowDocumentState BaseState { get; } = baseState.Clone();
        internal WorkflowChangeSet[] BaseHistory { get; } = baseHistory.ToArray();
        internal int BaseHistoryCursor { get; } = baseHistoryCursor;
        internal IReadOnlyList<WorkflowChangeSet> ChildChangeSets => childChangeSets;
        internal WorkflowChangeSet? CurrentAggregate { get; private set; }
        internal bool CanUndo => childChangeSets.Count > 0;
        internal bool CanRedo => redoChildChangeSets.Count > 0;

        internal WorkflowChangeSet[] PeekRedo(int count)
        {
            // A stack enumerates from its top, so the next redo comes first. A count larger than
            // the stack returns only what it holds.
            return redoChildChangeSets.Take(count).ToArray();
        }

        internal void RecordAppliedChild(
            WorkflowChangeSet childChangeSet,
            WorkflowChangeSet aggregate)
        {
            childChangeSets.Add(childChangeSet);
            // Applying a new child discards the whole redo branch.
            redoChildChangeSets.Clear();
            CurrentAggregate = aggregate;
        }

        internal void RecordUndo(
            WorkflowChangeSet childChangeSet,
            WorkflowChangeSet aggregate)
        {
            // Unlike the range form, this does not check that the child is the last one applied,
            // and it throws if no children remain.
            childChangeSets.RemoveAt(childChangeSets.Count - 1);
            redoChildChangeSets.Push(childChangeSet);
            CurrentAggregate = aggregate;
        }

        internal void RecordUndoRange(
            IReadOnlyList<WorkflowChangeSet> newestToOldest,
            WorkflowChangeSet aggregate)
        {
            foreach (var childChangeSet in newestToOldest)
            {
                // Each child must be the exact object at the end of the list. If a mismatch throws
                // partway through, the children already moved stay on the redo stack.
                if (childChangeSets.Count == 0 || !ReferenceEquals(childChangeSets[^1], childChangeSet))
                {
                    throw new InvalidOperationException(
                        "The AI history undo range changed unexpectedly.");
                }

                childChangeSets.RemoveAt(childChangeSets.Count - 1);
                redoChildChangeSets.Push(childChangeSet);
            }

            CurrentAggregate = aggregate;
        }

        internal bool TryPeekRedo(out WorkflowChangeSet? childChangeSet)
        {
            childChangeSet = redoChildChangeSets.Count == 0
                ? null
                : redoChildChangeSets.Peek();
            return childChangeSet is not null;
        }

        internal void RecordRedo(
            WorkflowChangeSet childChangeSet,
            WorkflowChangeSet aggregate)
        {
            // The redone child must be the exact object on top of the redo stack.
            if (redoChildChangeSets.Count == 0
                || !ReferenceEquals(redoChildChangeSets.Peek(), childChangeSet))
            {
                throw new InvalidOperationException(
                    "The AI history redo stack changed unexpectedly.");
            }

            redoChildChangeSets.Pop();
            childChangeSets.Add(childChangeSet);
            CurrentAggregate = aggregate;
        }

        internal void RecordRedoRange(
            IReadOnlyList<WorkflowChangeSet> oldestToNewest,
            WorkflowChangeSet aggregate)
        {
            // Undoing [C, B] from A, B, C pushes C and then B, which leaves B on top. Redoing [B,
            // C] therefore pops in order and restores A, B, C.
            foreach (var childChangeSet in oldestToNewest)
            {
                if (redoChildChangeSets.Count == 0
                    || !ReferenceEquals(redoChildChangeSets.Peek(), childChangeSet))
                {
                    throw new InvalidOperationException(
                        "The AI history redo range changed unexpectedly.");
                }

                redoChildChangeSets.Pop();
                childChangeSets.Add(childChangeSet);
            }

            CurrentAggregate = aggregate;
        }
    }

    /// <summary>
    /// Description can be set after construction, while every snapshot field stays fixed.
    /// </summary>
    private sealed class TypingStretchTransaction(
        Guid stretchId,
        WorkflowDocumentState baseState,
        IEnumerable<WorkflowChangeSet> baseHistory,
        int baseHistoryCursor)
    {
        internal Guid StretchId { get; } = stretchId;
        internal WorkflowDocumentState BaseState { get; } = baseState;
        internal WorkflowChangeSet[] BaseHistory { get; } = baseHistory.ToArray();
        internal int BaseHistoryCursor { get; } = baseHistoryCursor;
        internal string? Description { get; set; }
    }

    /// <summary>
    /// Gesture, setting and slot together identify which template text the gesture is editing.
    /// </summary>
    private sealed class TemplateTextGestureTransaction(
        Guid gestureId,
        Guid settingId,
        WorkflowTemplateSlot slot,
        WorkflowDocumentState baseState,
        IEnumerable<WorkflowChangeSet> baseHistory,
        int baseHistoryCursor)
    {
        internal Guid GestureId { get; } = gestureId;
        internal Guid SettingId { get; } = settingId;
        internal WorkflowTemplateSlot Slot { get; } = slot;
        internal WorkflowDocumentState BaseState { get; } = baseState;
        internal WorkflowChangeSet[] BaseHistory { get; } = baseHistory.ToArray();
        internal int BaseHistoryCursor { get; } = baseHistoryCursor;
    }
}
