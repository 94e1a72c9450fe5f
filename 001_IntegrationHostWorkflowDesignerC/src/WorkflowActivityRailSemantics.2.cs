/*
 * Plans three edits to a workflow JSON document's receiver "rail": inserting an activity after an
 * anchor, deleting an activity, and switching an activity or receiver root to another type. Each
 * Build method reads `state.Projection`, the document's `WorkflowPattern` array and editor-state
 * side objects, and checks them. It then returns a plan marked Rejected with one diagnostic,
 * NoChange, or Ready with a `WorkflowChangeSet`. The change set holds forward operations and their
 * inverses in reverse order, so undo unwinds the steps in the opposite order. The shown code edits
 * only deep clones and never writes into `state`. The editor-state objects `nameModes`,
 * `activityTypeSnapshots`, `receiverTypeSnapshots`, `receiverSharedMessageSnapshots` and
 * `deletedSqlParameterRows` are keyed by the setting ID, optionally followed by "|" and a type
 * identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravaZo.WorkflowExpressions;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core
{
    /// <summary>
    /// All members are static, and the only fields are read-only name tables, so each plan depends
    /// only on its arguments.
    /// </summary>
    internal static class WorkflowActivityRailSemantics
    {
        /// <summary>
        /// These are full type names with no assembly suffix, matched case-insensitively. They are
        /// compared with root identities, which `GetTypeIdentity` strips of the suffix, so a
        /// receiver in this set can hand its message settings to another receiver in the set.
        /// </summary>
        private static readonly HashSet<string> SharedMessageReceiverTypeNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "DravaZo.Functions.Settings.Receivers.MLLPReceiverSetting",
                "DravaZo.Functions.Settings.Receivers.HttpReceiverSetting",
                "DravaZo.Functions.Settings.Receivers.DirectoryScanReceiverSetting",
                "DravaZo.Functions.Settings.Receivers.AzureServiceBusReceiverSetting"
            };

        /// <summary>
        /// These are the properties copied between shared-message receivers and stored in
        /// `receiverSharedMessageSnapshots`. A property that is absent from the source is skipped,
        /// not cleared.
        /// </summary>
        private static readonly string[] SharedReceiverMessagePropertyNames =
        {
            "MessageType",
            "MessageTypeOptions",
            "ReceivedMessageTemplate",
            "IncomingInterfaceDesign"
        };

        /// <summary>
        /// Only this constant includes the assembly suffix; the other sender names get ",
        /// DravaZoWorkflow" appended where a full type name is needed.
        /// </summary>
        private const string MllpSenderTypeName = "DravaZo.Functions.Settings.Senders.MLLPSenderSetting, DravaZoWorkflow";
        private const string HttpSenderTypeName = "DravaZo.Functions.Settings.Senders.HttpSenderSetting";
        private const string DatabaseSenderTypeName = "DravaZo.Functions.Settings.Senders.DatabaseSenderSetting";
        private const string FileWriterSenderTypeName = "DravaZo.Functions.Settings.Senders.FileWriterSenderSetting";
        private const string WebServiceSenderTypeName = "DravaZo.Functions.Settings.Senders.WebServiceSenderSetting";
        private const string DicomSenderTypeName = "DravaZo.Functions.Settings.Senders.DicomSenderSetting";
        private const string AzureServiceBusSenderTypeName = "DravaZo.Functions.Settings.Senders.AzureServiceBusSenderSetting";
        /// <summary>
        /// This name is compared through `GetFullTypeName`, so the assembly suffix is ignored. It
        /// is only used to refuse this type as a replacement.
        /// </summary>
        private const string WebServiceReceiverTypeName = "DravaZo.Functions.Settings.Receivers.WebServiceReceiverSetting";

        /// <summary>
        /// Inserts `newActivitySettingId` into the receiver root's Activities array, either right
        /// after the anchor activity or first when the anchor is the root itself. It emits three
        /// operation pairs: the new setting appended to `WorkflowPattern`, the Activities array
        /// added or replaced, and a `nameModes` entry of "auto". When `activityKind` is omitted it
        /// defaults to an MLLP sender.
        /// </summary>
        internal static WorkflowActivityRailPlan BuildAddActivityAfter(
            WorkflowDocumentState state,
            Guid commandId,
            string commandKind,
            string commandPayloadJson,
            Guid? historyGroupId,
            Guid anchorSettingId,
            Guid newActivitySettingId,
            WorkflowBuiltInActivityKind activityKind = WorkflowBuiltInActivityKind.MllpSender,
            int? initialMessageType = null,
            JObject customActivitySetting = null)
        {
            // These cheap payload checks run before any lookup. An anchor equal to the new ID
            // could never be inserted after itself.
            if (anchorSettingId == Guid.Empty || newActivitySettingId == Guid.Empty || anchorSettingId == newActivitySettingId)
            {
                return Rejected("command.addActivity.payload.invalid",
                    "AddActivityAfterV1 requires distinct, non-empty anchor and new activity IDs.");
            }

            // The message type is checked first, so a bad type is reported even when a custom
            // setting is also supplied.
            if (!IsSupportedInitialMessageType(activityKind, initialMessageType))
            {
                return Rejected("command.addActivity.messageType.invalid",
                    "The initial message type is not compatible with the selected built-in activity type.");
            }

            // A supplied custom setting is used verbatim as the new activity, so it must match
            // exactly. The kind must be `CustomActivityContainer`, with no initial message type
            // and an Id equal to the new ID. Its `$type` must be the exact container string
            // (ordinal), it needs a non-blank `CustomActivityTypeName` and an object `Parameters`,
            // and it may hold no property outside the list below.
            if (customActivitySetting != null)
            {
                Guid customId;
                if (activityKind != WorkflowBuiltInActivityKind.CustomActivityContainer ||
                    initialMessageType.HasValue ||
                    !Guid.TryParse(customActivitySetting["Id"]?.Value<string>(), out customId) ||
                    customId != newActivitySettingId ||
                    customActivitySetting["$type"]?.Value<string>() != "DravaZo.Functions.Settings.Activities.CustomActivityContainerSetting, DravaZoWorkflow" ||
                    string.IsNullOrWhiteSpace(customActivitySetting["CustomActivityTypeName"]?.Value<string>()) ||
                    !(customActivitySetting["Parameters"] is JObject) ||
                    customActivitySetting.Properties().Any(property =>
                    {
                        // The switch is case-sensitive, so a property such as "id" or "parameters"
                        // counts as unknown. Any unknown property makes Any return true and
                        // rejects the command.
                        switch (property.Name)
                        {
                            case "$type":
                            case "Id":
                            case "Name":
                            case "Version":
                            case "Disabled":
                            case "MessageTemplate":
                            case "MessageType":
                            case "CustomActivityTypeName":
                            case "CustomActivityName":
                            case "Parameters":
                            case "InboundMessageNotAvailable":
                            case "ResponseNotAvailable":
                            case "UserCanEditTemplate":
                            case "ResponseMessageType":
                            case "ResponseMessageTemplate":
                            case "DifferentResponseMessageType":
                                return false;
                            default:
                                return true;
                        }
                    }))
                {
                    return Rejected("command.addActivity.custom.invalid",
                        "An installed custom activity must use its declared defaults and the new activity identity.");
                }
            }

            WorkflowSettingEntry anchor;
            WorkflowDiagnostic anchorDiagnostic;
            // When resolution fails, the projection's own diagnostic is passed through unchanged,
            // not replaced by a generic one.
            if (!state.Projection.TryResolveLogicalActivity(anchorSettingId, false, out anchor, out anchorDiagnostic) || anchor == null)
                return Rejected(anchorDiagnostic);

            WorkflowActivityReference anchorReference = null;
            WorkflowSettingEntry targetReceiver;
            // Only two anchors are accepted: the root itself, or an activity whose single parent
            // reference is the root. An activity nested under some other parent is rejected, so
            // new items land only on the root's rail.
            if (anchor.Role == WorkflowSettingRole.RootActivity)
            {
                targetReceiver = anchor;
            }
            else if (state.Projection.TryGetSingleReference(anchorSettingId, out anchorReference) && anchorReference != null &&
                anchorReference.Parent.Role == WorkflowSettingRole.RootActivity)
            {
                targetReceiver = anchorReference.Parent;
            }
            else
            {
                return Rejected("command.addActivity.anchor.invalid",
                    "A new rail activity can only be added after the receiver root or one of its direct activities.", anchorSettingId, anchor.JsonPointer);
            }

            // The `as` cast turns both a missing `WorkflowPattern` and a non-array value into
            // null, and both are rejected.
            var workflowPattern = state.Document["WorkflowPattern"] as JArray;
            if (workflowPattern == null)
                return Rejected("command.addActivity.workflowPattern.invalid", "WorkflowPattern must be an array.", null, "/WorkflowPattern");

            // The new ID must be unused both among the pattern settings and among the editor-state
            // keys. Otherwise a leftover name mode or type snapshot would attach itself to the new
            // activity.
            if (FindSettingCount(workflowPattern, newActivitySettingId) != 0 || HasSidecarIdentity(state.EditorState, newActivitySettingId))
            {
                return Rejected("command.addActivity.id.inUse",
                    $"Setting ID '{newActivitySettingId:D}' is already in use by the document or editor state.", newActivitySettingId);
            }

            // A missing Activities property is accepted and treated as an empty list. A present
            // value that is not an array is refused.
            var activitiesToken = targetReceiver.Setting["Activities"];
            if (activitiesToken != null && !(activitiesToken is JArray))
            {
                return Rejected("command.addActivity.activities.invalid",
                    "The receiver root Activities value must be an array.", targetReceiver.SettingId,
                    targetReceiver.JsonPointer + "/Activities");
            }

            var activities = activitiesToken as JArray;
            // The insertion is done on a clone, so the document keeps its array. The clone becomes
            // the desired value of the Activities operation.
            var newActivities = (JArray)(activities == null ? new JArray() : (JArray)activities.DeepClone()).DeepClone();
            int insertionIndex;
            // For example, with Activities [A, B, C] and anchor B found at index 1, the insertion
            // index is 2, giving [A, B, new, C]. With the root as anchor the index is 0, giving
            // [new, A, B, C].
            if (anchor.Role == WorkflowSettingRole.RootActivity)
            {
                insertionIndex = 0;
            }
            else
            {
                // The anchor is looked up again in the receiver's own array, because the
                // projection's reference may not match the current JSON. Only string entries that
                // parse to the GUID count.
                var anchorIndex = FindGuidIndex(newActivities, anchorSettingId);
                if (anchorIndex < 0 || anchorReference == null)
                {
                    return Rejected("command.addActivity.anchor.missing",
                        "The anchor activity is no longer present in the receiver activity order.", anchorSettingId,
                        targetReceiver.JsonPointer + "/Activities");
                }
                insertionIndex = anchorIndex + 1;
            }
            // The ID is stored in "D" form (hyphenated, no braces), the same form used for
            // editor-state keys.
            newActivities.Insert(insertionIndex, newActivitySettingId.ToString("D"));

            var receiverId = targetReceiver.SettingId.Value;
            // A custom setting is cloned as supplied. Otherwise a built-in default is created with
            // its message template pointing at the receiver root.
            var newSetting = customActivitySetting != null
                ? (JObject)customActivitySetting.DeepClone()
                : CreateDefaultBuiltInActivity(workflowPattern, receiverId, newActivitySettingId, activityKind, initialMessageType);
            var forward = new List<WorkflowChangeOperation>();
            var inverse = new List<WorkflowChangeOperation>();
            var affectedPointers = new List<string>();
            // The pointer index equals the current count, so the add targets the slot after the
            // last item. For example, with 4 settings the pointer is /WorkflowPattern/4.
            AddDocumentArrayItem("/WorkflowPattern/" + workflowPattern.Count, newSetting, forward, inverse, affectedPointers);

            string activitiesPointer = targetReceiver.JsonPointer + "/Activities";
            // Passing the original token means a missing Activities becomes an Add operation and
            // an existing one becomes a Replace.
            SetProperty(WorkflowChangeScope.Document, activitiesPointer, activitiesToken, newActivities,
                forward, inverse, affectedPointers);

            // The editor state must hold a `nameModes` object at this point. The cast yields null
            // otherwise, and the Property call below would then fail.
            var nameModes = (JObject)state.EditorState["nameModes"];
            var newPointer = "/nameModes/" + EncodePointerSegment(newActivitySettingId.ToString("D"));
            // The earlier check already refused any case-insensitive match of this key, so the
            // lookup finds nothing here and `SetProperty` emits an Add of "auto".
            SetProperty(WorkflowChangeScope.EditorState, newPointer, nameModes.Property(newActivitySettingId.ToString("D"), StringComparison.Ordinal)?.Value,
                new JValue("auto"), forward, inverse, affectedPointers);

            var activityLabel = GetBuiltInActivityLabel(activityKind);
            // The inverse list is reversed so undo removes the name mode first, then restores
            // Activities, then removes the appended setting. When the root is the anchor,
            // `receiverId` and `anchorSettingId` are the same ID, listed twice.
            var changeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                commandPayloadJson,
                "Add " + activityLabel + " activity",
                historyGroupId,
                forward,
                inverse.AsEnumerable().Reverse(),
                new[] { receiverId, anchorSettingId, newActivitySettingId },
                affectedPointers);
            return Ready(changeSet);
        }

        /// <summary>
        /// Removes an activity in up to three parts. Its ID is dropped from the parent's Activities
        /// array, its setting is removed from `WorkflowPattern`, and every editor-state entry keyed
        /// to its ID is removed. The parent need not be the receiver root, unlike the anchor in the
        /// add command.
        /// </summary>
        internal static WorkflowActivityRailPlan BuildDeleteActivity(
            WorkflowDocumentState state,
            Guid commandId,
            string commandKind,
            string commandPayloadJson,
            Guid? historyGroupId,
            Guid settingId)
        {
            if (settingId == Guid.Empty)
            {
                return Rejected("command.deleteActivity.payload.invalid",
                    "DeleteActivityV1 requires a non-empty setting ID.");
            }

            WorkflowSettingEntry activity;
            WorkflowDiagnostic activityDiagnostic;
            if (!state.Projection.TryResolveLogicalActivity(settingId, true, out activity, out activityDiagnostic) || activity == null)
                return Rejected(activityDiagnostic);

            WorkflowActivityReference reference;
            // Deletion needs exactly the one parent reference that `TryGetSingleReference` yields.
            // Without it there is no single Activities array to edit.
            if (!state.Projection.TryGetSingleReference(settingId, out reference) || reference == null)
            {
                return Rejected("command.deleteActivity.referenceAmbiguous",
                    "The deleted activity must have one unambiguous parent reference.", settingId, activity.JsonPointer);
            }

            var workflowPattern = state.Document["WorkflowPattern"] as JArray;
            // The projection's index may be stale, so the method confirms the index is in range
            // and points at an object. The pattern match also captures that object as the value
            // the inverse will restore.
            if (workflowPattern == null || activity.PatternIndex < 0 || activity.PatternIndex >= workflowPattern.Count ||
                !(workflowPattern[activity.PatternIndex] is JObject originalSetting))
            {
                return Rejected("command.deleteActivity.setting.invalid",
                    "The activity setting is no longer at its indexed WorkflowPattern location.", settingId, activity.JsonPointer);
            }

            // The parent's array is cloned, so the projection's token is untouched. The clone is
            // edited and used as the desired value.
            var newActivities = (JArray)((JArray)reference.Activities.DeepClone()).DeepClone();
            var referenceIndex = FindGuidIndex(newActivities, settingId);
            if (referenceIndex < 0)
                return Rejected("command.deleteActivity.referenceMissing",
                    "The activity reference is no longer present in its parent Activities array.", settingId, reference.JsonPointer);
            // Only the first matching entry is removed, because `FindGuidIndex` stops at the first
            // hit.
            newActivities.RemoveAt(referenceIndex);

            var forward = new List<WorkflowChangeOperation>();
            var inverse = new List<WorkflowChangeOperation>();
            var affectedPointers = new List<string>();
            // The pointer is built from the parent's pointer plus "/Activities", the property
            // whose value is replaced.
            string activitiesPointer = reference.Parent.JsonPointer + "/Activities";
            SetProperty(WorkflowChangeScope.Document, activitiesPointer, reference.Activities, newActivities,
                forward, inverse, affectedPointers);
            // The Activities edit is recorded before the setting removal. The reversed inverse
            // therefore re-adds the setting before restoring Activities. The item that followed
            // the removed setting, or null when it was last, is serialized into the inverse Add.
            RemoveArrayItem(activity.JsonPointer, originalSetting,
                activity.PatternIndex + 1 < workflowPattern.Count ? workflowPattern[activity.PatternIndex + 1] : null,
                forward, inverse, affectedPointers);

            // Every owned side entry is removed, including the `nameModes` key and every snapshot
            // or row key whose first "|" segment is this ID. Each pointer is built from the
            // escaped container name and the escaped property name.
            foreach (var sidecar in EnumerateOwnedSidecarProperties(state.EditorState, settingId))
            {
                string sidecarPointer = "/" + EncodePointerSegment(sidecar.objectName) + "/" + EncodePointerSegment(sidecar.property.Name);
                RemovePropertyOrArrayItem(WorkflowChangeScope.EditorState, sidecarPointer, sidecar.property.Value, forward, inverse, affectedPointers);
            }

            // The parent's ID is listed only when the parent has one.
            var affectedIds = new List<Guid> { settingId };
            if (reference.Parent.SettingId.HasValue) affectedIds.Add(reference.Parent.SettingId.Value);
            var changeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                commandPayloadJson,
                "Delete activity",
                historyGroupId,
                forward,
                inverse.AsEnumerable().Reverse(),
                affectedIds,
                affectedPointers);
            return Ready(changeSet);
        }

        /// <summary>
        /// Replaces a receiver root or ordinary activity with a setting of another type while
        /// keeping its identity. Id, Version and Disabled carry over, as do the structural arrays
        /// and the name intent. The outgoing setting is stored as a snapshot keyed by ID and type
        /// identity. A later switch back to that identity reuses the snapshot instead of the
        /// payload, so earlier configuration comes back.
        /// </summary>
        internal static WorkflowActivityRailPlan BuildChangeActivityType(
            WorkflowDocumentState state,
            Guid commandId,
            string commandKind,
            string commandPayloadJson,
            Guid? historyGroupId,
            Guid settingId,
            JObject replacementPayload)
        {
            // Only the ID is checked here. The payload's shape is checked by `TryReadTypeName` and
            // `TryValidateReplacementId` below.
            if (settingId == Guid.Empty)
            {
                return Rejected("command.changeActivityType.payload.invalid",
                    "ChangeActivityTypeV1 requires a non-empty setting ID and replacement setting object.");
            }

            WorkflowSettingEntry current;
            WorkflowDiagnostic currentDiagnostic;
            if (!state.Projection.TryResolveLogicalActivity(settingId, false, out current, out currentDiagnostic) || current == null)
                return Rejected(currentDiagnostic);

            bool isRoot = current.Role == WorkflowSettingRole.RootActivity;
            // Any role other than `RootActivity` or `ChildActivity` is refused.
            if (!isRoot && current.Role != WorkflowSettingRole.ChildActivity)
            {
                return Rejected("command.changeActivityType.target.invalid",
                    "Only the receiver root or an ordinary activity can change type.", settingId, current.JsonPointer);
            }

            string replacementTypeName;
            if (!TryReadTypeName(replacementPayload, out replacementTypeName))
            {
                return Rejected("command.changeActivityType.replacementType.invalid",
                    "The replacement setting must contain a non-empty $type string.", settingId);
            }

            // This check runs before the generic role check, so this type gets its own diagnostic
            // even though it is also a receiver type.
            if (IsUnsupportedWebServiceReceiverType(replacementTypeName))
            {
                return Rejected("command.changeActivityType.webServiceReceiver.unsupported",
                    "The legacy WCF/Web Service Receiver cannot be used as a replacement activity type. Change an existing legacy receiver to a supported receiver instead.",
                    settingId, current.JsonPointer);
            }

            // Support types are never accepted. A root may only become a type whose full name
            // contains ".Receivers.". A child may only become a ".Senders." or ".Activities." type
            // that is not a receiver. For example, a child switched to
            // "X.Receivers.HttpReceiverSetting" is refused.
            bool replacementIsReceiver = IsReceiverType(replacementTypeName);
            if (IsSupportType(replacementTypeName) ||
                (isRoot && !replacementIsReceiver) ||
                (!isRoot && (replacementIsReceiver || !IsOrdinaryActivityType(replacementTypeName))))
            {
                return Rejected("command.changeActivityType.role.invalid",
                    isRoot ? "The receiver root can only be changed to another receiver type." : "An ordinary activity can only be changed to a sender or activity type.",
                    settingId, current.JsonPointer);
            }

            WorkflowDiagnostic identityDiagnostic;
            // The payload may omit Id, or carry a string that parses to this same GUID. Any other
            // value is refused.
            if (!TryValidateReplacementId(replacementPayload, settingId, out identityDiagnostic))
                return Rejected(identityDiagnostic);

            // Identities are compared case-insensitively. A root whose `$type` differs only in the
            // assembly suffix has the same identity, so the plan reports NoChange.
            string currentIdentity = GetTypeIdentity(current.Setting, isRoot);
            string targetIdentity = GetTypeIdentity(replacementPayload, isRoot);
            if (string.IsNullOrWhiteSpace(currentIdentity) || string.IsNullOrWhiteSpace(targetIdentity))
                return Rejected("command.changeActivityType.identity.invalid",
                    "The current and replacement activity types must have stable type identities.", settingId, current.JsonPointer);

            if (string.Equals(currentIdentity, targetIdentity, StringComparison.OrdinalIgnoreCase))
                return NoChange();

            // The snapshot container depends on the role. The cast assumes the editor state holds
            // that object.
            string snapshotObjectName = isRoot ? "receiverTypeSnapshots" : "activityTypeSnapshots";
            var snapshotObject = (JObject)state.EditorState[snapshotObjectName];
            string replacementSnapshotKey = BuildSnapshotKey(settingId, targetIdentity);
            string currentSnapshotKey = BuildSnapshotKey(settingId, currentIdentity);

            // A remembered snapshot for the target identity takes precedence over the payload. The
            // payload is still consulted below for its name mode.
            JProperty rememberedProperty = snapshotObject.Property(replacementSnapshotKey, StringComparison.OrdinalIgnoreCase);
            JObject effectiveReplacement;
            if (rememberedProperty == null)
            {
                effectiveReplacement = (JObject)replacementPayload.DeepClone();
            }
            else
            {
                var remembered = rememberedProperty.Value as JObject;
                WorkflowDiagnostic rememberedIdentityDiagnostic;
                // A remembered snapshot is reused only when it is an object with the same identity
                // and a compatible Id. Otherwise the command is refused, with a pointer to that
                // snapshot entry.
                if (remembered == null ||
                    !string.Equals(GetTypeIdentity(remembered, isRoot), targetIdentity, StringComparison.OrdinalIgnoreCase) ||
                    !TryValidateReplacementId(remembered, settingId, out rememberedIdentityDiagnostic))
                {
                    return Rejected("command.changeActivityType.snapshot.invalid",
                        "The remembered target-type snapshot is malformed or has a mismatched identity.", settingId,
                        "/" + snapshotObjectName + "/" + EncodePointerSegment(rememberedProperty.Name));
                }
                effectiveReplacement = (JObject)remembered.DeepClone();
            }

            // This applies only to a first-time switch of a root to a shared-message receiver. The
            // four message properties come from the current setting when it is also a shared type.
            // Otherwise they come from the last shared snapshot stored for this ID, and when there
            // is none the payload's own values stand.
            if (isRoot && rememberedProperty == null && IsSharedMessageReceiverType(targetIdentity))
            {
                var sharedSource = IsSharedMessageReceiverType(currentIdentity)
                    ? current.Setting
                    : GetSharedReceiverMessageSnapshot(state.EditorState, settingId);
                if (sharedSource != null)
                    ApplySharedReceiverMessageSnapshot(sharedSource, effectiveReplacement);
            }

            string nameMode;
            WorkflowDiagnostic nameModeDiagnostic;
            // The name mode is resolved before merging, because it decides below how Name is set.
            if (!TryReadPreparedNameMode(state.EditorState, current.Setting, replacementPayload, settingId,
                out nameMode, out nameModeDiagnostic))
            {
                return Rejected(nameModeDiagnostic);
            }

            // The projected replacement is laid over a clone of the current setting, so properties
            // it does not set survive. For example, current {Server:"a", Port:1} merged with
            // {Server:"b"} gives {Server:"b", Port:1}.
            var merged = WorkflowJsonSemantics.BuildSaveProjection(effectiveReplacement);
            var target = MergeSettingsNonDestructively(current.Setting, merged);
            // For a built-in sender target, the message and response keys are taken from the
            // projection only where the target type owns them. The rest are removed, so values
            // left over from the old type do not linger.
            ApplyBuiltInSenderMessageState(target, merged, targetIdentity);
            // Id is always forced to the stable ID. Version and Disabled are copied from the
            // current setting only when it has them, otherwise the projection's values remain.
            target["Id"] = settingId.ToString("D");
            if (current.Setting["Version"] != null) target["Version"] = current.Setting["Version"].DeepClone();
            if (current.Setting["Disabled"] != null) target["Disabled"] = current.Setting["Disabled"].DeepClone();
            // Structural properties mirror the current setting exactly. They are copied when
            // present and removed when absent, so a replacement cannot add or alter them.
            PreserveStructuralProperty(current.Setting, target, "Activities");
            PreserveStructuralProperty(current.Setting, target, "Filters");
            PreserveStructuralProperty(current.Setting, target, "Transformers");
            PreserveStructuralProperty(current.Setting, target, "VariableTransformers");
            if (isRoot)
            {
                PreserveStructuralProperty(current.Setting, target, "WorkflowPatternName");
                PreserveStructuralProperty(current.Setting, target, "LastModified");
            }
            // In "auto" mode Name is cleared. Otherwise the replacement's Name wins, falling back
            // to the current Name.
            if (string.Equals(nameMode, "auto", StringComparison.Ordinal)) target["Name"] = string.Empty;
            else if (merged["Name"] != null) target["Name"] = merged["Name"].DeepClone();
            else if (current.Setting["Name"] != null) target["Name"] = current.Setting["Name"].DeepClone();

            // The merge can carry over current properties that `GetTypeIdentity` reads, such as
            // `CustomActivityTypeName` when the projection lacks it. The identity is therefore
            // computed again on the final object.
            var effectiveIdentity = GetTypeIdentity(target, isRoot);
            if (!string.Equals(effectiveIdentity, targetIdentity, StringComparison.OrdinalIgnoreCase))
            {
                return Rejected("command.changeActivityType.replacementType.mismatch",
                    "The effective replacement type does not match the requested replacement type.", settingId, current.JsonPointer + "/$type");
            }
            // A receiver root must keep its Activities array. Because Activities mirrors the
            // current setting, this fails when the current root has no such array.
            if (isRoot && !(target["Activities"] is JArray))
            {
                return Rejected("command.changeActivityType.activities.invalid",
                    "A receiver replacement must preserve the root Activities array.", settingId, current.JsonPointer + "/Activities");
            }

            var forward = new List<WorkflowChangeOperation>();
            var inverse = new List<WorkflowChangeOperation>();
            var affectedPointers = new List<string>();
            // The whole setting is replaced at its own pointer in one operation pair.
            SetProperty(WorkflowChangeScope.Document, current.JsonPointer, current.Setting, target,
                forward, inverse, affectedPointers);

            // The outgoing setting is stored under "ID|current identity". An existing key's
            // spelling is reused, since lookup is case-insensitive, which lets a later switch back
            // find it by the lookup for the target snapshot.
            var currentSnapshotProperty = snapshotObject.Property(currentSnapshotKey, StringComparison.OrdinalIgnoreCase);
            string currentSnapshotPointer = "/" + snapshotObjectName + "/" + EncodePointerSegment(
                currentSnapshotProperty?.Name ?? currentSnapshotKey);
            SetProperty(WorkflowChangeScope.EditorState, currentSnapshotPointer, currentSnapshotProperty?.Value,
                current.Setting, forward, inverse, affectedPointers);

            // Leaving a shared-message receiver stores its message properties under the bare ID. A
            // later switch to another shared type without its own snapshot can then take them from
            // there.
            if (isRoot && IsSharedMessageReceiverType(currentIdentity))
            {
                var sharedSnapshots = (JObject)state.EditorState["receiverSharedMessageSnapshots"];
                string sharedSnapshotKey = settingId.ToString("D");
                var sharedProperty = sharedSnapshots.Property(sharedSnapshotKey, StringComparison.OrdinalIgnoreCase);
                string sharedPointer = "/receiverSharedMessageSnapshots/" + EncodePointerSegment(sharedProperty?.Name ?? sharedSnapshotKey);
                SetProperty(WorkflowChangeScope.EditorState, sharedPointer, sharedProperty?.Value,
                    CreateSharedReceiverMessageSnapshot(current.Setting), forward, inverse, affectedPointers);
            }

            // The resolved mode is recorded. `SetProperty` adds it when the key is missing,
            // replaces it when it differs, and emits nothing when it already matches.
            var nameModes = (JObject)state.EditorState["nameModes"];
            var settingKey = settingId.ToString("D");
            var nameModeProperty = nameModes.Property(settingKey, StringComparison.Ordinal);
            string nameModePointer = "/nameModes/" + EncodePointerSegment(settingKey);
            SetProperty(WorkflowChangeScope.EditorState, nameModePointer, nameModeProperty?.Value,
                new JValue(nameMode), forward, inverse, affectedPointers);

            var changeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                commandPayloadJson,
                isRoot ? "Change receiver type" : "Change activity type",
                historyGroupId,
                forward,
                inverse.AsEnumerable().Reverse(),
                new[] { settingId },
                affectedPointers);
            return Ready(changeSet);
        }

        /// <summary>
        /// Matching is case-insensitive through the set's comparer. Callers pass suffix-free root
        /// identities.
        /// </summary>
        private static bool IsSharedMessageReceiverType(string typeIdentity)
        {
            return SharedMessageReceiverTypeNames.Contains(typeIdentity);
        }

        /// <summary>
        /// Returns null when the container is missing, the key is absent, or the entry is not an
        /// object. The key lookup ignores case.
        /// </summary>
        private static JObject GetSharedReceiverMessageSnapshot(JObject editorState, Guid settingId)
        {
            var sharedSnapshots = editorState["receiverSharedMessageSnapshots"] as JObject;
            return sharedSnapshots?.Property(settingId.ToString("D"), StringComparison.OrdinalIgnoreCase)?.Value as JObject;
        }

        /// <summary>
        /// Only properties present on the source are cloned. Absent ones leave the target's
        /// existing value in place.
        /// </summary>
        private static void ApplySharedReceiverMessageSnapshot(JObject source, JObject target)
        {
            foreach (string propertyName in SharedReceiverMessagePropertyNames)
            {
                JToken value = source[propertyName];
                if (value != null)
                    target[propertyName] = value.DeepClone();
            }
        }

        /// <summary>
        /// The snapshot holds just the message properties found on the setting, and may be empty.
        /// </summary>
        private static JObject CreateSharedReceiverMessageSnapshot(JObject setting)
        {
            var snapshot = new JObject();
            ApplySharedReceiverMessageSnapshot(setting, snapshot);
            return snapshot;
        }

        /// <summary>
        /// Builds a new built-in activity. The common fields come first: a version taken from the
        /// document, an empty Name, enabled, message type 1, and a template of the form "${&lt;root
        /// id&gt; inbound}". Kind-specific defaults follow, and some of them replace the common
        /// template or message type. A supplied initial message type is applied last.
        /// </summary>
        private static JObject CreateDefaultBuiltInActivity(
            JArray workflowPattern,
            Guid rootId,
            Guid settingId,
            WorkflowBuiltInActivityKind activityKind,
            int? initialMessageType)
        {
            // The new setting takes the highest version already in the pattern, so it matches its
            // neighbours.
            int documentVersion = GetDocumentVersion(workflowPattern);
            var setting = new JObject
            {
                ["$type"] = GetBuiltInActivityTypeName(activityKind),
                ["Id"] = settingId.ToString("D"),
                ["Name"] = string.Empty,
                ["Version"] = documentVersion,
                ["Disabled"] = false,
                ["MessageTemplate"] = "${" + rootId.ToString("D") + " inbound}",
                ["MessageType"] = 1
            };

            // Some kinds override the common fields. For example, `DatabaseSender` empties
            // `MessageTemplate` and sets `MessageType` 6, and `WebServiceSender` sets 4.
            switch (activityKind)
            {
                case WorkflowBuiltInActivityKind.MllpSender:
                    setting["Server"] = "127.0.0.1";
                    setting["Port"] = 22222;
                    // The frame markers are arrays of one-character strings: one start marker and
                    // two end markers.
                    setting["FrameStart"] = new JArray("\x0B");
                    setting["FrameEnd"] = new JArray("\x1C", "\r");
                    setting["TimeoutSeconds"] = 5;
                    setting["AuthenticationCertificateThumbprint"] = string.Empty;
                    setting["Encoding"] = "utf-8";
                    setting["ResponseMessageTemplate"] = string.Empty;
                    setting["WaitForResponse"] = true;
                    setting["UseResponse"] = false;
                    break;
                case WorkflowBuiltInActivityKind.HttpSender:
                    setting["Server"] = string.Empty;
                    setting["Method"] = 0;
                    setting["ContentType"] = "text/plain";
                    setting["Authentication"] = false;
                    setting["AuthenticationMode"] = 0;
                    setting["UserName"] = string.Empty;
                    setting["Password"] = string.Empty;
                    setting["OAuthSettings"] = new JObject
                    {
                        ["GrantType"] = 0,
                        ["TokenEndpoint"] = string.Empty,
                        ["ClientId"] = string.Empty,
                        ["ClientSecret"] = string.Empty,
                        ["Scope"] = string.Empty,
                        ["ResourceOrAudience"] = string.Empty,
                        ["ResourceParameterType"] = 0,
                        ["ClientAuthenticationStyle"] = 0,
                        ["ExpirySkewSeconds"] = 60
                    };
                    setting["UseAuthenticationCertificate"] = false;
                    setting["AuthenticationCertificateThumbprint"] = string.Empty;
                    setting["PreAuthenticate"] = false;
                    setting["UseProxy"] = 0;
                    setting["ProxyAddress"] = string.Empty;
                    setting["ProxyUserName"] = string.Empty;
                    setting["ProxyPassword"] = string.Empty;
                    setting["TimeoutSeconds"] = 30;
                    setting["UseDefaultCredentials"] = false;
                    setting["Headers"] = new JArray();
                    setting["Encoding"] = "utf-8";
                    setting["ResponseMessageTemplate"] = string.Empty;
                    setting["WaitForResponse"] = true;
                    break;
                case WorkflowBuiltInActivityKind.DatabaseSender:
                    setting["ConnectionString"] = string.Empty;
                    setting["MessageTemplate"] = string.Empty;
                    setting["MessageType"] = 6;
                    setting["ResponseMessageTemplate"] = string.Empty;
                    setting["ResponseMessageType"] = 5;
                    setting["ResponseNotAvailable"] = true;
                    setting["DifferentResponseMessageType"] = true;
                    setting["InboundMessageNotAvailable"] = true;
                    setting["DataProvider"] = 0;
                    setting["Parameters"] = new JArray();
                    break;
                case WorkflowBuiltInActivityKind.FileWriter:
                    setting["FilePathToWrite"] = string.Empty;
                    setting["MoveIntoDirectoryOnComplete"] = false;
                    setting["DirectoryToMoveInto"] = @"C:\";
                    setting["MaxRecordsPerFile"] = 5000;
                    // Only these two initial types give a file writer `MessageTypeOptions`. Type 5
                    // gets the CSV option with a "," delimiter and type 13 the text option, both
                    // with an empty, disabled header.
                    if (initialMessageType == 5 ||
                        initialMessageType == 13)
                    {
                        setting["MessageTypeOptions"] = new JObject
                        {
                            ["$type"] = initialMessageType == 13
                                ? "DravaZo.Workflow.MessageTypeOptions.TextMessageTypeOption, DravaZoWorkflow"
                                : "DravaZo.Workflow.MessageTypeOptions.CSVMessageTypeOption, DravaZoWorkflow",
                            ["Header"] = string.Empty,
                            ["HasHeader"] = false
                        };
                        if (initialMessageType == 5)
                            ((JObject)setting["MessageTypeOptions"])["Delimiter"] = ",";
                    }
                    break;
                case WorkflowBuiltInActivityKind.DicomSender:
                    setting["RemoteHost"] = "127.0.0.1";
                    setting["RemotePort"] = 104;
                    setting["OurAET"] = "DRAVAZO_SCU";
                    setting["RemoteAET"] = "ANY_SCP";
                    setting["TimeoutSeconds"] = 30;
                    setting["MessageType"] = 16;
                    break;
                case WorkflowBuiltInActivityKind.WebServiceSender:
                    setting["MessageTemplate"] = string.Empty;
                    setting["MessageType"] = 4;
                    setting["Server"] = string.Empty;
                    setting["Wsdl"] = string.Empty;
                    setting["ServiceName"] = string.Empty;
                    setting["Action"] = string.Empty;
                    setting["UserName"] = string.Empty;
                    setting["Password"] = string.Empty;
                    setting["AuthenticationCertificateThumbprint"] = string.Empty;
                    setting["ProxyAddress"] = string.Empty;
                    setting["ProxyUserName"] = string.Empty;
                    setting["ProxyPassword"] = string.Empty;
                    setting["UseSoap12"] = false;
                    setting["PassAuthenticationInSoapHeader"] = false;
                    setting["ManualConfiguration"] = false;
                    setting["Authentication"] = false;
                    setting["UseAuthenticationCertificate"] = false;
                    setting["PreAuthenticate"] = false;
                    setting["UseDefaultCredentials"] = false;
                    setting["DifferentResponseMessageType"] = false;
                    setting["ResponseMessageType"] = 4;
                    setting["WaitForResponse"] = true;
                    setting["TimeoutSeconds"] = 30;
                    setting["UseProxy"] = 0;
                    setting["ResponseMessageTemplate"] = string.Empty;
                    break;
                case WorkflowBuiltInActivityKind.AzureServiceBusSender:
                    setting["ConnectionString"] = string.Empty;
                    setting["TargetType"] = 0;
                    setting["EntityName"] = string.Empty;
                    setting["ContentType"] = "text/plain";
                    setting["Encoding"] = "utf-8";
                    setting["Subject"] = string.Empty;
                    setting["MessageId"] = string.Empty;
                    setting["CorrelationId"] = string.Empty;
                    setting["SessionId"] = string.Empty;
                    setting["ReplyTo"] = string.Empty;
                    setting["ReplyToSessionId"] = string.Empty;
                    setting["To"] = string.Empty;
                    setting["ApplicationProperties"] = new JArray();
                    break;
                case WorkflowBuiltInActivityKind.CodeActivity:
                    setting["Code"] = string.Empty;
                    setting["VariableNames"] = new JArray();
                    setting["UseResponse"] = false;
                    setting["ResponseMessageTemplate"] = string.Empty;
                    setting["ResponseNotAvailable"] = true;
                    break;
                case WorkflowBuiltInActivityKind.CustomActivityContainer:
                    setting["CustomActivityTypeName"] = string.Empty;
                    setting["CustomActivityName"] = string.Empty;
                    setting["Parameters"] = new JObject();
                    setting["ResponseMessageTemplate"] = string.Empty;
                    setting["ResponseNotAvailable"] = true;
                    // This overrides the common Disabled=false, so a new custom container starts
                    // disabled.
                    setting["Disabled"] = true;
                    break;
                default:
                    // An unlisted kind throws instead of producing a rejection plan.
                    throw new ArgumentOutOfRangeException(nameof(activityKind));
            }

            // This runs after the kind defaults, so it wins over them. For example, `DicomSender`
            // with 1 ends with `MessageType` 1 instead of 16.
            if (initialMessageType.HasValue)
            {
                setting["MessageType"] = initialMessageType.Value;
            }

            return setting;
        }

        /// <summary>
        /// Examples: null is always accepted. `DatabaseSender` with any value is refused. Values
        /// outside {1, 3, 4, 5, 11, 13, 14, 16} are refused. Value 3 passes only for `HttpSender`,
        /// so `FileWriter` with 3 is refused while `HttpSender` with 3 is accepted.
        /// </summary>
        private static bool IsSupportedInitialMessageType(
            WorkflowBuiltInActivityKind activityKind,
            int? initialMessageType)
        {
            if (!initialMessageType.HasValue)
            {
                return true;
            }

            if (activityKind == WorkflowBuiltInActivityKind.DatabaseSender ||
                (initialMessageType.Value != 1 &&
                 initialMessageType.Value != 3 &&
                 initialMessageType.Value != 4 &&
                 initialMessageType.Value != 5 &&
                 initialMessageType.Value != 11 &&
                 initialMessageType.Value != 13 &&
                 initialMessageType.Value != 14 &&
                 initialMessageType.Value != 16))
            {
                return false;
            }

            return activityKind == WorkflowBuiltInActivityKind.HttpSender ||
                   initialMessageType.Value != 3;
        }

        /// <summary>
        /// Returns the assembly-qualified name written into a new setting's `$type`. The MLLP
        /// constant already carries the suffix, so it is returned as is.
        /// </summary>
        private static string GetBuiltInActivityTypeName(WorkflowBuiltInActivityKind activityKind)
        {
            switch (activityKind)
            {
                case WorkflowBuiltInActivityKind.MllpSender:
                    return MllpSenderTypeName;
                case WorkflowBuiltInActivityKind.HttpSender:
                    return HttpSenderTypeName + ", DravaZoWorkflow";
                case WorkflowBuiltInActivityKind.DatabaseSender:
                    return DatabaseSenderTypeName + ", DravaZoWorkflow";
                case WorkflowBuiltInActivityKind.FileWriter:
                    return FileWriterSenderTypeName + ", DravaZoWorkflow";
                case WorkflowBuiltInActivityKind.DicomSender:
                    return DicomSenderTypeName + ", DravaZoWorkflow";
                case WorkflowBuiltInActivityKind.WebServiceSender:
                    return WebServiceSenderTypeName + ", DravaZoWorkflow";
                case WorkflowBuiltInActivityKind.AzureServiceBusSender:
                    return AzureServiceBusSenderTypeName + ", DravaZoWorkflow";
                case WorkflowBuiltInActivityKind.CodeActivity:
                    return "DravaZo.Functions.Settings.Senders.CodeSenderSetting, DravaZoWorkflow";
                case WorkflowBuiltInActivityKind.CustomActivityContainer:
                    return "DravaZo.Functions.Settings.Activities.CustomActivityContainerSetting, DravaZoWorkflow";
                default:
                    throw new ArgumentOutOfRangeException(nameof(activityKind));
            }
        }

        /// <summary>
        /// These labels fill the change-set description, for example "Add HTTP Sender activity".
        /// </summary>
        private static string GetBuiltInActivityLabel(WorkflowBuiltInActivityKind activityKind)
        {
            switch (activityKind)
            {
                case WorkflowBuiltInActivityKind.MllpSender:
                    return "MLLP Sender";
                case WorkflowBuiltInActivityKind.HttpSender:
                    return "HTTP Sender";
                case WorkflowBuiltInActivityKind.DatabaseSender:
                    return "Database Sender";
                case WorkflowBuiltInActivityKind.FileWriter:
                    return "File Writer";
                case WorkflowBuiltInActivityKind.DicomSender:
                    return "DICOM Sender";
                case WorkflowBuiltInActivityKind.WebServiceSender:
                    return "Web Service Sender";
                case WorkflowBuiltInActivityKind.AzureServiceBusSender:
                    return "Azure Service Bus Sender";
                case WorkflowBuiltInActivityKind.CodeActivity:
                    return "Code Activity";
                case WorkflowBuiltInActivityKind.CustomActivityContainer:
                    return "Custom Activity Container";
                default:
                    throw new ArgumentOutOfRangeException(nameof(activityKind));
            }
        }

        /// <summary>
        /// Takes the largest integer Version among the object settings. String or other tokens are
        /// skipped, as are values too large for int. For example, versions 2, "5" and 4 give 4.
        /// When no positive version is found the result is 3.
        /// </summary>
        private static int GetDocumentVersion(JArray workflowPattern)
        {
            int version = 0;
            foreach (var setting in workflowPattern.OfType<JObject>())
            {
                if (setting["Version"] != null && setting["Version"].Type == JTokenType.Integer)
                {
                    try
                    {
                        version = Math.Max(version, setting["Version"].Value<int>());
                    }
                    catch (OverflowException)
                    {
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
            return version > 0 ? version : 3;
        }

        /// <summary>
        /// The first argument is the base and the second overlays it. Both are cloned, so neither
        /// input is changed.
        /// </summary>
        private static JObject MergeSettingsNonDestructively(JObject source, JObject target)
        {
            var merged = (JObject)source.DeepClone();
            foreach (JProperty property in target.Properties())
                merged[property.Name] = property.Value.DeepClone();
            return merged;
        }

        /// <summary>
        /// Edits its first argument in place, using its second as the source of owned values. Types
        /// are compared by full name, ignoring the suffix. Any type outside the seven built-in
        /// senders, such as the code activity, a custom container or a receiver, is left untouched.
        /// </summary>
        private static void ApplyBuiltInSenderMessageState(JObject merged, JObject target, string targetIdentity)
        {
            string targetFullName = GetFullTypeName(targetIdentity);
            bool isMllpSender = string.Equals(targetFullName, GetFullTypeName(MllpSenderTypeName), StringComparison.OrdinalIgnoreCase);
            bool isHttpSender = string.Equals(targetFullName, HttpSenderTypeName, StringComparison.OrdinalIgnoreCase);
            bool isDatabaseSender = string.Equals(targetFullName, DatabaseSenderTypeName, StringComparison.OrdinalIgnoreCase);
            bool isFileWriterSender = string.Equals(targetFullName, FileWriterSenderTypeName, StringComparison.OrdinalIgnoreCase);
            bool isWebServiceSender = string.Equals(targetFullName, WebServiceSenderTypeName, StringComparison.OrdinalIgnoreCase);
            bool isDicomSender = string.Equals(targetFullName, DicomSenderTypeName, StringComparison.OrdinalIgnoreCase);
            bool isAzureServiceBusSender = string.Equals(targetFullName, AzureServiceBusSenderTypeName, StringComparison.OrdinalIgnoreCase);
            bool isBuiltInSender = isMllpSender || isHttpSender ||
                isDatabaseSender || isFileWriterSender ||
                isWebServiceSender || isDicomSender || isAzureServiceBusSender;
            if (!isBuiltInSender)
                return;

            // A built-in sender that does not own a message property must not retain a stale inherited value.
            ApplyTargetPropertyOrRemove(merged, target, "MessageType", ownedByTarget: true);
            ApplyTargetPropertyOrRemove(merged, target, "MessageTemplate", ownedByTarget: true);
            // `MessageTypeOptions` survives only for the file writer. For example, switching a
            // file writer to a DICOM sender keeps `MessageType` and `MessageTemplate` but drops
            // this and every other key listed here.
            ApplyTargetPropertyOrRemove(merged, target, "MessageTypeOptions", ownedByTarget: isFileWriterSender);
            ApplyTargetPropertyOrRemove(
                merged,
                target,
                "ResponseMessageTemplate",
                ownedByTarget: isMllpSender || isHttpSender ||
                    isDatabaseSender || isWebServiceSender);
            ApplyTargetPropertyOrRemove(merged, target, "ResponseMessageType",
                ownedByTarget: isDatabaseSender || isWebServiceSender);
            ApplyTargetPropertyOrRemove(merged, target, "DifferentResponseMessageType",
                ownedByTarget: isDatabaseSender || isWebServiceSender);
            ApplyTargetPropertyOrRemove(
                merged,
                target,
                "ResponseNotAvailable",
                ownedByTarget: isMllpSender || isHttpSender ||
                    isDatabaseSender || isWebServiceSender);
            ApplyTargetPropertyOrRemove(merged, target, "InboundMessageNotAvailable",
                ownedByTarget: isDatabaseSender);
            // This flag is removed for every built-in sender.
            ApplyTargetPropertyOrRemove(merged, target, "UserCanEditTemplate", ownedByTarget: false);
            ApplyTargetPropertyOrRemove(merged, target, "WaitForResponse",
                ownedByTarget: isMllpSender || isHttpSender || isWebServiceSender);
            ApplyTargetPropertyOrRemove(merged, target, "UseResponse", ownedByTarget: isMllpSender);
        }

        /// <summary>
        /// Lookup is ordinal. A value is copied only when the property is owned and present, and in
        /// every other case it is removed. So an owned property that is absent from the replacement
        /// is removed too, rather than inherited.
        /// </summary>
        private static void ApplyTargetPropertyOrRemove(
            JObject merged,
            JObject target,
            string propertyName,
            bool ownedByTarget)
        {
            var targetProperty = target.Property(propertyName, StringComparison.Ordinal);
            if (ownedByTarget && targetProperty != null)
            {
                merged[propertyName] = targetProperty.Value.DeepClone();
                return;
            }
            merged.Remove(propertyName);
        }

        private static void PreserveCommonProperty(JObject source, JObject target, string propertyName)
        {
            if (source[propertyName] != null)
                target[propertyName] = source[propertyName].DeepClone();
        }

        /// <summary>
        /// Unlike a plain copy, this also removes the property when the source lacks it, so
        /// presence matches the source exactly.
        /// </summary>
        private static void PreserveStructuralProperty(JObject source, JObject target, string propertyName)
        {
            var sourceProperty = source.Property(propertyName, StringComparison.Ordinal);
            if (sourceProperty == null)
                target.Remove(propertyName);
            else
                target[propertyName] = sourceProperty.Value.DeepClone();
        }

        /// <summary>
        /// Resolves the name intent in order: the stored `nameModes` value, then the replacement's
        /// `WorkflowDesignerNameMode`, then whether the current Name is blank. For example, stored
        /// "Custom" with nothing requested gives "custom". Nothing stored with "AUTO" requested
        /// gives "auto". Neither, with Name "", gives "auto". Disagreeing stored and requested
        /// modes are refused.
        /// </summary>
        private static bool TryReadPreparedNameMode(
            JObject editorState,
            JObject source,
            JObject replacement,
            Guid settingId,
            out string nameMode,
            out WorkflowDiagnostic diagnostic)
        {
            nameMode = string.Empty;
            diagnostic = null;
            string settingKey = settingId.ToString("D");
            var nameModes = editorState["nameModes"] as JObject;
            string current = nameModes?[settingKey]?.Value<string>();
            JToken replacementMode = replacement["WorkflowDesignerNameMode"];
            // A non-string token leaves `requested` null, while `replacementMode` stays non-null,
            // so it is reported as invalid.
            string requested = replacementMode?.Type == JTokenType.String ? replacementMode.Value<string>()?.ToLowerInvariant() : null;
            if (replacementMode != null && !IsNameMode(requested))
            {
                diagnostic = Diagnostic("command.changeActivityType.nameMode.invalid",
                    "WorkflowDesignerNameMode on the replacement must be 'auto' or 'custom'.", settingId);
                return false;
            }
            if (IsNameMode(current) && IsNameMode(requested) &&
                !string.Equals(current, requested, StringComparison.OrdinalIgnoreCase))
            {
                diagnostic = Diagnostic("command.changeActivityType.nameMode.mismatch",
                    "The replacement name mode does not match the current activity name intent.", settingId);
                return false;
            }
            nameMode = IsNameMode(current) ? current.ToLowerInvariant()
                : IsNameMode(requested) ? requested
                : string.IsNullOrWhiteSpace(source["Name"]?.ToString()) ? "auto" : "custom";
            return true;
        }

        /// <summary>
        /// The comparison ignores case. Null and any other text return false.
        /// </summary>
        private static bool IsNameMode(string value)
        {
            return string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "custom", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing Id is accepted, since the caller forces the stable ID afterwards. A string in
        /// any format `Guid.TryParse` accepts passes if it names the same GUID. Numbers, other
        /// GUIDs and other token kinds fail.
        /// </summary>
        private static bool TryValidateReplacementId(JObject replacement, Guid settingId, out WorkflowDiagnostic diagnostic)
        {
            diagnostic = null;
            var idToken = replacement["Id"];
            if (idToken == null)
                return true;
            Guid parsedId;
            if (idToken.Type == JTokenType.String && Guid.TryParse(idToken.Value<string>(), out parsedId) && parsedId == settingId)
                return true;
            diagnostic = Diagnostic("command.changeActivityType.id.mismatch",
                "The replacement setting ID must be missing or match the current stable setting ID.", settingId);
            return false;
        }

        /// <summary>
        /// A missing or non-string `$type` yields an empty name and false. Surrounding whitespace
        /// is trimmed.
        /// </summary>
        private static bool TryReadTypeName(JObject setting, out string typeName)
        {
            typeName = setting["$type"]?.Type == JTokenType.String ? setting["$type"].Value<string>()?.Trim() ?? string.Empty : string.Empty;
            return !string.IsNullOrWhiteSpace(typeName);
        }

        /// <summary>
        /// Root identity ignores the assembly suffix. Custom containers also include the custom
        /// type name, so two custom activities of different types count as different types, e.g.
        /// "…CustomActivityContainerSetting, DravaZoWorkflow|My.Type".
        /// </summary>
        private static string GetTypeIdentity(JObject setting, bool isRoot)
        {
            string typeName;
            if (!TryReadTypeName(setting, out typeName))
                return string.Empty;
            if (isRoot)
                return GetFullTypeName(typeName);
            // The container test is a case-insensitive substring match. When
            // `CustomActivityTypeName` is missing, the identity ends in a bare "|".
            if (typeName.Contains("CustomActivityContainerSetting", StringComparison.OrdinalIgnoreCase))
                return typeName + "|" + GetFullTypeName(setting["CustomActivityTypeName"]?.ToString() ?? string.Empty);
            return typeName;
        }

        /// <summary>
        /// The key has the form "&lt;ID in D form&gt;|&lt;identity&gt;". `SidecarKeyBelongsTo`
        /// parses the part before the first "|" back into the ID.
        /// </summary>
        private static string BuildSnapshotKey(Guid settingId, string typeIdentity)
        {
            return settingId.ToString("D") + "|" + typeIdentity;
        }

        /// <summary>
        /// Keeps the text before the first comma, trimmed. For example, "A.B.C, Asm" becomes
        /// "A.B.C", and a name without a comma is only trimmed.
        /// </summary>
        private static string GetFullTypeName(string typeName)
        {
            return typeName.Split(',')[0].Trim();
        }

        /// <summary>
        /// A blank name returns false, and the assembly suffix is ignored.
        /// </summary>
        internal static bool IsUnsupportedWebServiceReceiverType(string typeName)
        {
            return !string.IsNullOrWhiteSpace(typeName) &&
                string.Equals(GetFullTypeName(typeName), WebServiceReceiverTypeName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Classifies by the ".Receivers." namespace segment of the full name, not by a list of
        /// known types.
        /// </summary>
        private static bool IsReceiverType(string typeName)
        {
            return GetFullTypeName(typeName).Contains(".Receivers.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both the code activity's ".Senders." name and the custom container's ".Activities." name
        /// pass this test.
        /// </summary>
        private static bool IsOrdinaryActivityType(string typeName)
        {
            string fullName = GetFullTypeName(typeName);
            return fullName.Contains(".Senders.", StringComparison.OrdinalIgnoreCase) ||
                fullName.Contains(".Activities.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This tests the whole string, including any assembly suffix. The second pattern needs the
        /// exact ".TransformerSetting, DravaZoWorkflow" ending.
        /// </summary>
        private static bool IsSupportType(string typeName)
        {
            return typeName.Contains("FilterHostSetting", StringComparison.OrdinalIgnoreCase) ||
                typeName.EndsWith(".TransformerSetting, DravaZoWorkflow", StringComparison.OrdinalIgnoreCase) ||
                typeName.Contains("Functions.Settings.TransformerSetting", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts object settings whose Id parses to the GUID in any format `Guid.TryParse`
        /// accepts. Non-object entries are ignored.
        /// </summary>
        private static int FindSettingCount(JArray workflowPattern, Guid settingId)
        {
            return workflowPattern.OfType<JObject>().Count(setting =>
            {
                Guid value;
                return Guid.TryParse(setting["Id"]?.ToString(), out value) && value == settingId;
            });
        }

        /// <summary>
        /// For `nameModes` the key must equal the ID, ignoring case. The other four containers
        /// match any key whose first "|" segment is the ID, so a snapshot such as "ID|Some.Type"
        /// also marks the ID as used.
        /// </summary>
        private static bool HasSidecarIdentity(JObject editorState, Guid settingId)
        {
            string key = settingId.ToString("D");
            var nameModes = editorState["nameModes"] as JObject;
            if (nameModes?.Property(key, StringComparison.OrdinalIgnoreCase) != null)
                return true;
            return new[] { "activityTypeSnapshots", "receiverTypeSnapshots", "receiverSharedMessageSnapshots", "deletedSqlParameterRows" }
                .Select(name => editorState[name] as JObject)
                .Where(value => value != null)
                .Any(value => value.Properties().Any(property => SidecarKeyBelongsTo(property.Name, settingId)));
        }

        /// <summary>
        /// This is a lazy iterator that runs only when enumerated. Matches are copied with `ToList`
        /// before they are yielded. The cast requires a `nameModes` object, and there the key must
        /// equal the ID.
        /// </summary>
        private static IEnumerable<(string objectName, JProperty property)> EnumerateOwnedSidecarProperties(JObject editorState, Guid settingId)
        {
            var nameMode = ((JObject)editorState["nameModes"]).Property(settingId.ToString("D"), StringComparison.OrdinalIgnoreCase);
            if (nameMode != null)
                yield return ("nameModes", nameMode);
            foreach (string objectName in new[] { "activityTypeSnapshots", "receiverTypeSnapshots", "receiverSharedMessageSnapshots", "deletedSqlParameterRows" })
            {
                var container = editorState[objectName] as JObject;
                if (container == null)
                    continue;
                foreach (JProperty property in container.Properties().Where(property => SidecarKeyBelongsTo(property.Name, settingId)).ToList())
                    yield return (objectName, property);
            }
        }

        /// <summary>
        /// For example, "&lt;id&gt;|Some.Type" is split and "&lt;id&gt;" is parsed. A key without
        /// "|" is parsed whole, and an unparsable first segment returns false.
        /// </summary>
        private static bool SidecarKeyBelongsTo(string key, Guid settingId)
        {
            Guid value;
            return Guid.TryParse(key.Split('|')[0], out value) && value == settingId;
        }

        /// <summary>
        /// Returns the first index holding a string that parses to the GUID, or -1. Non-string
        /// entries are skipped.
        /// </summary>
        private static int FindGuidIndex(JArray array, Guid value)
        {
            for (int index = 0; index < array.Count; index++)
            {
                Guid candidate;
                if (array[index].Type == JTokenType.String && Guid.TryParse(array[index].Value<string>(), out candidate) && candidate == value)
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// Across these helpers the fourth argument holds the value to write and the fifth the
        /// value present before. Here the inverse Remove carries the added value in that fifth
        /// slot.
        /// </summary>
        private static void AddDocumentArrayItem(
            string pointer,
            JToken value,
            ICollection<WorkflowChangeOperation> forward,
            ICollection<WorkflowChangeOperation> inverse,
            ICollection<string> affectedPointers)
        {
            // Values are stored as compact JSON text, so the operations hold no live references
            // into the document.
            string encoded = value.ToString(Formatting.None);
            forward.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Add, pointer, encoded, null));
            inverse.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Remove, pointer, null, encoded));
            affectedPointers.Add(pointer);
        }

        /// <summary>
        /// Handles three cases. A missing current value gives an Add paired with a Remove. A
        /// deep-equal value gives no operation and no affected pointer. Anything else gives a
        /// Replace pair carrying both encodings. For example, a `nameModes` entry already "auto",
        /// set to "auto", records nothing.
        /// </summary>
        private static void SetProperty(
            WorkflowChangeScope scope,
            string pointer,
            JToken current,
            JToken desired,
            ICollection<WorkflowChangeOperation> forward,
            ICollection<WorkflowChangeOperation> inverse,
            ICollection<string> affectedPointers)
        {
            // `desired` must be non-null because it is serialized first, even when no operation
            // results.
            string encodedDesired = desired.ToString(Formatting.None);
            if (current == null)
            {
                forward.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Add, pointer, encodedDesired, null));
                inverse.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Remove, pointer, null, encodedDesired));
                affectedPointers.Add(pointer);
            }
            else if (!JToken.DeepEquals(current, desired))
            {
                string encodedCurrent = current.ToString(Formatting.None);
                forward.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Replace, pointer, encodedDesired, encodedCurrent));
                inverse.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Replace, pointer, encodedCurrent, encodedDesired));
                affectedPointers.Add(pointer);
            }
        }

        /// <summary>
        /// The inverse Add restores the removed value at the same pointer.
        /// </summary>
        private static void RemovePropertyOrArrayItem(
            WorkflowChangeScope scope,
            string pointer,
            JToken current,
            ICollection<WorkflowChangeOperation> forward,
            ICollection<WorkflowChangeOperation> inverse,
            ICollection<string> affectedPointers)
        {
            string encoded = current.ToString(Formatting.None);
            forward.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Remove, pointer, null, encoded));
            inverse.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Add, pointer, encoded, null));
            affectedPointers.Add(pointer);
        }

        /// <summary>
        /// Unlike `RemovePropertyOrArrayItem`, the inverse Add carries the following item's JSON,
        /// or null when the removed item was last, in place of a previous value.
        /// </summary>
        private static void RemoveArrayItem(
            string pointer,
            JToken current,
            JToken nextAfterRemoval,
            ICollection<WorkflowChangeOperation> forward,
            ICollection<WorkflowChangeOperation> inverse,
            ICollection<string> affectedPointers)
        {
            string encoded = current.ToString(Formatting.None);
            forward.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Remove, pointer, null, encoded));
            inverse.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Add, pointer, encoded,
                nextAfterRemoval?.ToString(Formatting.None)));
            affectedPointers.Add(pointer);
        }

        /// <summary>
        /// JSON Pointer escaping: "~" is replaced first so the "~1" made from "/" is not escaped
        /// again. For example, "a/b~c" becomes "a~1b~0c".
        /// </summary>
        private static string EncodePointerSegment(string value)
        {
            return value.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
        }

        private static WorkflowActivityRailPlan Ready(WorkflowChangeSet changeSet)
        {
            // A ready plan carries its change set and an empty diagnostic array.
            return new WorkflowActivityRailPlan(WorkflowCommandPreviewStatus.Ready, changeSet, Array.Empty<WorkflowDiagnostic>());
        }

        private static WorkflowActivityRailPlan NoChange()
        {
            // NoChange carries no change set, so callers must not expect one.
            return new WorkflowActivityRailPlan(WorkflowCommandPreviewStatus.NoChange, null, Array.Empty<WorkflowDiagnostic>());
        }

        private static WorkflowActivityRailPlan Rejected(WorkflowDiagnostic diagnostic)
        {
            // A rejection carries exactly one diagnostic and no change set.
            return new WorkflowActivityRailPlan(WorkflowCommandPreviewStatus.Rejected, null, new[] { diagnostic });
        }

        private static WorkflowActivityRailPlan Rejected(string code, string message, Guid? settingId = null, string jsonPointer = null)
        {
            return Rejected(Diagnostic(code, message, settingId, jsonPointer));
        }

        private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string jsonPointer = null)
        {
            // Every diagnostic made here has Error severity and the source "Command", with an
            // optional setting ID and pointer.
            return new WorkflowDiagnostic(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Command");
        }
    }
}
