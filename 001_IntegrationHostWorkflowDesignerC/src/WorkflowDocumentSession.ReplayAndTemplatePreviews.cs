/*
 * Builds command previews for a workflow document session without changing the session's own
 * state. It covers three internal history-replay kinds (AI history batch, legacy transaction and
 * template text gesture) and public commands for template binding drops, named templates, template
 * text, and MLLP, directory-file and HTTP settings. Each method checks the envelope kind or
 * payload and the options' HistoryGroupId, then hands the current state to a semantics helper that
 * returns a change set and a candidate next state. The outcome becomes a Ready, NoChange or
 * Rejected preview through CreatePreview, and the candidate state travels inside that preview. The
 * AI batch path differs: it replays each child command on a scratch session and then requires the
 * outer descriptor to match the rebuilt change set exactly.
 */
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core
{
    public sealed partial class WorkflowDocumentSession
    {
        /// <summary>
        /// Replays an AI history batch as one atomic preview. Every child command is previewed and
        /// applied in order on a scratch session built over a clone of the current state. The
        /// applied child change sets are then merged into a single change set, and that result is
        /// accepted only if its payload is identical to the submitted descriptor. Any failure along
        /// the way rejects the whole batch, and this session's state is never touched.
        /// </summary>
        private WorkflowCommandPreview PreviewAiHistoryBatchHistory(
            WorkflowCommandEnvelope envelope,
            WorkflowExecutionOptions options)
        {
            // Initialized because the condition below can short-circuit before TryReadPayload
            // assigns it, for example on a wrong kind. The diagnostic then falls back to the
            // generic message.
            string? error = null;
            // Declared outside the condition so it can be used after the guard. Getting past the
            // guard means TryReadPayload returned true, so it is definitely assigned.
            IReadOnlyList<WorkflowAiHistoryCommandDescriptor> commands;
            // Rejects the batch unless the kind matches exactly (ordinal, so case matters), the
            // command id is non-empty, no history group is requested, and the payload parses with
            // a non-null outer object. A batch is therefore always its own history item.
            if (!string.Equals(
                    envelope.Kind,
                    "workflow.internal.aiHistoryBatch.v1",
                    StringComparison.Ordinal) ||
                envelope.CommandId == Guid.Empty ||
                options.HistoryGroupId != null ||
                !WorkflowAiHistoryBatchHistory.TryReadPayload(
                    envelope.PayloadJson,
                    out commands,
                    out var outerPayload,
                    out error) ||
                outerPayload == null)
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "draft.history.aiBatchReplay.invalid",
                        string.IsNullOrWhiteSpace(error)
                            ? "The private AI history batch descriptor is invalid."
                            : error)]);
            }

            // The scratch session works on a cloned state, so applying children here cannot alter
            // this session's state. The fingerprint, base revision, history limit and
            // catalog-replay flag come from this session; the empty collection and zero arguments
            // are passed as shown.
            var replay = new WorkflowDocumentSession(
                state.Clone(),
                state.SaveFingerprint,
                baseServerRevision,
                [],
                0,
                historyLimit,
                0,
                allowHistoricalCustomTransformerCatalogReplay);
            // Copies this session's approved custom transformer catalog actions into the scratch
            // session. Child commands replayed there then see the same approvals they would see
            // here.
            foreach (var approval in approvedCustomTransformerCatalogActions)
                replay.approvedCustomTransformerCatalogActions.Add(approval.Key, approval.Value);
            // Sized to the child count, since a successful replay adds exactly one change set per
            // child.
            var replayedChanges = new List<WorkflowChangeSet>(commands.Count);
            foreach (var command in commands)
            {
                // Stamped with replay.version, which is read again on every pass. Each child is
                // therefore checked against the scratch session's version after the previous child
                // was applied, not against this session's version.
                var child = new WorkflowCommandEnvelope(
                    command.SchemaVersion,
                    command.Kind,
                    command.CommandId,
                    replay.version,
                    command.PayloadJson);
                // Children are previewed with no history group. A child whose change set still
                // carries a group id is rejected on the next check, so grouping cannot leak into
                // the merged batch.
                var childPreview = replay.Preview(child, new WorkflowExecutionOptions(null));
                if (childPreview.Status != WorkflowCommandPreviewStatus.Ready ||
                    childPreview.ChangeSet == null ||
                    childPreview.ChangeSet.HistoryGroupId != null)
                {
                    // Only the first child diagnostic is reported. A child that was not ready but
                    // produced no diagnostics gets the fixed fallback text.
                    var message = childPreview.Diagnostics.FirstOrDefault()?.Message
                        ?? "The child command was not ready.";
                    return CreatePreview(
                        envelope,
                        options,
                        WorkflowCommandPreviewStatus.Rejected,
                        diagnostics: [Diagnostic(
                            "draft.history.aiBatchReplay.commandRejected",
                            "The private AI history batch child command is invalid: " + message)]);
                }

                // Applying advances the scratch state, so the next child previews against the
                // result of this one. Order in the descriptor matters.
                var applied = replay.Apply(childPreview);
                if (applied.Status != WorkflowOperationStatus.Applied ||
                    applied.ChangeSet == null)
                {
                    return CreatePreview(
                        envelope,
                        options,
                        WorkflowCommandPreviewStatus.Rejected,
                        diagnostics: [Diagnostic(
                            "draft.history.aiBatchReplay.commandFailed",
                            "A private AI history batch child command could not be replayed atomically.")]);
                }

                // Kept in replay order for TryCreateChangeSet, which receives both the base state
                // and the scratch end state.
                replayedChanges.Add(applied.ChangeSet);
            }

            // Merges the replayed child change sets into one change set keyed by the outer command
            // id. A false result or a null change set is reported as a batch that produces no
            // change, unless the helper supplied its own error.
            if (!WorkflowAiHistoryBatchHistory.TryCreateChangeSet(
                    state,
                    replay.state,
                    envelope.CommandId,
                    replayedChanges,
                    out var changeSet,
                    out error) ||
                changeSet == null)
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "draft.history.aiBatchReplay.invalid",
                        string.IsNullOrWhiteSpace(error)
                            ? "The private AI history batch does not produce a change."
                            : error)]);
            }

            // Canonical check: the submitted outer payload must deep-equal the payload of the
            // change set rebuilt from this base state. A descriptor that replays to the same
            // result but is written differently, for example with extra or reordered content that
            // changes the JSON tree, is rejected.
            if (!JToken.DeepEquals(
                    outerPayload,
                    WorkflowJsonSemantics.ParseObject(changeSet.CommandPayloadJson)))
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "draft.history.aiBatchReplay.nonCanonical",
                        "The private AI history batch descriptor is not canonical for its base state.")]);
            }

            // The candidate state is the scratch session's final state. Its projection diagnostics
            // are carried along as the preview diagnostics.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Ready,
                changeSet,
                replay.state,
                replay.state.Projection.Diagnostics);
        }

        /// <summary>
        /// Replays a private legacy transaction descriptor. Unlike the AI batch path, the caller's
        /// history group id is passed through and the command id is not checked here;
        /// WorkflowLegacyMutation builds both the change set and the next state in one call.
        /// </summary>
        private WorkflowCommandPreview PreviewLegacyHistory(
            WorkflowCommandEnvelope envelope,
            WorkflowExecutionOptions options)
        {
            // Set to null so the fallback message applies when the kind check short-circuits
            // before the builder runs.
            string? error = null;
            // Any of a wrong kind, a builder failure, or a null change set or null next state
            // produces the same rejection code.
            if (!string.Equals(
                    envelope.Kind,
                    "workflow.internal.legacyTransaction.v1",
                    StringComparison.Ordinal) ||
                !WorkflowLegacyMutation.TryBuildReplayChangeSet(
                    state,
                    envelope.CommandId,
                    options.HistoryGroupId,
                    envelope.PayloadJson,
                    out var changeSet,
                    out var nextState,
                    out error) ||
                changeSet == null ||
                nextState == null)
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "draft.history.legacyReplay.invalid",
                        string.IsNullOrWhiteSpace(error)
                            ? "The private legacy history descriptor is invalid."
                            : error)]);
            }

            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Ready,
                changeSet,
                nextState,
                nextState.Projection.Diagnostics);
        }

        /// <summary>
        /// Replays a private template text gesture descriptor. It follows the legacy replay shape:
        /// exact kind match, the caller's history group passed through, and rejection unless both
        /// the change set and the next state come back.
        /// </summary>
        private WorkflowCommandPreview PreviewTemplateTextGestureHistory(
            WorkflowCommandEnvelope envelope,
            WorkflowExecutionOptions options)
        {
            // Same short-circuit reason as in the other replay previews: the builder may never
            // run, so error needs a value.
            string? error = null;
            if (!string.Equals(
                    envelope.Kind,
                    "workflow.internal.templateTextGesture.v1",
                    StringComparison.Ordinal) ||
                !WorkflowTemplateTextGestureHistory.TryBuildReplayChangeSet(
                    state,
                    envelope.CommandId,
                    options.HistoryGroupId,
                    envelope.PayloadJson,
                    out var changeSet,
                    out var nextState,
                    out error) ||
                changeSet == null ||
                nextState == null)
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "draft.history.templateGestureReplay.invalid",
                        string.IsNullOrWhiteSpace(error)
                            ? "The private template gesture history descriptor is invalid."
                            : error)]);
            }

            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Ready,
                changeSet,
                nextState,
                nextState.Projection.Diagnostics);
        }

        /// <summary>
        /// True only when both the document JSON and the editor-state JSON are deep-equal. Other
        /// state members, such as the save fingerprint, are not compared.
        /// </summary>
        private static bool StatesExactlyMatch(
            WorkflowDocumentState left,
            WorkflowDocumentState right)
            => JToken.DeepEquals(left.Document, right.Document) &&
               JToken.DeepEquals(left.EditorState, right.EditorState);

        /// <summary>
        /// Builds an Error-severity diagnostic tagged with Source "Draft", unlike the Diagnostic
        /// helper used elsewhere in this file.
        /// </summary>
        private static WorkflowDiagnostic DraftDiagnostic(string code, string message)
            => new(
                code,
                WorkflowDiagnosticSeverity.Error,
                message,
                Source: "Draft");
        /// <summary>
        /// Previews dropping one receiver HL7 v2 binding into a sender template. It checks the
        /// payload first, refuses history grouping, then lets WorkflowTemplateBindingDropSemantics
        /// decide between Ready, NoChange and rejection.
        /// </summary>
        private WorkflowCommandPreview PreviewInsertReceiverHl7V2BindingIntoSenderTemplate(
            WorkflowCommandEnvelope envelope,
            WorkflowExecutionOptions options)
        {
            // Reads a clone of the payload, so the reader cannot alter the envelope's copy.
            if (!WorkflowTemplateBindingDropSemantics.TryReadPublicPayload(
                    envelope.GetPayloadClone(),
                    out var command))
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "command.payload.invalid",
                        "InsertReceiverHl7V2BindingIntoSenderTemplateV1 payload is invalid.")]);
            }

            // Checked after the payload check, so a grouped request with a bad payload reports
            // command.payload.invalid rather than the grouping error.
            if (options.HistoryGroupId != null)
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "command.bindingDrop.group.invalid",
                        "A binding drop is one discrete history item and cannot join a history group.")]);
            }

            // Only Ready with a non-null change set and next state, or NoChange, return from
            // inside the switch. Any other status, including Ready with a null result, falls
            // through to the rejection below.
            switch (WorkflowTemplateBindingDropSemantics.TryCreateChangeSet(
                        state,
                        envelope.CommandId,
                        envelope.Kind,
                        command,
                        out var changeSet,
                        out var nextState,
                        out var diagnostic))
            {
                case WorkflowTemplateBindingDropBuildStatus.Ready
                    when changeSet != null && nextState != null:
                    return CreatePreview(
                        envelope,
                        options,
                        WorkflowCommandPreviewStatus.Ready,
                        changeSet,
                        nextState,
                        nextState.Projection.Diagnostics);
                // NoChange carries neither a change set nor a candidate state.
                case WorkflowTemplateBindingDropBuildStatus.NoChange:
                    return CreatePreview(
                        envelope,
                        options,
                        WorkflowCommandPreviewStatus.NoChange);
            }

            // Uses the diagnostic produced by the semantics call for every status not handled by
            // the switch.
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                diagnostics: [diagnostic]);
        }

        /// <summary>
        /// Batch form of the binding drop. It uses the same rules: payload check first, no history
        /// group, and the same Ready/NoChange/fallthrough handling, but through the batch payload
        /// reader and batch change set builder.
        /// </summary>
        private WorkflowCommandPreview PreviewInsertReceiverHl7V2BindingsIntoSenderTemplateBatch(
            WorkflowCommandEnvelope envelope,
            WorkflowExecutionOptions options)
        {
            if (!WorkflowTemplateBindingDropSemantics.TryReadPublicBatchPayload(
                    envelope.GetPayloadClone(),
                    out var command))
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "command.payload.invalid",
                        "InsertReceiverHl7V2BindingsIntoSenderTemplateBatchV1 payload is invalid.")]);
            }

            // A batch of drops stays one history item, so joining a group is refused just as it is
            // for a single drop.
            if (options.HistoryGroupId != null)
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "command.bindingDrop.batch.group.invalid",
                        "A binding batch is one discrete history item and cannot join a history group.")]);
            }

            // As with a single drop, Ready with a null change set or null state falls through to
            // the rejection with the returned diagnostic.
            switch (WorkflowTemplateBindingDropSemantics.TryCreateBatchChangeSet(
                        state,
                        envelope.CommandId,
                        envelope.Kind,
                        command,
                        out var changeSet,
                        out var nextState,
                        out var diagnostic))
            {
                case WorkflowTemplateBindingDropBuildStatus.Ready
                    when changeSet != null && nextState != null:
                    return CreatePreview(
                        envelope,
                        options,
                        WorkflowCommandPreviewStatus.Ready,
                        changeSet,
                        nextState,
                        nextState.Projection.Diagnostics);
                case WorkflowTemplateBindingDropBuildStatus.NoChange:
                    return CreatePreview(
                        envelope,
                        options,
                        WorkflowCommandPreviewStatus.NoChange);
            }

            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                diagnostics: [diagnostic]);
        }
        /// <summary>
        /// Previews a named-template command. WorkflowNamedTemplateSemantics reads the whole
        /// envelope itself, and a successful call that yields no change set or no next state means
        /// there is nothing to change.
        /// </summary>
        private WorkflowCommandPreview PreviewManageWorkflowNamedTemplate(
            WorkflowCommandEnvelope envelope,
            WorkflowExecutionOptions options)
        {
            // A false result is the only path to rejection here; its error text becomes the
            // diagnostic message as is.
            if (!WorkflowNamedTemplateSemantics.TryCreateChangeSet(
                    state,
                    envelope,
                    options.HistoryGroupId,
                    out var changeSet,
                    out var nextState,
                    out var error))
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "command.namedTemplate.invalid",
                        error)]);
            }

            // Success with either output null is treated as NoChange, not as an error.
            return changeSet == null || nextState == null
                ? CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.NoChange)
                : CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Ready,
                    changeSet,
                    nextState,
                    nextState.Projection.Diagnostics);
        }

        /// <summary>
        /// Previews setting one template text slot on a message type setting. It enforces template
        /// text gesture rules when grouping is involved, resolves the target, and skips the builder
        /// when the text is already equal to the current value.
        /// </summary>
        private WorkflowCommandPreview PreviewSetWorkflowTemplateText(
            WorkflowCommandEnvelope envelope,
            WorkflowExecutionOptions options)
        {
            if (!WorkflowTemplateTextSemantics.TryReadPublicPayload(
                    envelope.GetPayloadClone(),
                    out var messageTypeId,
                    out var slot,
                    out var text))
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "command.payload.invalid",
                        "SetWorkflowTemplateTextV1 payload is invalid.")]);
            }

            // Grouped template updates are only allowed while a template text gesture is active.
            if (activeTemplateTextGesture == null &&
                options.HistoryGroupId != null)
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "templateGesture.inactive",
                        "A grouped template update requires an active template gesture.")]);
            }

            // While a gesture is active, both the command id and the history group id must equal
            // the gesture id, and the message type and slot must match the gesture's setting and
            // slot. An ungrouped command is therefore rejected too, because a null group id never
            // equals the gesture id.
            if (activeTemplateTextGesture != null &&
                (envelope.CommandId != activeTemplateTextGesture.GestureId ||
                 options.HistoryGroupId != activeTemplateTextGesture.GestureId ||
                 messageTypeId != activeTemplateTextGesture.SettingId ||
                 slot != activeTemplateTextGesture.Slot))
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "templateGesture.command.mismatch",
                        "The template command does not match the active gesture target and identity.")]);
            }

            // Target resolution failure uses the resolver's own diagnostic. A true result with a
            // null target is also rejected, reusing that diagnostic variable.
            if (!WorkflowTemplateTextSemantics.TryResolveTarget(
                    state,
                    messageTypeId,
                    slot,
                    out var target,
                    out var targetDiagnostic) ||
                target == null)
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [targetDiagnostic]);

            // The slot selects which property of the resolved setting holds the text.
            var property = WorkflowTemplateTextSemantics.GetPropertyName(slot);
            // A missing or null property counts as the empty string. Setting "" on a slot whose
            // property is absent is therefore NoChange, not a change.
            var current = target.Setting[property]?.Value<string?>() ?? string.Empty;
            // Ordinal comparison: text that differs only in letter case is a change.
            if (string.Equals(current, text, StringComparison.Ordinal))
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.NoChange);
            // Receives both the kind and the history group id, so a grouped gesture step builds
            // its change set under the gesture's group.
            if (!WorkflowTemplateTextSemantics.TryCreatePublicChangeSet(
                    state,
                    envelope.CommandId,
                    envelope.Kind,
                    options.HistoryGroupId,
                    messageTypeId,
                    slot,
                    text,
                    out var changeSet,
                    out var nextState,
                    out var error) ||
                changeSet == null ||
                nextState == null)
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "command.templateChange.invalid",
                        string.IsNullOrWhiteSpace(error)
                            ? "The template text command did not produce a valid change."
                            : error,
                        messageTypeId,
                        target.JsonPointer + "/" + property)]);
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Ready,
                changeSet,
                nextState,
                nextState.Projection.Diagnostics);
        }
        /// <summary>
        /// Previews an MLLP setting update. The payload is parsed into a message type id and a set
        /// of changes, and MllpSettingSemantics.Build turns them into a single result with a
        /// status, change set, candidate state and diagnostic.
        /// </summary>
        private WorkflowCommandPreview PreviewUpdateMllpSetting(
            WorkflowCommandEnvelope envelope,
            WorkflowExecutionOptions options)
        {
            if (!MllpSettingSemantics.TryReadPublicPayload(
                    envelope.GetPayloadClone(),
                    out var messageTypeId,
                    out var changes))
            {
                // Parsing failure is rejected before Build runs, so Build only ever sees parsed
                // values.
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "command.payload.invalid",
                        "UpdateMllpSettingV1 payload is invalid.")]);
            }

            // Receives the raw payload JSON alongside the parsed values, plus the caller's history
            // group id.
            var result = MllpSettingSemantics.Build(
                state,
                envelope.CommandId,
                envelope.Kind,
                envelope.PayloadJson,
                options.HistoryGroupId,
                messageTypeId,
                changes);
            // Ready with a null change set or null candidate state falls to the default arm and is
            // rejected with the result's diagnostic, as is any other status.
            return result.Status switch
            {
                MllpSettingBuildStatus.Ready
                    when result.ChangeSet != null && result.CandidateState != null =>
                        CreatePreview(
                            envelope,
                            options,
                            WorkflowCommandPreviewStatus.Ready,
                            result.ChangeSet,
                            result.CandidateState,
                            result.CandidateState.Projection.Diagnostics),
                MllpSettingBuildStatus.NoChange => CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.NoChange),
                _ => CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [result.Diagnostic])
            };
        }
        /// <summary>
        /// Previews a directory/file setting update. It follows the same shape as the MLLP update:
        /// parse the payload, build through DirectoryFileSettingSemantics, then map the status.
        /// </summary>
        private WorkflowCommandPreview PreviewUpdateDirectoryFileSetting(
            WorkflowCommandEnvelope envelope,
            WorkflowExecutionOptions options)
        {
            if (!DirectoryFileSettingSemantics.TryReadPublicPayload(
                    envelope.GetPayloadClone(),
                    out var messageTypeId,
                    out var changes))
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "command.payload.invalid",
                        "UpdateDirectoryFileSettingV1 payload is invalid.")]);
            }

            // Same inputs as the MLLP builder: the current state, the envelope identity, the raw
            // payload, the history group, and the parsed message type id and changes.
            var result = DirectoryFileSettingSemantics.Build(
                state,
                envelope.CommandId,
                envelope.Kind,
                envelope.PayloadJson,
                options.HistoryGroupId,
                messageTypeId,
                changes);
            // Only Ready with both results present, or NoChange, avoids the rejecting default arm.
            return result.Status switch
            {
                DirectoryFileSettingBuildStatus.Ready
                    when result.ChangeSet != null && result.CandidateState != null =>
                        CreatePreview(
                            envelope,
                            options,
                            WorkflowCommandPreviewStatus.Ready,
                            result.ChangeSet,
                            result.CandidateState,
                            result.CandidateState.Projection.Diagnostics),
                DirectoryFileSettingBuildStatus.NoChange => CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.NoChange),
                _ => CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [result.Diagnostic])
            };
        }
        /// <summary>
        /// Previews an HTTP setting update through HttpSettingSemantics. The parse, build and
        /// status mapping match the MLLP and directory/file updates.
        /// </summary>
        private WorkflowCommandPreview PreviewUpdateHttpSetting(
            WorkflowCommandEnvelope envelope,
            WorkflowExecutionOptions options)
        {
            if (!HttpSettingSemantics.TryReadPublicPayload(
                    envelope.GetPayloadClone(),
                    out var messageTypeId,
                    out var changes))
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "command.payload.invalid",
                        "UpdateHttpSettingV1 payload is invalid.")]);
            }

            // The history group id is passed through untouched; none of these setting previews
            // check it themselves.
            var result = HttpSettingSemantics.Build(
                state,
                envelope.CommandId,
                envelope.Kind,
                envelope.PayloadJson,
                options.HistoryGroupId,
                messageTypeId,
                changes);
            // Ready with either result missing is rejected with result.Diagnostic, like any
            // unlisted status.
            return result.Status switch
            {
                HttpSettingBuildStatus.Ready
                    when result.ChangeSet != null && result.CandidateState != null =>
                        CreatePreview(
                            envelope,
                            options,
                            WorkflowCommandPreviewStatus.Ready,
                            result.ChangeSet,
                            result.CandidateState,
                            result.CandidateState.Projection.Diagnostics),
                HttpSettingBuildStatus.NoChange => CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.NoChange),
                _ => CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [result.Diagnostic])
            };
        }

        /// <summary>
        /// Previews a combined HTTP update of message type and template. The payload yields a
        /// message type id, a protocol version, a template and a message type, and all four go to
        /// one builder call, so the change comes back as a single change set.
        /// </summary>
        private WorkflowCommandPreview PreviewUpdateHttpMessageTypeAndTemplate(
            WorkflowCommandEnvelope envelope,
            WorkflowExecutionOptions options)
        {
            if (!HttpSettingSemantics.TryReadMessageTypeAndTemplatePayload(
                    envelope.GetPayloadClone(),
                    out var messageTypeId,
                    out var protocolVersion,
                    out var template,
                    out var messageType))
            {
                return CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [Diagnostic(
                        "command.payload.invalid",
                        "UpdateHttpMessageTypeAndTemplateV1 payload is invalid.")]);
            }

            // Uses the same HttpSettingBuildStatus as the plain HTTP update, so the status
            // handling below matches it.
            var result = HttpSettingSemantics.BuildMessageTypeAndTemplate(
                state,
                envelope.CommandId,
                envelope.Kind,
                envelope.PayloadJson,
                options.HistoryGroupId,
                messageTypeId,
                protocolVersion,
                template,
                messageType);
            // Same mapping as the other setting previews: Ready only with both results present,
            // NoChange without a change set, otherwise rejection with the builder's diagnostic.
            return result.Status switch
            {
                HttpSettingBuildStatus.Ready
                    when result.ChangeSet != null && result.CandidateState != null =>
                        CreatePreview(
                            envelope,
                            options,
                            WorkflowCommandPreviewStatus.Ready,
                            result.ChangeSet,
                            result.CandidateState,
                            result.CandidateState.Projection.Diagnostics),
                HttpSettingBuildStatus.NoChange => CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.NoChange),
                _ => CreatePreview(
                    envelope,
                    options,
                    WorkflowCommandPreviewStatus.Rejected,
                    diagnostics: [result.Diagnostic])
            };
        }
    }
}
