/*
 * Turns activity-rail edit commands (add after, delete, change type, move) into previews and
 * commits template text gestures into history. Each command first checks its JSON payload shape,
 * and any mismatch yields a Rejected preview. Add, delete and change-type get a plan from
 * WorkflowActivityRailSemantics and pass through BuildActivityRailPreview. Move builds its own
 * replace operation on the parent's Activities array. Ready change sets are applied to the current
 * document and editor state to build a candidate state, and every preview is stamped through
 * CreatePreview with the session id, current version and active AI batch id. Two nested classes
 * hold the base state, history and cursor captured when an AI history batch or a template text
 * gesture begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Accepts a payload object holding 2 to 5 keys, all drawn from the five allow-listed names;
    /// any other key rejects the command. The two GUIDs are required, so Count &gt;= 2 is only
    /// satisfied by them plus optional extras.
    /// </summary>
    private WorkflowCommandPreview PreviewAddActivityAfter(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // customActivitySetting may be absent, JSON null or an object; a string or number value is
        // rejected. The later null checks on the GUIDs only narrow the nullable types, because
        // TryReadGuid with required: true already fails on absent or null values.
        if (envelope.GetPayloadClone() is not JObject payload || payload.Count < 2 || payload.Count > 5
            || payload.Properties().Any(property => property.Name is not ("anchorSettingId" or "newActivitySettingId"
                or "activityKind" or "initialMessageType" or "customActivitySetting"))
            || payload["customActivitySetting"] is not (null or JObject or JValue { Type: JTokenType.Null })
            || !TryReadGuid(payload, "anchorSettingId", required: true, out var anchorSettingId)
            || !TryReadGuid(payload, "newActivitySettingId", required: true, out var newActivitySettingId)
            || anchorSettingId is null || newActivitySettingId is null
            || !TryReadBuiltInActivityKind(payload, out var activityKind)
            || !TryReadOptionalInt(payload, "initialMessageType", out var initialMessageType))
        {
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic(
                "command.payload.invalid",
                "AddActivityAfterV1 requires anchorSettingId and newActivitySettingId GUIDs plus optional allow-listed activityKind and initialMessageType values."));
        }

        // An explicit null customActivitySetting reaches the planner as null through the as-cast,
        // the same as an absent key.
        var plan = WorkflowActivityRailSemantics.BuildAddActivityAfter(
            state, envelope.CommandId, envelope.Kind, envelope.PayloadJson, options.HistoryGroupId,
            anchorSettingId.Value, newActivitySettingId.Value, activityKind, initialMessageType,
            payload["customActivitySetting"] as JObject);
        return BuildActivityRailPreview(envelope, options, plan);
    }

    /// <summary>
    /// An absent activityKind succeeds with the MllpSender default, but an explicit JSON null fails
    /// because its token type is Null, not Integer. Example: 1 passes if the enum defines 1; "1" (a
    /// string) or 1.0 (a float) are rejected by the type check.
    /// </summary>
    private static bool TryReadBuiltInActivityKind(
        JObject payload,
        out WorkflowBuiltInActivityKind activityKind)
    {
        activityKind = WorkflowBuiltInActivityKind.MllpSender;
        var token = payload["activityKind"];
        if (token is null)
            return true;
        // int.TryParse on the token text rejects integers outside the int range, and
        // Enum.IsDefined rejects numbers that have no enum member.
        if (token.Type != JTokenType.Integer
            || !int.TryParse(token.ToString(), out var numericKind)
            || !Enum.IsDefined(typeof(WorkflowBuiltInActivityKind), numericKind))
            return false;
        activityKind = (WorkflowBuiltInActivityKind)numericKind;
        return true;
    }

    /// <summary>
    /// Same rules as the activity-kind reader: a missing key gives success with null, while an
    /// explicit null or non-integer value fails the whole command.
    /// </summary>
    private static bool TryReadOptionalInt(JObject payload, string propertyName, out int? value)
    {
        value = null;
        var token = payload[propertyName];
        if (token is null)
            return true;
        if (token.Type != JTokenType.Integer || !int.TryParse(token.ToString(), out var parsed))
            return false;
        value = parsed;
        return true;
    }

    private WorkflowCommandPreview PreviewDeleteActivity(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // Exactly one key is allowed, so a payload carrying settingId plus anything else is
        // rejected.
        if (envelope.GetPayloadClone() is not JObject payload || payload.Count != 1
            || !TryReadGuid(payload, "settingId", required: true, out var settingId) || settingId is null)
        {
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic(
                "command.payload.invalid", "DeleteActivityV1 requires a settingId GUID."));
        }

        var plan = WorkflowActivityRailSemantics.BuildDeleteActivity(
            state, envelope.CommandId, envelope.Kind, envelope.PayloadJson, options.HistoryGroupId, settingId.Value);
        return BuildActivityRailPreview(envelope, options, plan);
    }

    private WorkflowCommandPreview PreviewChangeActivityType(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // With Count fixed at 2 and both keys checked, no extra key can slip through;
        // replacementSetting must be a JSON object, not null.
        if (envelope.GetPayloadClone() is not JObject payload || payload.Count != 2
            || !TryReadGuid(payload, "settingId", required: true, out var settingId) || settingId is null
            || payload["replacementSetting"] is not JObject replacement)
        {
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic(
                "command.payload.invalid", "ChangeActivityTypeV1 requires a settingId GUID and replacementSetting object."));
        }

        var plan = WorkflowActivityRailSemantics.BuildChangeActivityType(
            state, envelope.CommandId, envelope.Kind, envelope.PayloadJson, options.HistoryGroupId,
            settingId.Value, replacement);
        return BuildActivityRailPreview(envelope, options, plan);
    }

    private WorkflowCommandPreview BuildActivityRailPreview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        WorkflowActivityRailPlan plan)
    {
        // Only a Ready plan that carries a change set is test-applied; every other status,
        // including Ready without a change set, passes the plan's status and diagnostics straight
        // into the preview with no candidate.
        if (plan.Status == WorkflowCommandPreviewStatus.Ready && plan.ChangeSet is not null)
            return BuildReadyPreview(envelope, options, plan.ChangeSet);
        return CreatePreview(envelope, options, plan.Status, null, null, plan.Diagnostics);
    }

    private WorkflowCommandPreview PreviewMoveActivity(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options)
    {
        // Unlike the other commands, extra keys are tolerated here, since the recorded payload is
        // rebuilt below. The HasValue equality check rejects both "both anchors given" and
        // "neither given".
        if (envelope.GetPayloadClone() is not JObject payload || !TryReadGuid(payload, "settingId", required: true, out var settingId)
            || !TryReadGuid(payload, "beforeSettingId", required: false, out var beforeSettingId)
            || !TryReadGuid(payload, "afterSettingId", required: false, out var afterSettingId)
            || settingId is null || beforeSettingId.HasValue == afterSettingId.HasValue)
        {
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic(
                "command.payload.invalid", "MoveActivityV1 requires a settingId and exactly one beforeSettingId or afterSettingId."));
        }

        var movedSettingId = settingId.Value;
        // The null-forgiving access is sound because the check above guarantees exactly one anchor
        // has a value.
        var anchorSettingId = beforeSettingId ?? afterSettingId!.Value;
        // Both ids must resolve to logical activities with references before the self-move check,
        // so an unknown id is rejected rather than reported as NoChange.
        if (!state.Projection.TryResolveLogicalActivity(movedSettingId, requireReferences: true, out var moved, out var movedDiagnostic) || moved is null)
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, movedDiagnostic!);
        if (!state.Projection.TryResolveLogicalActivity(anchorSettingId, requireReferences: true, out var anchor, out var anchorDiagnostic) || anchor is null)
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, anchorDiagnostic!);
        if (movedSettingId == anchorSettingId)
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null);

        // Each activity must have one parent reference; the reordering below edits only that
        // single Activities array.
        if (!state.Projection.TryGetSingleReference(movedSettingId, out var movedReference)
            || !state.Projection.TryGetSingleReference(anchorSettingId, out var anchorReference)
            || movedReference is null || anchorReference is null)
        {
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic(
                "command.move.referenceAmbiguous", "The moved activity and anchor must each have one unambiguous parent reference.", movedSettingId));
        }
        // Parents are compared by PatternIndex, so only siblings in the same Activities array can
        // be reordered.
        if (movedReference.Parent.PatternIndex != anchorReference.Parent.PatternIndex)
        {
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic(
                "command.move.crossParentNotSupported", "MoveActivityV1 only reorders siblings under the same parent.", movedSettingId));
        }

        // before stays untouched as the snapshot for the inverse operation and the no-op
        // comparison; only after is edited.
        var before = (JArray)movedReference.Activities.DeepClone();
        var after = (JArray)movedReference.Activities.DeepClone();
        var movedIndex = FindGuidIndex(after, movedSettingId);
        if (movedIndex < 0)
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic(
                "command.move.sourceMissing", "The source reference no longer exists.", movedSettingId));
        var movedToken = after[movedIndex];
        // Removing the moved entry before locating the anchor makes anchorIndex refer to the
        // shortened array. Example: [A,B,C], move A after C: remove A gives [B,C], C is at 1,
        // insert at 2 gives [B,C,A]. Move C before A: [A,B], A at 0, insert at 0 gives [C,A,B].
        after.RemoveAt(movedIndex);
        var anchorIndex = FindGuidIndex(after, anchorSettingId);
        if (anchorIndex < 0)
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic(
                "command.move.anchorMissing", "The anchor reference no longer exists.", anchorSettingId));
        var insertIndex = beforeSettingId.HasValue ? anchorIndex : anchorIndex + 1;
        after.Insert(insertIndex, movedToken);

        // A move that lands where it started, such as A before B in [A,B,C], rebuilds the same
        // array and is reported as NoChange.
        if (JToken.DeepEquals(before, after))
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange, null, null);

        // The whole Activities array is replaced as one value; the inverse operation swaps the
        // same two serialized texts, so undo restores the exact prior order.
        var activitiesPath = movedReference.Parent.JsonPointer + "/Activities";
        var beforeText = before.ToString(Formatting.None);
        var afterText = after.ToString(Formatting.None);
        var forward = new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Replace, activitiesPath, afterText, beforeText);
        var inverse = new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Replace, activitiesPath, beforeText, afterText);
        // The parent's setting id is added only when the parent reference carries one.
        var affected = new List<Guid> { movedSettingId, anchorSettingId };
        if (movedReference.Parent.SettingId is Guid parentSettingId)
            affected.Add(parentSettingId);
        // The recorded payload is normalized to these three keys, with the unused anchor stored as
        // null and any extra input keys dropped.
        var filteredPayload = new JObject
        {
            ["settingId"] = movedSettingId.ToString(),
            ["beforeSettingId"] = beforeSettingId?.ToString(),
            ["afterSettingId"] = afterSettingId?.ToString()
        };
        var changeSet = new WorkflowChangeSet(
            envelope.CommandId, envelope.Kind, filteredPayload.ToString(Formatting.None),
            beforeSettingId.HasValue ? "Move activity before sibling" : "Move activity after sibling",
            options.HistoryGroupId, new[] { forward }, new[] { inverse }, affected,
            new[] { activitiesPath });
        return BuildReadyPreview(envelope, options, changeSet);
    }

    /// <summary>
    /// Forward operations are applied to the current document and editor state through the applier,
    /// which yields candidate copies or an error. A WorkflowDocumentState built from them supplies
    /// the Ready preview's candidate and its projection diagnostics.
    /// </summary>
    private WorkflowCommandPreview BuildReadyPreview(WorkflowCommandEnvelope envelope, WorkflowExecutionOptions options, WorkflowChangeSet changeSet)
    {
        if (!WorkflowChangeSetApplier.TryApplyAtomically(
                state.Document, state.EditorState, changeSet.ForwardOperations,
                out var candidateDocument, out var candidateEditor, out var error))
        {
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic("command.changeSet.invalid", error));
        }
        try
        {
            var candidate = WorkflowDocumentState.Create(candidateDocument, candidateEditor);
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Ready, changeSet, candidate, candidate.Projection.Diagnostics);
        }
        catch (Exception ex)
        {
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, null, null, Diagnostic("command.preview.failed", ex.Message));
        }
    }

    /// <summary>
    /// The cast is required: passing the array as-is would resolve back to this params overload and
    /// recurse forever.
    /// </summary>
    private WorkflowCommandPreview CreatePreview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        WorkflowCommandPreviewStatus status,
        WorkflowChangeSet? changeSet,
        WorkflowDocumentState? candidate,
        params WorkflowDiagnostic[] diagnostics) =>
        CreatePreview(envelope, options, status, changeSet, candidate, (IEnumerable<WorkflowDiagnostic>)diagnostics);

    /// <summary>
    /// activeAiHistoryBatch being null leaves the batch id null in the preview.
    /// </summary>
    private WorkflowCommandPreview CreatePreview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        WorkflowCommandPreviewStatus status,
        WorkflowChangeSet? changeSet,
        WorkflowDocumentState? candidate,
        IEnumerable<WorkflowDiagnostic> diagnostics) =>
        new(SessionId, version, envelope, options, status, changeSet, candidate, diagnostics, activeAiHistoryBatch?.Lease.BatchId);

    /// <summary>
    /// Commits a template text gesture by replacing the history recorded since the gesture began
    /// with one aggregate unit computed from the gesture's base state to the preview's candidate
    /// state.
    /// </summary>
    private WorkflowOperationResult ApplyActiveTemplateTextUpdate(
        WorkflowCommandPreview preview,
        TemplateTextGestureTransaction gesture)
    {
        // Keeps at least three increments of headroom before long.MaxValue, so this update's
        // increment and the cancellation the message refers to cannot overflow the version.
        if (version > long.MaxValue - 3)
        {
            return Result(WorkflowOperationStatus.Rejected, null, Diagnostic(
                "session.version.exhausted",
                "The document session does not have enough version capacity to update and still cancel this template gesture."));
        }

        WorkflowChangeSet? aggregate = null;
        var aggregateError = "";
        // A missing candidate state rejects the commit without calling the history helper; an
        // empty helper error falls back to the fixed message.
        if (preview.CandidateState is null || !WorkflowTemplateTextGestureHistory.TryCreateChangeSet(
                gesture.BaseState, preview.CandidateState, gesture.GestureId,
                gesture.SettingId, gesture.Slot, out aggregate, out aggregateError))
        {
            return Result(WorkflowOperationStatus.Rejected, null, Diagnostic(
                "templateGesture.aggregate.invalid",
                string.IsNullOrWhiteSpace(aggregateError) ? "The template gesture could not produce an exact aggregate history unit." : aggregateError));
        }

        // History is rebuilt from the gesture's snapshot, so any entries added while the gesture
        // was active are discarded.
        history.Clear();
        // A successful call that yields no aggregate restores the base state, the full base
        // history (including entries past the cursor) and the base cursor.
        if (aggregate is null)
        {
            state = gesture.BaseState.Clone();
            history.AddRange(gesture.BaseHistory);
            historyCursor = gesture.BaseHistoryCursor;
        }
        else
        {
            state = preview.CandidateState!.Clone();
            // Only entries up to the base cursor are kept, so redo entries beyond it are dropped
            // before the aggregate is appended.
            history.AddRange(gesture.BaseHistory.Take(gesture.BaseHistoryCursor));
            history.Add(aggregate);
            historyCursor = history.Count;
            // Oldest entries are trimmed to respect historyLimit while the cursor follows them.
            // Example: limit 3, base cursor 3, so history holds 4 with cursor 4; one removal
            // leaves 3 entries, cursor 3.
            while (history.Count > historyLimit)
            {
                history.RemoveAt(0);
                historyCursor--;
            }
        }
        // The version increments in both branches, including when the base state is restored.
        version++;
        // When no aggregate was produced, the preview's own change set is reported instead.
        return Result(WorkflowOperationStatus.Applied, aggregate ?? preview.ChangeSet, state.Projection.Diagnostics);
    }

    private WorkflowOperationResult Result(
        WorkflowOperationStatus status,
        WorkflowChangeSet? changeSet,
        params WorkflowDiagnostic[] diagnostics) =>
        Result(status, changeSet, (IEnumerable<WorkflowDiagnostic>)diagnostics);

    private WorkflowOperationResult Result(
        WorkflowOperationStatus status,
        WorkflowChangeSet? changeSet,
        IEnumerable<WorkflowDiagnostic> diagnostics) =>
        new(status, version, changeSet, diagnostics);

    /// <summary>
    /// An absent or JSON-null value succeeds with null only when the field is optional; a
    /// non-string or unparseable string fails regardless of required.
    /// </summary>
    private static bool TryReadGuid(JObject payload, string propertyName, bool required, out Guid? value)
    {
        value = null;
        var token = payload[propertyName];
        if (token is null || token.Type == JTokenType.Null)
            return !required;
        if (token.Type != JTokenType.String || !Guid.TryParse(token!.Value<string>(), out var parsed))
            return false;
        value = parsed;
        return true;
    }

    /// <summary>
    /// Returns the index of the first string element that parses to the GUID; non-string elements
    /// are skipped, and -1 means no match.
    /// </summary>
    private static int FindGuidIndex(JArray array, Guid value)
    {
        for (var index = 0; index < array.Count; index++)
        {
            if (array[index].Type == JTokenType.String && Guid.TryParse(array[index].Value<string>(), out var candidate) && candidate == value)
                return index;
        }
        return -1;
    }


    /// <summary>
    /// Every diagnostic built here has Error severity and the "Command" source.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Command");

    /// <summary>
    /// The lease must be the same instance the session holds, owned by this session and still
    /// Active; an equal but distinct batch object does not match.
    /// </summary>
    private bool IsActiveAiHistoryBatch(WorkflowAiHistoryBatch batch) =>
        activeAiHistoryBatch is not null && ReferenceEquals(activeAiHistoryBatch.Lease, batch) && batch.OwnerSessionId == SessionId && batch.Disposition == WorkflowAiHistoryBatchDisposition.Active;

    /// <summary>
    /// Tracks one AI history batch: childChangeSets lists applied children oldest first for undo,
    /// and redoChildChangeSets is a stack of undone children. CurrentAggregate is replaced on every
    /// record call.
    /// </summary>
    private sealed class AiHistoryBatchTransaction
    {
        private readonly List<WorkflowChangeSet> childChangeSets = new();
        private readonly Stack<WorkflowChangeSet> redoChildChangeSets = new();

        internal AiHistoryBatchTransaction(
            WorkflowAiHistoryBatch lease,
            WorkflowDocumentState baseState,
            IEnumerable<WorkflowChangeSet> baseHistory,
            int baseHistoryCursor)
        {
            Lease = lease;
            BaseState = baseState.Clone();
            BaseHistory = baseHistory.ToArray();
            BaseHistoryCursor = baseHistoryCursor;
        }

        internal WorkflowAiHistoryBatch Lease { get; }
        internal WorkflowDocumentState BaseState { get; }
        internal WorkflowChangeSet[] BaseHistory { get; }
        internal int BaseHistoryCursor { get; }
        internal IReadOnlyList<WorkflowChangeSet> ChildChangeSets => childChangeSets;
        internal WorkflowChangeSet? CurrentAggregate { get; private set; }
        internal bool CanUndo => childChangeSets.Count > 0;
        internal bool CanRedo => redoChildChangeSets.Count > 0;
        /// <summary>
        /// Stack enumeration starts at the top, so this returns the most recently undone children
        /// first, the order RecordRedoRange expects.
        /// </summary>
        internal WorkflowChangeSet[] PeekRedo(int count) => redoChildChangeSets.Take(count).ToArray();


        /// <summary>
        /// Applying a new child empties the redo stack, so previously undone children can no longer
        /// be redone.
        /// </summary>
        internal void RecordAppliedChild(WorkflowChangeSet childChangeSet, WorkflowChangeSet aggregate)
        {
            childChangeSets.Add(childChangeSet);
            redoChildChangeSets.Clear();
            CurrentAggregate = aggregate;
        }

        /// <summary>
        /// Removes the last child without checking it matches; callers must pass the newest child.
        /// </summary>
        internal void RecordUndo(WorkflowChangeSet childChangeSet, WorkflowChangeSet aggregate)
        {
            childChangeSets.RemoveAt(childChangeSets.Count - 1);
            redoChildChangeSets.Push(childChangeSet);
            CurrentAggregate = aggregate;
        }

        /// <summary>
        /// Entries must arrive newest first and each must be the same instance as the current last
        /// child, or the method throws. Children processed before a mismatch have already moved to
        /// the redo stack.
        /// </summary>
        internal void RecordUndoRange(IReadOnlyList<WorkflowChangeSet> newestToOldest, WorkflowChangeSet aggregate)
        {
            foreach (var childChangeSet in newestToOldest)
            {
                if (childChangeSets.Count == 0 || !ReferenceEquals(childChangeSets[^1], childChangeSet))
                    throw new InvalidOperationException("The AI history undo range changed unexpectedly.");
                childChangeSets.RemoveAt(childChangeSets.Count - 1);
                redoChildChangeSets.Push(childChangeSet);
            }
            CurrentAggregate = aggregate;
        }

        internal bool TryPeekRedo(out WorkflowChangeSet? childChangeSet)
        {
            // Returns false when the redo stack is empty.
            childChangeSet = redoChildChangeSets.Count == 0 ? null : redoChildChangeSets.Peek();
            return childChangeSet is not null;
        }

        internal void RecordRedo(WorkflowChangeSet childChangeSet, WorkflowChangeSet aggregate)
        {
            // Redo must target the exact instance on top of the stack, keeping redo in reverse
            // undo order.
            if (redoChildChangeSets.Count == 0 || !ReferenceEquals(redoChildChangeSets.Peek(), childChangeSet))
                throw new InvalidOperationException("The AI history redo stack changed unexpectedly.");
            redoChildChangeSets.Pop();
            childChangeSets.Add(childChangeSet);
            CurrentAggregate = aggregate;
        }

        /// <summary>
        /// Entries must arrive oldest first, matching the stack top. Example: children [c1,c2,c3],
        /// undoing [c3,c2] leaves c2 on top; redoing [c2,c3] pops both and restores [c1,c2,c3].
        /// </summary>
        internal void RecordRedoRange(IReadOnlyList<WorkflowChangeSet> oldestToNewest, WorkflowChangeSet aggregate)
        {
            foreach (var childChangeSet in oldestToNewest)
            {
                if (redoChildChangeSets.Count == 0 || !ReferenceEquals(redoChildChangeSets.Peek(), childChangeSet))
                    throw new InvalidOperationException("The AI history redo range changed unexpectedly.");
                redoChildChangeSets.Pop();
                childChangeSets.Add(childChangeSet);
            }
            CurrentAggregate = aggregate;
        }
    }

    /// <summary>
    /// Holds what a template text gesture needs to collapse into one history unit: the target
    /// setting and slot, plus the base state, history copy and cursor. The base state is stored as
    /// given, and ApplyActiveTemplateTextUpdate clones it when restoring.
    /// </summary>
    private sealed class TemplateTextGestureTransaction
    {
        internal TemplateTextGestureTransaction(
            Guid gestureId,
            Guid settingId,
            WorkflowTemplateSlot slot,
            WorkflowDocumentState baseState,
            IEnumerable<WorkflowChangeSet> baseHistory,
            int baseHistoryCursor)
        {
            GestureId = gestureId;
            SettingId = settingId;
            Slot = slot;
            BaseState = baseState;
            // The history is copied into an array, so later edits to the session's history list do
            // not change this snapshot.
            BaseHistory = baseHistory.ToArray();
            BaseHistoryCursor = baseHistoryCursor;
        }

        internal Guid GestureId { get; }
        internal Guid SettingId { get; }
        internal WorkflowTemplateSlot Slot { get; }
        internal WorkflowDocumentState BaseState { get; }
        internal WorkflowChangeSet[] BaseHistory { get; }
        internal int BaseHistoryCursor { get; }
    }
}
