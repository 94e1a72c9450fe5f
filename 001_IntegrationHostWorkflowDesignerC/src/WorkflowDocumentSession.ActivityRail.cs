/*
 * Builds command previews for activity rail edits in a workflow document session: toggling an
 * activity's disabled flag, adding, deleting, retyping and reordering activities. Each preview
 * method checks the JSON payload and resolves settings through the session's projection. It then
 * either rejects with a Command-sourced diagnostic, reports NoChange, or produces a change set of
 * forward and inverse document operations. Ready change sets go through BuildReadyPreview, which
 * applies the forward operations atomically against the current document and editor state and
 * builds a candidate state. CreatePreview may then synchronize condition expression sources and
 * regenerate the history operations. It also commits template text gestures as one history entry
 * and provides result and payload-reading helpers.
 */
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// Previews turning one activity's Disabled flag on or off. Rejection order is payload shape,
    /// activity resolution, a malformed or true DisableNotAvailable, a malformed current Disabled
    /// value, and enabling an unsupported receiver type. After that, NoChange is returned when the
    /// requested value already holds. Otherwise it emits a single Add or Replace at the setting's
    /// Disabled pointer.
    /// </summary>
    private WorkflowCommandPreview PreviewSetDisabled(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        var payload = envelope.GetPayloadClone() as JObject;
        // Both fields must have exact JSON types: settingId must be a string that parses as a
        // GUID, and disabled must be a JSON boolean, so the string "true" or the number 1 is
        // rejected.
        if (payload is null
            || payload["settingId"] is not { Type: JTokenType.String } settingIdToken
            || !Guid.TryParse(settingIdToken.Value<string>(), out var settingId)
            || payload["disabled"] is not { Type: JTokenType.Boolean })
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.payload.invalid",
                    "SetActivityDisabledV1 payload is invalid."));
        }

        WorkflowSettingEntry? setting;
        WorkflowDiagnostic? settingDiagnostic;
        // requireChild is false here, while the move path passes true. When resolution fails, the
        // projection's own diagnostic is returned unchanged.
        if (!state.Projection.TryResolveLogicalActivity(
                settingId,
                requireChild: false,
                out setting,
                out settingDiagnostic)
            || setting is null)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                settingDiagnostic);
        }

        // An absent DisableNotAvailable means the capability is available. It is type-checked
        // before Value<bool> reads it below.
        var disableNotAvailableToken = setting.Setting["DisableNotAvailable"];
        if (disableNotAvailableToken is not null
            && disableNotAvailableToken.Type != JTokenType.Boolean)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.disabledCapability.invalid",
                    "DisableNotAvailable must be a JSON boolean.",
                    settingId,
                    setting.JsonPointer + "/DisableNotAvailable"));
        }

        // The null-conditional makes an absent token compare as not true, so only an explicit JSON
        // true blocks the command.
        if (disableNotAvailableToken?.Value<bool>() == true)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.disabledCapability.unavailable",
                    "This activity does not support enable/disable.",
                    settingId,
                    setting.JsonPointer + "/DisableNotAvailable"));
        }

        // Disabled may be absent or a JSON boolean. Any other type is rejected so that the
        // Replace's expected value below is always a boolean literal.
        var currentDisabledToken = setting.Setting["Disabled"];
        if (currentDisabledToken is not null
            && currentDisabledToken.Type != JTokenType.Boolean)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.disabledValue.invalid",
                    "Disabled must be a JSON boolean.",
                    settingId,
                    setting.JsonPointer + "/Disabled"));
        }

        // The earlier payload check guarantees this token exists and is a boolean.
        var disabled = payload["disabled"]!.Value<bool>();
        // Only enabling is blocked for the unsupported receiver type. Disabling such an activity
        // still passes through.
        if (!disabled
            && WorkflowActivityRailSemantics.IsUnsupportedWebServiceReceiverType(
                setting.TypeName))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.disabledCapability.webServiceReceiver.unsupported",
                    "The legacy WCF/Web Service Receiver cannot be enabled in this version. Change it to a supported receiver type.",
                    settingId,
                    setting.JsonPointer));
        }

        // An absent Disabled counts as enabled. For example, a setting with no Disabled property
        // and disabled=false in the payload yields NoChange, with no operation written.
        var currentDisabled = currentDisabledToken?.Value<bool>() ?? false;
        if (disabled == currentDisabled)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null);
        }

        var pointer = setting.JsonPointer + "/Disabled";
        // The replacement is the literal JSON text that is written at the pointer.
        var replacement = disabled ? "true" : "false";
        WorkflowChangeOperation forward;
        WorkflowChangeOperation inverse;
        // When the property is absent, the forward step Adds it, and the inverse Removes it while
        // expecting the value just written. Otherwise both directions are Replace, each expecting
        // the other side's value.
        if (currentDisabledToken is null)
        {
            forward = new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Add,
                pointer,
                replacement,
                null);
            inverse = new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Remove,
                pointer,
                valueJson: null,
                expectedJson: replacement);
        }
        else
        {
            // The old value is serialized compactly, for example "false", so it matches how the
            // replacement literal is written.
            var oldJson = currentDisabledToken.ToString(Formatting.None);
            forward = new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Replace,
                pointer,
                replacement,
                oldJson);
            inverse = new WorkflowChangeOperation(
                WorkflowChangeScope.Document,
                WorkflowChangeKind.Replace,
                pointer,
                oldJson,
                replacement);
        }

        // The recorded payload is rebuilt from the parsed values rather than copied from the raw
        // envelope JSON.
        var join = new JObject
        {
            ["settingId"] = settingId.ToString(),
            ["disabled"] = disabled,
        };
        var changeSet = new WorkflowChangeSet(
            envelope.CommandId,
            envelope.Kind,
            join.ToString(Formatting.None),
            disabled ? "Disable activity" : "Enable activity",
            options.HistoryGroupId,
            [forward],
            [inverse],
            [settingId],
            [pointer]);

        return BuildReadyPreview(envelope, options, changeSet);
    }

    /// <summary>
    /// Previews inserting a new activity after an anchor. Only the payload is checked here.
    /// Resolution and planning are delegated to WorkflowActivityRailSemantics, and its plan goes
    /// through BuildActivityRailPreview.
    /// </summary>
    private WorkflowCommandPreview PreviewAddActivityAfter(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        var payload = envelope.GetPayloadClone() as JObject;
        // The payload may hold 2 to 5 properties, all from the five allow-listed names, and the
        // two GUIDs are required. A present customActivitySetting must be an object, so even an
        // explicit JSON null is rejected.
        if (payload is null
            || payload.Count is < 2 or > 5
            || payload.Properties().Any(
                property => property.Name is
                    not "anchorSettingId"
                    and not "newActivitySettingId"
                    and not "activityKind"
                    and not "initialMessageType"
                    and not "customActivitySetting")
            || payload["customActivitySetting"] is { } customSettingToken
                && customSettingToken is not JObject
            || !TryReadGuid(
                payload,
                "anchorSettingId",
                required: true,
                out var anchorSettingId)
            || !TryReadGuid(
                payload,
                "newActivitySettingId",
                required: true,
                out var newActivitySettingId)
            || !anchorSettingId.HasValue
            || !newActivitySettingId.HasValue
            || !TryReadBuiltInActivityKind(payload, out var activityKind)
            || !TryReadOptionalInt(payload, "initialMessageType", out var initialMessageType))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.payload.invalid",
                    "AddActivityAfterV1 requires anchorSettingId and "
                    + "newActivitySettingId GUIDs plus optional allow-listed "
                    + "activityKind and initialMessageType values."));
        }

        // Unlike SetDisabled, the raw envelope PayloadJson is forwarded, and activityKind falls
        // back to MllpSender when omitted.
        var plan = WorkflowActivityRailSemantics.BuildAddActivityAfter(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            anchorSettingId.Value,
            newActivitySettingId.Value,
            activityKind,
            initialMessageType,
            payload["customActivitySetting"] as JObject);
        return BuildActivityRailPreview(
            envelope,
            options,
            plan);
    }

    /// <summary>
    /// When activityKind is absent, it returns true with MllpSender. A present token must be a JSON
    /// integer that fits an int and is a defined enum value. A float such as 2.0, a string, or an
    /// out-of-range integer returns false.
    /// </summary>
    private static bool TryReadBuiltInActivityKind(
        JObject payload,
        out WorkflowBuiltInActivityKind activityKind)
    {
        activityKind = WorkflowBuiltInActivityKind.MllpSender;
        var token = payload["activityKind"];
        if (token is null)
        {
            return true;
        }

        return token.Type == JTokenType.Integer
            && int.TryParse(token.ToString(), out var value)
            && Enum.IsDefined(typeof(WorkflowBuiltInActivityKind), value)
            && (activityKind = (WorkflowBuiltInActivityKind)value) is var _;
    }

    /// <summary>
    /// An absent property gives null and true. Unlike TryReadGuid, an explicit JSON null is not an
    /// integer token, so it returns false.
    /// </summary>
    private static bool TryReadOptionalInt(
        JObject payload,
        string propertyName,
        out int? value)
    {
        value = null;
        var token = payload[propertyName];
        if (token is null)
        {
            return true;
        }

        if (token.Type != JTokenType.Integer
            || !int.TryParse(token.ToString(), out var parsed))
        {
            return false;
        }

        value = parsed;
        return true;
    }

    /// <summary>
    /// Delete requires exactly one property, settingId, so any extra property rejects the payload.
    /// The rest is left to WorkflowActivityRailSemantics.
    /// </summary>
    private WorkflowCommandPreview PreviewDeleteActivity(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        var payload = envelope.GetPayloadClone() as JObject;
        if (payload is null
            || payload.Count != 1
            || !TryReadGuid(
                payload,
                "settingId",
                required: true,
                out var settingId)
            || !settingId.HasValue)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.payload.invalid",
                    "DeleteActivityV1 requires a settingId GUID."));
        }

        var plan = WorkflowActivityRailSemantics.BuildDeleteActivity(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            settingId.Value);
        return BuildActivityRailPreview(envelope, options, plan);
    }

    private WorkflowCommandPreview PreviewChangeActivityType(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        var payload = envelope.GetPayloadClone() as JObject;
        // Count 2 together with the two required names means no other properties are allowed.
        // replacementSetting must be a JSON object, and a null or array is rejected.
        if (payload is null
            || payload.Count != 2
            || !TryReadGuid(
                payload,
                "settingId",
                required: true,
                out var settingId)
            || !settingId.HasValue
            || payload["replacementSetting"] is not JObject replacementSetting)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.payload.invalid",
                    "ChangeActivityTypeV1 requires a settingId GUID and "
                    + "replacementSetting object."));
        }

        var plan = WorkflowActivityRailSemantics.BuildChangeActivityType(
            state,
            envelope.CommandId,
            envelope.Kind,
            envelope.PayloadJson,
            options.HistoryGroupId,
            settingId.Value,
            replacementSetting);
        return BuildActivityRailPreview(envelope, options, plan);
    }

    /// <summary>
    /// Converts a semantics plan into a preview. Only a Ready plan that carries a change set is
    /// applied and projected through BuildReadyPreview. Any other plan passes its status and
    /// diagnostics straight through, with no change set or candidate.
    /// </summary>
    private WorkflowCommandPreview BuildActivityRailPreview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        WorkflowActivityRailPlan plan)
    {
        if (plan.Status == WorkflowCommandPreviewStatus.Ready
            && plan.ChangeSet is not null)
        {
            return BuildReadyPreview(envelope, options, plan.ChangeSet);
        }

        return CreatePreview(
            envelope,
            options,
            plan.Status,
            null,
            null,
            plan.Diagnostics);
    }

    /// <summary>
    /// Previews reordering an activity among its siblings, before or after an anchor sibling. It
    /// rewrites the parent's whole Activities array as one Replace, and the inverse restores the
    /// original array.
    /// </summary>
    private WorkflowCommandPreview PreviewMoveActivity(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        var payload = envelope.GetPayloadClone() as JObject;
        // settingId is required, and exactly one of beforeSettingId and afterSettingId must be
        // given. An explicit JSON null counts as omitted, so both null or both set is rejected.
        if (payload is null
            || !TryReadGuid(
                payload,
                "settingId",
                required: true,
                out var settingId)
            || !TryReadGuid(
                payload,
                "beforeSettingId",
                required: false,
                out var beforeSettingId)
            || !TryReadGuid(
                payload,
                "afterSettingId",
                required: false,
                out var afterSettingId)
            || !settingId.HasValue
            || beforeSettingId.HasValue == afterSettingId.HasValue)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.payload.invalid",
                    "MoveActivityV1 requires a settingId and exactly one "
                    + "beforeSettingId or afterSettingId."));
        }

        var movedSettingId = settingId.Value;
        // The validation above guarantees exactly one of the two is present, so the null-forgiving
        // read of afterSettingId is only reached when beforeSettingId is null.
        var anchorSettingId = beforeSettingId ?? afterSettingId!.Value;
        if (!state.Projection.TryResolveLogicalActivity(
                movedSettingId,
                requireChild: true,
                out var movedSetting,
                out var movedSettingDiagnostic)
            || movedSetting is null)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                movedSettingDiagnostic);
        }

        if (!state.Projection.TryResolveLogicalActivity(
                anchorSettingId,
                requireChild: true,
                out var anchorSetting,
                out var anchorSettingDiagnostic)
            || anchorSetting is null)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                anchorSettingDiagnostic);
        }

        // This check comes after resolution, so an id that cannot be resolved is still rejected
        // even when it equals the anchor.
        if (movedSettingId == anchorSettingId)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null);
        }

        // Each id must map to a single parent reference. Without one, there is no single
        // Activities array to reorder.
        if (!state.Projection.TryGetSingleReference(
                movedSettingId,
                out var movedReference)
            || !state.Projection.TryGetSingleReference(
                anchorSettingId,
                out var anchorReference)
            || movedReference is null
            || anchorReference is null)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.move.referenceAmbiguous",
                    "The moved activity and anchor must each have one "
                    + "unambiguous parent reference.",
                    movedSettingId));
        }

        // Parents are compared by PatternIndex. A move between different parents is rejected
        // rather than translated into a remove and an insert.
        if (movedReference.Parent.PatternIndex != anchorReference.Parent.PatternIndex)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.move.crossParentNotSupported",
                    "MoveActivityV1 only reorders siblings under the same parent.",
                    movedSettingId));
        }

        // Two clones are made. before keeps the original order for the NoChange check and the
        // inverse operation, and after is mutated in place.
        var before = (JArray)movedReference.Activities.DeepClone();
        var after = (JArray)movedReference.Activities.DeepClone();
        var fromIndex = FindGuidIndex(after, movedSettingId);
        if (fromIndex < 0)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.move.sourceMissing",
                    "The source reference no longer exists.",
                    movedSettingId));
        }

        var token = after[fromIndex];
        // The moved entry is removed before the anchor is located, so anchorIndex refers to
        // positions in the shortened array. For example, moving A after C in [A,B,C] removes A to
        // give [B,C], finds C at 1, and inserts at 2, giving [B,C,A].
        after.RemoveAt(fromIndex);
        var anchorIndex = FindGuidIndex(after, anchorSettingId);
        if (anchorIndex < 0)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.move.anchorMissing",
                    "The anchor reference no longer exists.",
                    anchorSettingId));
        }

        // For a before move, the entry is inserted at the anchor's index. For example, moving C
        // before B in [A,B,C] gives [A,B], finds B at 1, and inserts at 1, giving [A,C,B].
        var insertIndex = beforeSettingId.HasValue ? anchorIndex : anchorIndex + 1;
        after.Insert(insertIndex, token);
        // A move that lands in the same place, such as A before B in [A,B,C], reproduces the
        // original array and is reported as NoChange.
        if (JToken.DeepEquals(before, after))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.NoChange,
                null,
                null);
        }

        // The whole array is replaced rather than moved by index. Each direction expects the
        // other's serialized array, so the apply fails if the stored array has changed.
        var pointer = movedReference.Parent.JsonPointer + "/Activities";
        var oldJson = before.ToString(Formatting.None);
        var newJson = after.ToString(Formatting.None);
        var forward = new WorkflowChangeOperation(
            WorkflowChangeScope.Document,
            WorkflowChangeKind.Replace,
            pointer,
            newJson,
            oldJson);
        var inverse = new WorkflowChangeOperation(
            WorkflowChangeScope.Document,
            WorkflowChangeKind.Replace,
            pointer,
            oldJson,
            newJson);
        // The affected ids are the moved activity, the anchor, and the parent setting when the
        // parent has a SettingId.
        var affected = new List<Guid> { movedSettingId, anchorSettingId };
        if (movedReference.Parent.SettingId is Guid parentId)
        {
            affected.Add(parentId);
        }

        // The unused side of before and after is written as JSON null in the recorded payload.
        var join = new JObject
        {
            ["settingId"] = movedSettingId.ToString(),
            ["beforeSettingId"] = beforeSettingId?.ToString(),
            ["afterSettingId"] = afterSettingId?.ToString(),
        };

        var changeSet = new WorkflowChangeSet(
            envelope.CommandId,
            envelope.Kind,
            join.ToString(Formatting.None),
            beforeSettingId.HasValue
                ? "Move activity before sibling"
                : "Move activity after sibling",
            options.HistoryGroupId,
            [forward],
            [inverse],
            affected,
            [pointer]);

        return BuildReadyPreview(envelope, options, changeSet);
    }

    /// <summary>
    /// Applies the forward operations atomically to the current document and editor state. On
    /// failure it rejects with the applier's error text. On success it builds a candidate state and
    /// returns a Ready preview that carries the candidate projection's diagnostics.
    /// </summary>
    private WorkflowCommandPreview BuildReadyPreview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        WorkflowChangeSet changeSet)
    {
        if (!WorkflowChangeSetApplier.TryApplyAtomically(
                state.Document,
                state.EditorState,
                changeSet.ForwardOperations,
                out var candidateDocument,
                out var candidateEditorState,
                out var applyError))
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic("command.changeSet.invalid", applyError));
        }

        // Any exception thrown while building the candidate state is caught and turned into a
        // command.preview.failed rejection instead of escaping the preview.
        try
        {
            var candidate = WorkflowDocumentState.Create(
                candidateDocument,
                candidateEditorState);

            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Ready,
                changeSet,
                candidate,
                candidate.Projection.Diagnostics);
        }
        catch (Exception exception)
        {
            return CreatePreview(
                envelope,
                options,
                WorkflowCommandPreviewStatus.Rejected,
                null,
                null,
                Diagnostic(
                    "command.preview.failed",
                    exception.Message));
        }
    }

    /// <summary>
    /// The params overload forwards to the enumerable overload. The cast is required because an
    /// array argument would otherwise bind back to this overload and recurse forever.
    /// </summary>
    private WorkflowCommandPreview CreatePreview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        WorkflowCommandPreviewStatus status,
        WorkflowChangeSet? changeSet = null,
        WorkflowDocumentState? stateAfterPreview = null,
        params WorkflowDiagnostic[] diagnostics)
    {
        return CreatePreview(
            envelope,
            options,
            status,
            changeSet,
            stateAfterPreview,
            (IEnumerable<WorkflowDiagnostic>)diagnostics);
    }

    /// <summary>
    /// Every preview in this partial is built here. The current SessionId, version and active AI
    /// history batch id are stamped onto the result, so a preview records the session version it
    /// was computed against.
    /// </summary>
    private WorkflowCommandPreview CreatePreview(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options,
        WorkflowCommandPreviewStatus status,
        WorkflowChangeSet? changeSet,
        WorkflowDocumentState? candidate,
        IEnumerable<WorkflowDiagnostic> diagnostics)
    {
        // Ready commands other than direct condition-set mutations have their
        // condition expression sources synchronized; when that changes the
        // candidate, the history operations are regenerated from the old and
        // new documents.
        if (status == WorkflowCommandPreviewStatus.Ready
            && candidate is not null
            && changeSet is not null
            && envelope.Kind != "workflow.mutateConditionSet.v1")
        {
            try
            {
                // Synchronization edits a clone so that the candidate's document can be compared
                // to the result afterwards. The pre-command document is passed as the baseline.
                var synchronizedDocument = (JObject)candidate.Document.DeepClone();
                WorkflowConditionSetSemantics.SynchronizeDocumentEdits(
                    state.Document,
                    synchronizedDocument,
                    envelope.CommandId);

                // When synchronization changes nothing, the original change set, candidate and
                // diagnostics are kept as they are.
                if (!JToken.DeepEquals(synchronizedDocument, candidate.Document))
                {
                    candidate = WorkflowDocumentState.Create(
                        synchronizedDocument,
                        candidate.EditorState);
                    // Any InvalidOperationException raised by synchronization, validation or
                    // regeneration is turned into a conditionSet.edit.rejected result below.
                    WorkflowConditionSetSourceValidation.Validate(
                        state.Document,
                        candidate.Document);

                    // The operations are regenerated as a diff between the pre-command and
                    // synchronized documents. The new history steps therefore cover the command's
                    // own edit and the synchronized source edits in one unit.
                    var regenerated = WorkflowLegacyMutation.BuildChangeSet(
                        envelope.CommandId,
                        changeSet.Description,
                        options.HistoryGroupId,
                        state.Document,
                        state.EditorState,
                        synchronizedDocument,
                        candidate.EditorState);
                    // The affected ids are the original ones plus every candidate setting with an
                    // id that has no deep-equal setting under the same id in the pre-command
                    // projection, meaning new or changed settings. Distinct drops repeats.
                    var affected = changeSet.AffectedSettingIds
                        .Concat(candidate.Projection.Settings
                            .Where(entry => entry.SettingId.HasValue
                                && !state.Projection.Settings.Any(
                                    previous => previous.SettingId == entry.SettingId
                                        && JToken.DeepEquals(
                                            previous.Setting,
                                            entry.Setting)))
                            .Select(entry => entry.SettingId!.Value))
                        .Distinct()
                        .ToArray();
                    // The rebuilt change set records the raw envelope PayloadJson, not the payload
                    // stored in the original change set.
                    changeSet = new WorkflowChangeSet(
                        envelope.CommandId,
                        envelope.Kind,
                        envelope.PayloadJson,
                        changeSet.Description,
                        options.HistoryGroupId,
                        regenerated.ForwardOperations,
                        regenerated.InverseOperations,
                        affected,
                        regenerated.AffectedJsonPointers);
                    diagnostics = candidate.Projection.Diagnostics;
                }
            }
            catch (InvalidOperationException exception)
            {
                // Only InvalidOperationException is converted into a rejection. Other exception
                // types propagate to the caller.
                status = WorkflowCommandPreviewStatus.Rejected;
                candidate = null;
                changeSet = null;
                diagnostics = [Diagnostic(
                    "conditionSet.edit.rejected",
                    exception.Message)];
            }
        }

        return new WorkflowCommandPreview(
            SessionId,
            version,
            envelope,
            options,
            status,
            changeSet,
            candidate,
            diagnostics,
            activeAiHistoryBatch?.Lease.BatchId);
    }

    /// <summary>
    /// Commits a template text gesture as a single history unit built from the gesture's base state
    /// and the preview's candidate. The session state, history and cursor are replaced together,
    /// and the version is incremented once.
    /// </summary>
    private WorkflowOperationResult ApplyActiveTemplateTextUpdate(
        WorkflowCommandPreview preview,
        TemplateTextGestureTransaction gesture)
    {
        // The version must keep headroom of three increments. Per the diagnostic, this reserves
        // capacity for this update and a later cancel of the same gesture.
        if (version > long.MaxValue - 3)
        {
            return Result(
                WorkflowOperationStatus.Rejected,
                null,
                Diagnostic(
                    "session.version.exhausted",
                    "The document session does not have enough version capacity "
                    + "to update and still cancel this template gesture."));
        }

        WorkflowChangeSet? aggregate = null;
        var error = string.Empty;
        // A missing candidate or a failed aggregate is rejected. An empty or whitespace error
        // falls back to the generic message.
        if (preview.CandidateState is null
            || !WorkflowTemplateTextGestureHistory.TryCreateChangeSet(
                gesture.BaseState,
                preview.CandidateState,
                gesture.GestureId,
                gesture.SettingId,
                gesture.Slot,
                out aggregate,
                out error))
        {
            return Result(
                WorkflowOperationStatus.Rejected,
                null,
                Diagnostic(
                    "templateGesture.aggregate.invalid",
                    string.IsNullOrWhiteSpace(error)
                        ? "The template gesture could not produce an exact aggregate history unit."
                        : error));
        }

        // History is rebuilt from the gesture's saved base history, not from the entries currently
        // in the list.
        history.Clear();
        if (aggregate is null)
        {
            // An unchanged gesture produces no aggregate; the pre-gesture
            // session is restored.
            state = gesture.BaseState.Clone();
            history.AddRange(gesture.BaseHistory);
            historyCursor = gesture.BaseHistoryCursor;
        }
        else
        {
            state = preview.CandidateState.Clone();
            // Only base entries up to the saved cursor are kept, which drops redo entries. The
            // aggregate is then appended with the cursor at the end, and the oldest entries are
            // trimmed. For example, with a limit of 3, a full base of 3 entries grows to 4, one
            // entry is removed, and the cursor becomes 3.
            history.AddRange(gesture.BaseHistory.Take(gesture.BaseHistoryCursor));
            history.Add(aggregate);
            historyCursor = history.Count;
            while (history.Count > historyLimit)
            {
                history.RemoveAt(0);
                historyCursor--;
            }
        }

        // Both branches increment the version once, and lastHandEditVersion records the new value.
        lastHandEditVersion = ++version;
        // An unchanged gesture has no aggregate, so the preview's own change set is reported
        // instead.
        return Result(
            WorkflowOperationStatus.Applied,
            aggregate ?? preview.ChangeSet,
            state.Projection.Diagnostics);
    }

    /// <summary>
    /// As with CreatePreview, the cast routes the call to the enumerable overload instead of back
    /// to this one.
    /// </summary>
    private WorkflowOperationResult Result(
        WorkflowOperationStatus status,
        WorkflowChangeSet? changeSet = null,
        params WorkflowDiagnostic[] diagnostics)
    {
        return Result(status, changeSet, (IEnumerable<WorkflowDiagnostic>)diagnostics);
    }

    private WorkflowOperationResult Result(
        WorkflowOperationStatus status,
        WorkflowChangeSet? changeSet,
        IEnumerable<WorkflowDiagnostic> diagnostics)
    {
        // Results carry the session version current at the time they are built, after any
        // increment.
        return new WorkflowOperationResult(status, version, changeSet, diagnostics);
    }

    /// <summary>
    /// An absent property or a JSON null gives a null value and returns true only when the property
    /// is optional. A present value must be a string that parses as a GUID, so a number or object
    /// returns false.
    /// </summary>
    private static bool TryReadGuid(
        JObject payload,
        string propertyName,
        bool required,
        out Guid? value)
    {
        value = null;
        var token = payload[propertyName];
        if (token is null || token.Type == JTokenType.Null)
        {
            return !required;
        }

        if (token.Type != JTokenType.String
            || !Guid.TryParse(token.Value<string>(), out var parsed))
        {
            return false;
        }

        value = parsed;
        return true;
    }

    /// <summary>
    /// Returns the first index whose entry is a string that parses to the given GUID, or -1 when
    /// none does. Non-string entries are skipped, and matching is on the parsed value, so text
    /// formatting differences between equal GUIDs do not matter.
    /// </summary>
    private static int FindGuidIndex(JArray array, Guid value)
    {
        for (var index = 0; index < array.Count; index++)
        {
            if (array[index].Type == JTokenType.String
                && Guid.TryParse(array[index].Value<string>(), out var item)
                && item == value)
            {
                return index;
            }
        }

        return -1;
    }

    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
    {
        // Every diagnostic from this helper has Error severity and the source "Command".
        return new WorkflowDiagnostic(
            code,
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId,
            jsonPointer,
            null,
            "Command");
    }

    /// <summary>
    /// True only when an active batch exists, its lease is the same object as the given batch, the
    /// batch is owned by this session, and its disposition is still Active.
    /// </summary>
    private bool IsActiveAiHistoryBatch(WorkflowAiHistoryBatch batch)
    {
        return activeAiHistoryBatch is not null
            && ReferenceEquals(activeAiHistoryBatch.Lease, batch)
            && batch.OwnerSessionId == SessionId
            && batch.Disposition == WorkflowAiHistoryBatchDisposition.Active;
    }
}
