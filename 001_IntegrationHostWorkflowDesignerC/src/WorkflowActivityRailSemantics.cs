/*
 * Plans three editing commands on a workflow JSON document: inserting a new activity into the
 * receiver root's Activities rail, deleting an activity, and switching an activity or the receiver
 * to another type. Each Build method checks its input against state.Projection, state.Document and
 * state.EditorState, derives the desired JSON on deep clones, and records paired forward and
 * inverse operations through SetProperty, AddDocumentArrayItem, RemoveArrayItem and
 * RemovePropertyOrArrayItem, which also collect the affected pointers. The inverse list is
 * reversed when packed into a WorkflowChangeSet, so undo runs the steps in the opposite order.
 * Editor-state sidecar objects are keyed by setting ID, or by "ID|type identity", and are created,
 * kept or removed together with the setting they belong to.
 */
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Stateless helper: all of its data is static and readonly, so the Build methods can be called in
/// any order. Each call returns a WorkflowActivityRailPlan that is Ready with a change set,
/// NoChange, or Rejected with exactly one error diagnostic.
/// </summary>
internal static class WorkflowActivityRailSemantics
{
    /// <summary>
    /// Bare full type names, without an assembly suffix, matched case-insensitively against the
    /// root type identity that GetTypeIdentity produces. A receiver in this set carries the message
    /// properties listed below across a type change. Adding an assembly-qualified name here would
    /// never match.
    /// </summary>
    private static readonly HashSet<string> SharedMessageReceiverTypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "DravaZo.Functions.Settings.Receivers.MLLPReceiverSetting",
        "DravaZo.Functions.Settings.Receivers.HttpReceiverSetting",
        "DravaZo.Functions.Settings.Receivers.DirectoryScanReceiverSetting",
        "DravaZo.Functions.Settings.Receivers.AzureServiceBusReceiverSetting"
    };

    /// <summary>
    /// Message properties copied between shared-message receivers when the receiver type changes.
    /// The same list defines what goes into a receiverSharedMessageSnapshots entry when the root
    /// leaves a shared-message type.
    /// </summary>
    private static readonly string[] SharedReceiverMessagePropertyNames =
    {
        "MessageType",
        "MessageTypeOptions",
        "ReceivedMessageTemplate",
        "IncomingInterfaceDesign"
    };

    /// <summary>
    /// Response keys that BuildChangeActivityType removes from the merged receiver when the
    /// selected projection omits them. The names are matched exactly as they are spelled here.
    /// </summary>
    private static readonly string[] RestoredReceiverResponsePropertyNames =
    {
        "ReturnNoResponse",
        "ReturnResponseFromActivity",
        "ReturnResponseFromActivityId",
        "ReturnResponseFromActivityName",
        "ReturnCustomResponse",
        "ReturnApplicationAccept",
        "ReturnApplicationError",
        "ReturnApplicationReject",
        "ReponsePriority",
        "ResponseMessageTemplate"
    };

    /// <summary>
    /// Starter script stored in the Code property of every new Code Activity. It uses CRLF line
    /// breaks, and it sets and reads MyVariable, the same name that CreateDefaultBuiltInActivity
    /// puts in VariableNames.
    /// </summary>
    internal const string RuntimeDefaultCodeActivityCode =
        "//The following code is just a indication for getting started for an Activity. Edit or delete as you wish.\r\n" +
        "//CurrentHL7 is this activity's message (its message template) as HL7, ReceivedHL7 is the message the workflow received,\r\n" +
        "//and CurrentActivity.Message and ReceivedMessage are the same messages for any message type.\r\n" +
        "\r\n" +
        "//Copy a value from the message (MSH-3)\r\n" +
        "string value = CurrentHL7.GetValueAtPath(\"MSH-3\");\r\n" +
        "\r\n" +
        "//Write the value to the response message (MSH-3). There is one only when the Response Message checkbox is ticked.\r\n" +
        "if (CurrentActivity.ResponseMessage != null)\r\n" +
        "{\r\n" +
        "    CurrentActivity.ResponseMessage.SetValueAtPath(\"MSH-3\", value);\r\n" +
        "}\r\n" +
        "\r\n" +
        "//Loop over the OBX segments\r\n" +
        "foreach (IHL7Segment obx in CurrentHL7.GetSegments(\"OBX\"))\r\n" +
        "{\r\n" +
        "    string observationValue = obx.GetFieldValue(5);\r\n" +
        "}\r\n" +
        "\r\n" +
        "//Set a variable value\r\n" +
        "SetVariable(\"MyVariable\", \"ValueOfMyVariable\");\r\n" +
        "\r\n" +
        "//Get a variable value\r\n" +
        "string myVariable = GetVariable(\"MyVariable\");";

    /// <summary>
    /// Unlike the constants that follow, this one carries the assembly suffix.
    /// GetBuiltInActivityTypeName uses it as the $type as it stands, and
    /// ApplyBuiltInSenderMessageState strips the suffix with GetFullTypeName before comparing.
    /// </summary>
    private const string MllpSenderTypeName = "DravaZo.Functions.Settings.Senders.MLLPSenderSetting, DravaZoWorkflow";
    /// <summary>
    /// Bare full type names, compared only against GetFullTypeName output. The $type values written
    /// into new activities come from GetBuiltInActivityTypeName and include the assembly.
    /// </summary>
    private const string HttpSenderTypeName = "DravaZo.Functions.Settings.Senders.HttpSenderSetting";
    private const string DatabaseSenderTypeName = "DravaZo.Functions.Settings.Senders.DatabaseSenderSetting";
    private const string FileWriterSenderTypeName = "DravaZo.Functions.Settings.Senders.FileWriterSenderSetting";
    private const string WebServiceSenderTypeName = "DravaZo.Functions.Settings.Senders.WebServiceSenderSetting";
    private const string DicomSenderTypeName = "DravaZo.Functions.Settings.Senders.DicomSenderSetting";
    private const string AzureServiceBusSenderTypeName = "DravaZo.Functions.Settings.Senders.AzureServiceBusSenderSetting";
    private const string WebServiceReceiverTypeName = "DravaZo.Functions.Settings.Receivers.WebServiceReceiverSetting";
    private const string DatabaseReceiverTypeName = "DravaZo.Functions.Settings.Receivers.DatabaseReceiverSetting";
    private const string DicomReceiverTypeName = "DravaZo.Functions.Settings.Receivers.DicomReceiverSetting";

    /// <summary>
    /// The new activity goes directly after the anchor in the receiver root's Activities array. If
    /// the anchor is the root itself, it goes first. The forward operations append the setting to
    /// WorkflowPattern, add or replace the root's Activities array, and set the new ID's nameModes
    /// entry to "auto".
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
        JObject? customActivitySetting = null)
    {
        // The anchor and the new ID must both be non-empty and must differ. An equal pair would
        // make the new activity its own insertion point.
        if (anchorSettingId == Guid.Empty || newActivitySettingId == Guid.Empty || anchorSettingId == newActivitySettingId)
        {
            return Rejected("command.addActivity.payload.invalid", "AddActivityAfterV1 requires distinct, non-empty anchor and new activity IDs.");
        }

        // This runs before any document lookup, so an incompatible message type is rejected even
        // when the anchor is also invalid.
        if (!IsSupportedInitialMessageType(activityKind, initialMessageType))
        {
            return Rejected("command.addActivity.messageType.invalid", "The initial message type is not compatible with the selected built-in activity type.");
        }

        // A supplied custom setting is used verbatim, so it must match the new activity exactly.
        // The kind must be CustomActivityContainer, no initial message type may be given, and Id
        // must parse to the new ID. The $type must equal the assembly-qualified container name
        // under ordinal comparison. CustomActivityTypeName must be non-blank, Parameters must be
        // an object, and every property name must appear in the allowed list; an extra key such as
        // "Server" rejects the whole command.
        if (customActivitySetting is not null)
        {
            if (activityKind != WorkflowBuiltInActivityKind.CustomActivityContainer
                || initialMessageType.HasValue
                || !Guid.TryParse(customActivitySetting["Id"]?.Value<string>(), out var customActivityId)
                || customActivityId != newActivitySettingId
                || customActivitySetting["$type"]?.Value<string>() != "DravaZo.Functions.Settings.Activities.CustomActivityContainerSetting, DravaZoWorkflow"
                || string.IsNullOrWhiteSpace(customActivitySetting["CustomActivityTypeName"]?.Value<string>())
                || customActivitySetting["Parameters"] is not JObject
                || customActivitySetting.Properties().Any(property => property.Name is
                    not ("$type" or
                    "Id" or
                    "Name" or
                    "Version" or
                    "Disabled" or
                    "MessageTemplate" or
                    "MessageType" or
                    "CustomActivityTypeName" or
                    "CustomActivityName" or
                    "Parameters" or
                    "InboundMessageNotAvailable" or
                    "ResponseNotAvailable" or
                    "UserCanEditTemplate" or
                    "ResponseMessageType" or
                    "ResponseMessageTemplate" or
                    "DifferentResponseMessageType")))
            {
                return Rejected("command.addActivity.custom.invalid", "An installed custom activity must use its declared defaults and the new activity identity.");
            }
        }

        // When resolution fails, the resolver's own diagnostic is returned as it stands, so no
        // diagnostic is built here.
        if (!state.Projection.TryResolveLogicalActivity(anchorSettingId, false, out var anchor, out var resolutionDiagnostic)
            || anchor is null)
        {
            return Rejected(resolutionDiagnostic!);
        }

        // anchorReference stays null when the anchor is the root. The insertion branch below
        // relies on that to tell the two cases apart.
        WorkflowActivityReference? anchorReference = null;
        WorkflowSettingEntry receiver;
        // The root anchor is its own receiver. Any other anchor must have exactly one reference,
        // and that reference's parent must be the root, so activities nested deeper cannot serve
        // as anchors.
        if (anchor.Role == WorkflowSettingRole.RootActivity)
        {
            receiver = anchor;
        }
        else if (state.Projection.TryGetSingleReference(anchorSettingId, out anchorReference)
            && anchorReference is not null
            && anchorReference.Parent.Role == WorkflowSettingRole.RootActivity)
        {
            receiver = anchorReference.Parent;
        }
        else
        {
            // This covers anchors under a non-root parent and anchors with zero or several
            // references.
            return Rejected(
                "command.addActivity.anchor.invalid",
                "A new rail activity can only be added after the receiver root or one of its direct activities.",
                anchorSettingId,
                anchor.JsonPointer);
        }

        // The new setting is appended to this array, and its Count determines the pointer of the
        // Add operation.
        if (state.Document["WorkflowPattern"] is not JArray workflowPattern)
        {
            return Rejected("command.addActivity.workflowPattern.invalid", "WorkflowPattern must be an array.", jsonPointer: "/WorkflowPattern");
        }

        // The ID must be unused both in WorkflowPattern and in every editor sidecar. Otherwise,
        // leftover nameModes or snapshot entries from an earlier setting with the same ID would
        // silently attach to the new activity.
        if (FindSettingCount(workflowPattern, newActivitySettingId) > 0 || HasSidecarIdentity(state.EditorState, newActivitySettingId))
        {
            return Rejected(
                "command.addActivity.id.inUse",
                $"Setting ID '{newActivitySettingId:D}' is already in use by the document or editor state.",
                newActivitySettingId);
        }

        // A missing Activities property is treated as an empty rail. Any other non-array value is
        // rejected.
        var currentActivities = receiver.Setting["Activities"];
        if (currentActivities is not null && currentActivities is not JArray)
        {
            return Rejected(
                "command.addActivity.activities.invalid",
                "The receiver root Activities value must be an array.",
                receiver.SettingId,
                $"{receiver.JsonPointer}/Activities");
        }

        var currentArray = currentActivities as JArray;
        // desiredActivities is detached from the document, so inserting into it never changes
        // state. A missing array starts as a new empty JArray.
        var desiredActivities = (JArray)(currentArray?.DeepClone() ?? new JArray()).DeepClone();
        int insertionIndex;
        // Example: for Activities [A, B], a root anchor gives index 0 and [new, A, B]. Anchor A is
        // found at 0 and moved to 1, giving [A, new, B]. Anchor B gives [A, B, new].
        if (anchor.Role == WorkflowSettingRole.RootActivity)
        {
            insertionIndex = 0;
        }
        else
        {
            // The projection already placed the anchor under the root, but the array is searched
            // again. A stale projection whose reference is no longer in the list is rejected here
            // instead of inserting at index 0.
            insertionIndex = FindGuidIndex(desiredActivities, anchorSettingId);
            if (insertionIndex < 0 || anchorReference is null)
            {
                return Rejected(
                    "command.addActivity.anchor.missing",
                    "The anchor activity is no longer present in the receiver activity order.",
                    anchorSettingId,
                    $"{receiver.JsonPointer}/Activities");
            }

            insertionIndex++;
        }

        // The reference is stored as a hyphenated "D" string, the same form FindGuidIndex parses.
        desiredActivities.Insert(insertionIndex, newActivitySettingId.ToString("D"));

        // A root reached through the projection is assumed to carry an ID. The ID is written into
        // the default MessageTemplate and the history IDs.
        var receiverSettingId = receiver.SettingId!.Value;
        // A validated custom setting is cloned as it is. Built-in kinds get defaults whose
        // MessageTemplate points at the receiver root.
        var newActivity = customActivitySetting is not null
            ? (JObject)customActivitySetting.DeepClone()
            : CreateDefaultBuiltInActivity(workflowPattern, receiverSettingId, newActivitySettingId, activityKind, initialMessageType);

        var forwardOperations = new List<WorkflowChangeOperation>();
        var inverseOperations = new List<WorkflowChangeOperation>();
        var affectedPointers = new List<string>();
        // Pointer /WorkflowPattern/{Count} addresses one past the last element, so the Add
        // appends. Its inverse Remove targets the same index.
        AddDocumentArrayItem(
            $"/WorkflowPattern/{workflowPattern.Count}",
            newActivity,
            forwardOperations,
            inverseOperations,
            affectedPointers);

        // When the root had no Activities property, SetProperty records an Add. Otherwise it
        // replaces the whole array in one operation.
        var activitiesPointer = $"{receiver.JsonPointer}/Activities";
        SetProperty(
            WorkflowChangeScope.Document,
            activitiesPointer,
            currentActivities,
            desiredActivities,
            forwardOperations,
            inverseOperations,
            affectedPointers);

        // The nameModes object is assumed to exist in editor state. HasSidecarIdentity already
        // rejected any key for this ID under case-insensitive comparison, so the current value is
        // normally null and the result is an Add of "auto". That matches the empty Name in the
        // default settings.
        var nameModes = (JObject)state.EditorState["nameModes"]!;
        var nameModesPointer = $"/nameModes/{EncodePointerSegment(newActivitySettingId.ToString("D"))}";
        SetProperty(
            WorkflowChangeScope.EditorState,
            nameModesPointer,
            nameModes.Property(newActivitySettingId.ToString("D"), StringComparison.Ordinal)?.Value,
            new JValue("auto"),
            forwardOperations,
            inverseOperations,
            affectedPointers);

        // For a custom setting, activityKind must be CustomActivityContainer, so the history label
        // reads "Add Custom Activity Container activity".
        var forwardChangeSet = new WorkflowChangeSet(
            commandId,
            commandKind,
            commandPayloadJson,
            $"Add {GetBuiltInActivityLabel(activityKind)} activity",
            historyGroupId,
            forwardOperations,
            inverseOperations.AsEnumerable().Reverse(),
            new[] { receiverSettingId, anchorSettingId, newActivitySettingId },
            affectedPointers);

        return Ready(forwardChangeSet);
    }

    /// <summary>
    /// Removes one activity. It takes out the reference in the parent's Activities array, then the
    /// setting in WorkflowPattern, then every editor sidecar entry keyed by the activity's ID. Undo
    /// replays these steps in reverse, so the setting and sidecars come back before the reference
    /// is restored.
    /// </summary>
    internal static WorkflowActivityRailPlan BuildDeleteActivity(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        string commandPayloadJson,
        Guid? historyGroupId,
        Guid settingId)
    {
        // Guid.Empty is rejected before resolution, because no setting may use it as an identity.
        if (settingId == Guid.Empty)
        {
            return Rejected("command.deleteActivity.payload.invalid", "DeleteActivityV1 requires a non-empty setting ID.");
        }

        // The flag passed here is true, unlike the add and change-type paths. Resolution failures
        // come back with the resolver's diagnostic.
        if (!state.Projection.TryResolveLogicalActivity(settingId, true, out var activity, out var resolutionDiagnostic)
            || activity is null)
        {
            return Rejected(resolutionDiagnostic!);
        }

        // The setting must have exactly one parent reference. If it had several, removing one
        // reference and the setting would leave the others dangling.
        if (!state.Projection.TryGetSingleReference(settingId, out var parentReference)
            || parentReference is null)
        {
            return Rejected(
                "command.deleteActivity.referenceAmbiguous",
                "The deleted activity must have one unambiguous parent reference.",
                settingId,
                activity.JsonPointer);
        }

        // Projection indexes can lag behind the document. The indexed position must still hold an
        // object before that position is used as the removal pointer.
        if (state.Document["WorkflowPattern"] is not JArray workflowPattern
            || activity.PatternIndex < 0
            || activity.PatternIndex >= workflowPattern.Count
            || workflowPattern[activity.PatternIndex] is not JObject activitySetting)
        {
            return Rejected(
                "command.deleteActivity.setting.invalid",
                "The activity setting is no longer at its indexed WorkflowPattern location.",
                settingId,
                activity.JsonPointer);
        }

        // Both arrays are clones. The live parentReference.Activities token stays untouched and is
        // passed to SetProperty below as the current value for the inverse.
        var currentActivities = (JArray)parentReference.Activities.DeepClone();
        var desiredActivities = (JArray)currentActivities.DeepClone();
        // If the same ID appears twice in the parent array, only the first occurrence is removed.
        var referenceIndex = FindGuidIndex(desiredActivities, settingId);
        if (referenceIndex < 0)
        {
            return Rejected(
                "command.deleteActivity.referenceMissing",
                "The activity reference is no longer present in its parent Activities array.",
                settingId,
                parentReference.JsonPointer);
        }

        desiredActivities.RemoveAt(referenceIndex);

        var forwardOperations = new List<WorkflowChangeOperation>();
        var inverseOperations = new List<WorkflowChangeOperation>();
        var affectedPointers = new List<string>();
        // The pointer is built from the parent's pointer and not from parentReference.JsonPointer,
        // so the operation always targets the parent's Activities property.
        var activitiesPointer = $"{parentReference.Parent.JsonPointer}/Activities";
        SetProperty(
            WorkflowChangeScope.Document,
            activitiesPointer,
            parentReference.Activities,
            desiredActivities,
            forwardOperations,
            inverseOperations,
            affectedPointers);

        // The inverse Add records both the removed setting and the JSON of the element that
        // followed it, or null when it was last. These are the two values available to the code
        // that restores it.
        RemoveArrayItem(
            activity.JsonPointer,
            activitySetting,
            activity.PatternIndex + 1 < workflowPattern.Count ? workflowPattern[activity.PatternIndex + 1] : null,
            forwardOperations,
            inverseOperations,
            affectedPointers);

        // This covers nameModes and all four snapshot objects, so a deleted ID leaves nothing that
        // HasSidecarIdentity would later report as in use.
        foreach (var ownedSidecarProperty in EnumerateOwnedSidecarProperties(state.EditorState, settingId))
        {
            // Sidecar keys can hold "|", "/" or "~" because type names are part of them, so each
            // segment is escaped as a JSON Pointer segment.
            var pointer = $"/{EncodePointerSegment(ownedSidecarProperty.ObjectName)}/{EncodePointerSegment(ownedSidecarProperty.Property.Name)}";
            RemovePropertyOrArrayItem(
                WorkflowChangeScope.EditorState,
                pointer,
                ownedSidecarProperty.Property.Value,
                forwardOperations,
                inverseOperations,
                affectedPointers);
        }

        // The parent is added to the history IDs only when it has a setting ID.
        var historyIds = new List<Guid> { settingId };
        if (parentReference.Parent.SettingId is Guid parentId)
        {
            historyIds.Add(parentId);
        }

        var forwardChangeSet = new WorkflowChangeSet(
            commandId,
            commandKind,
            commandPayloadJson,
            "Delete activity",
            historyGroupId,
            forwardOperations,
            inverseOperations.AsEnumerable().Reverse(),
            historyIds,
            affectedPointers);

        return Ready(forwardChangeSet);
    }

    /// <summary>
    /// Replaces an activity's or the receiver's setting with another type. The outgoing setting is
    /// remembered in a per-type snapshot, so switching back restores it. A shared-message receiver
    /// also keeps its message properties across the change. Structural keys, Id, Version, Disabled
    /// and the name intent are carried over, and the result is checked against the requested type
    /// identity before any operation is recorded.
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
        // Only the ID is checked here. The replacement object's content is checked by the steps
        // that follow.
        if (settingId == Guid.Empty)
        {
            return Rejected(
                "command.changeActivityType.payload.invalid",
                "ChangeActivityTypeV1 requires a non-empty setting ID and replacement setting object.");
        }

        if (!state.Projection.TryResolveLogicalActivity(settingId, false, out var current, out var resolutionDiagnostic)
            || current is null)
        {
            return Rejected(resolutionDiagnostic!);
        }

        // Only two roles qualify: the root, which must stay a receiver, and an ordinary child
        // activity. Filters, transformers and other roles are rejected.
        var isReceiver = current.Role == WorkflowSettingRole.RootActivity;
        if (!isReceiver && current.Role != WorkflowSettingRole.ChildActivity)
        {
            return Rejected(
                "command.changeActivityType.target.invalid",
                "Only the receiver root or an ordinary activity can change type.",
                settingId,
                current.JsonPointer);
        }

        // $type must be a string that is non-blank after trimming. Non-string tokens count as
        // missing.
        if (!TryReadTypeName(replacementPayload, out var replacementTypeName))
        {
            return Rejected(
                "command.changeActivityType.replacementType.invalid",
                "The replacement setting must contain a non-empty $type string.",
                settingId);
        }

        // Only the target is checked. An existing setting of this type may still change to a
        // supported receiver.
        if (IsUnsupportedWebServiceReceiverType(replacementTypeName))
        {
            return Rejected(
                "command.changeActivityType.webServiceReceiver.unsupported",
                "The legacy WCF/Web Service Receiver cannot be used as a replacement activity type. Change an existing legacy receiver to a supported receiver instead.",
                settingId,
                current.JsonPointer);
        }

        // Example: changing an HTTP sender child to a DICOM receiver fails because isReceiver is
        // false while replacementIsReceiver is true. Changing it to a filter or transformer type
        // fails through IsSupportType. A child target must also sit in a .Senders. or .Activities.
        // namespace.
        var replacementIsReceiver = IsReceiverType(replacementTypeName);
        if (IsSupportType(replacementTypeName)
            || isReceiver != replacementIsReceiver
            || (!replacementIsReceiver && !IsOrdinaryActivityType(replacementTypeName)))
        {
            return Rejected(
                "command.changeActivityType.role.invalid",
                isReceiver
                    ? "The receiver root can only be changed to another receiver type."
                    : "An ordinary activity can only be changed to a sender or activity type.",
                settingId,
                current.JsonPointer);
        }

        // An Id on the replacement is optional, but when present it must name this same setting.
        if (!TryValidateReplacementId(replacementPayload, settingId, out var idDiagnostic))
        {
            return Rejected(idDiagnostic!);
        }

        // For the root, the identity ignores the assembly part. For a child, it keeps the full
        // $type, plus the custom type name for containers.
        var currentTypeIdentity = GetTypeIdentity(current.Setting, isReceiver);
        var replacementTypeIdentity = GetTypeIdentity(replacementPayload, isReceiver);
        if (string.IsNullOrWhiteSpace(currentTypeIdentity) || string.IsNullOrWhiteSpace(replacementTypeIdentity))
        {
            return Rejected(
                "command.changeActivityType.identity.invalid",
                "The current and replacement activity types must have stable type identities.",
                settingId,
                current.JsonPointer);
        }

        // Equal identities mean nothing to change, even if other replacement properties differ.
        // For example, two containers running the same custom type give NoChange.
        if (string.Equals(currentTypeIdentity, replacementTypeIdentity, StringComparison.OrdinalIgnoreCase))
        {
            return NoChange();
        }

        // Receiver and activity snapshots live in separate editor-state objects, each keyed
        // "ID|identity".
        var snapshotObjectName = isReceiver ? "receiverTypeSnapshots" : "activityTypeSnapshots";
        var snapshots = (JObject)state.EditorState[snapshotObjectName]!;
        // currentSnapshotKey is where the outgoing setting is stored. replacementSnapshotKey is
        // where an earlier switch away from the target type would have left it.
        var currentSnapshotKey = BuildSnapshotKey(settingId, currentTypeIdentity);
        var replacementSnapshotKey = BuildSnapshotKey(settingId, replacementTypeIdentity);
        // If a snapshot is found, it is used in place of the payload. The payload is still
        // consulted for the name mode.
        var rememberedSnapshot = snapshots.Property(replacementSnapshotKey, StringComparison.OrdinalIgnoreCase);
        JObject desiredTargetSetting;
        // Without a snapshot, the replacement payload itself becomes the target.
        if (rememberedSnapshot is null)
        {
            desiredTargetSetting = (JObject)replacementPayload.DeepClone();
        }
        else if (rememberedSnapshot.Value is JObject rememberedTargetSetting
            && string.Equals(
                GetTypeIdentity(rememberedTargetSetting, isReceiver),
                replacementTypeIdentity,
                StringComparison.OrdinalIgnoreCase)
            && TryValidateReplacementId(rememberedTargetSetting, settingId, out _))
        {
            // A snapshot is reused only if it is an object with the target identity and a missing
            // or matching Id.
            desiredTargetSetting = (JObject)rememberedTargetSetting.DeepClone();
        }
        else
        {
            // A malformed snapshot rejects the command rather than falling back to the payload, so
            // the bad entry is reported at its pointer.
            return Rejected(
                "command.changeActivityType.snapshot.invalid",
                "The remembered target-type snapshot is malformed or has a mismatched identity.",
                settingId,
                $"/{snapshotObjectName}/{EncodePointerSegment(rememberedSnapshot.Name)}");
        }

        // This applies only when no snapshot exists for the target. The source is the current
        // setting if it is itself a shared-message type; otherwise it is the snapshot stored when
        // the root last left such a type. Example: going MLLP to Database to HTTP, the HTTP
        // receiver receives the MLLP message properties saved at the first change.
        if (isReceiver
            && rememberedSnapshot is null
            && IsSharedMessageReceiverType(replacementTypeIdentity))
        {
            var sharedSource = IsSharedMessageReceiverType(currentTypeIdentity)
                ? current.Setting
                : GetSharedReceiverMessageSnapshot(state.EditorState, settingId);
            if (sharedSource is not null)
            {
                ApplySharedReceiverMessageSnapshot(sharedSource, desiredTargetSetting);
            }
        }

        // The name mode is resolved before merging because it decides which Name survives.
        if (!TryReadPreparedNameMode(
                state.EditorState,
                current.Setting,
                replacementPayload,
                settingId,
                out var nameMode,
                out var nameModeDiagnostic))
        {
            return Rejected(nameModeDiagnostic!);
        }

        // The target's save projection is laid over a clone of the current setting. Target keys
        // win, and keys only the old type had are kept unless later steps remove them.
        var projection = WorkflowJsonSemantics.BuildSaveProjection(desiredTargetSetting);
        var newSetting = MergeSettingsNonDestructively(current.Setting, projection);
        if (isReceiver)
        {
            // When neither condition holds, response keys inherited from the previous receiver
            // stay in the merged setting.
            if (rememberedSnapshot is not null || ActivityMappingMutationSemantics.IsAnsweringReceiverSetting(projection))
            {
                // A new selection owns all response controls. Scrub inherited response keys the
                // selected projection omits; prior same-type snapshots restore exact selections.
                foreach (var responsePropertyName in RestoredReceiverResponsePropertyNames)
                {
                    if (projection[responsePropertyName] is null)
                    {
                        newSetting.Remove(responsePropertyName);
                    }
                }
            }
        }

        // This applies only to the seven built-in sender types. It keeps or drops message and
        // response keys according to what each adapter owns.
        ApplyBuiltInSenderMessageState(newSetting, projection, replacementTypeIdentity);
        // Database and DICOM receivers get a fixed MessageType that overrides any merged or
        // restored value.
        ApplyFixedReceiverMessageType(newSetting, replacementTypeIdentity);
        // Id is forced after the merge, so a payload or snapshot without Id still ends up with the
        // stable ID.
        newSetting["Id"] = settingId.ToString("D");
        // Version and Disabled follow the current setting when it has them. If it does not, the
        // value from the merge remains.
        PreserveCommonProperty(current.Setting, newSetting, "Version");
        PreserveCommonProperty(current.Setting, newSetting, "Disabled");
        // Structural keys always match the current setting. They are copied when present and
        // removed when absent, so a type change can neither add nor drop child lists. The root
        // also keeps WorkflowPatternName and LastModified.
        PreserveStructuralProperty(current.Setting, newSetting, "Activities");
        PreserveStructuralProperty(current.Setting, newSetting, "Filters");
        PreserveStructuralProperty(current.Setting, newSetting, "Transformers");
        PreserveStructuralProperty(current.Setting, newSetting, "VariableTransformers");
        if (isReceiver)
        {
            PreserveStructuralProperty(current.Setting, newSetting, "WorkflowPatternName");
            PreserveStructuralProperty(current.Setting, newSetting, "LastModified");
        }

        // In auto mode, Name is cleared to an empty string. In custom mode, the projection's Name
        // is used when it has one, and otherwise the current Name is kept.
        if (string.Equals(nameMode, "auto", StringComparison.Ordinal))
        {
            newSetting["Name"] = string.Empty;
        }
        else if (projection["Name"] is not null)
        {
            newSetting["Name"] = projection["Name"]!.DeepClone();
        }
        else
        {
            PreserveCommonProperty(current.Setting, newSetting, "Name");
        }

        // The identity is recomputed after all merging. For example, if the projection lacked
        // CustomActivityTypeName, the old container's value would survive the merge, and the
        // result would be rejected rather than saved as the wrong type.
        if (!string.Equals(GetTypeIdentity(newSetting, isReceiver), replacementTypeIdentity, StringComparison.OrdinalIgnoreCase))
        {
            return Rejected(
                "command.changeActivityType.replacementType.mismatch",
                "The effective replacement type does not match the requested replacement type.",
                settingId,
                $"{current.JsonPointer}/$type");
        }

        // A receiver must end with an Activities array. Because it was copied from the current
        // setting, this rejects roots that had none.
        if (isReceiver && newSetting["Activities"] is not JArray)
        {
            return Rejected(
                "command.changeActivityType.activities.invalid",
                "A receiver replacement must preserve the root Activities array.",
                settingId,
                $"{current.JsonPointer}/Activities");
        }

        var forwardOperations = new List<WorkflowChangeOperation>();
        var inverseOperations = new List<WorkflowChangeOperation>();
        var affectedPointers = new List<string>();
        // The whole setting is replaced at its pointer in one operation, and the old object is
        // kept as the inverse value.
        SetProperty(
            WorkflowChangeScope.Document,
            current.JsonPointer,
            current.Setting,
            newSetting,
            forwardOperations,
            inverseOperations,
            affectedPointers);

        // The unmerged current setting is stored under its own key, so a later switch back
        // restores it exactly. An existing key spelled with different casing is overwritten in
        // place rather than duplicated.
        var snapshotProperty = snapshots.Property(currentSnapshotKey, StringComparison.OrdinalIgnoreCase);
        SetProperty(
            WorkflowChangeScope.EditorState,
            $"/{snapshotObjectName}/{EncodePointerSegment(snapshotProperty?.Name ?? currentSnapshotKey)}",
            snapshotProperty?.Value,
            current.Setting,
            forwardOperations,
            inverseOperations,
            affectedPointers);

        // The shared snapshot is refreshed only when leaving a shared-message type. It replaces
        // any earlier snapshot for this ID.
        if (isReceiver && IsSharedMessageReceiverType(currentTypeIdentity))
        {
            var sharedSnapshots = (JObject)state.EditorState["receiverSharedMessageSnapshots"]!;
            var sharedKey = settingId.ToString("D");
            var sharedProperty = sharedSnapshots.Property(sharedKey, StringComparison.OrdinalIgnoreCase);
            SetProperty(
                WorkflowChangeScope.EditorState,
                $"/receiverSharedMessageSnapshots/{EncodePointerSegment(sharedProperty?.Name ?? sharedKey)}",
                sharedProperty?.Value,
                CreateSharedReceiverMessageSnapshot(current.Setting),
                forwardOperations,
                inverseOperations,
                affectedPointers);
        }

        // The resolved mode is stored, so the next type change reads it as the live mode.
        var nameModes = (JObject)state.EditorState["nameModes"]!;
        var nameModeKey = settingId.ToString("D");
        var nameModeProperty = nameModes.Property(nameModeKey, StringComparison.Ordinal);
        SetProperty(
            WorkflowChangeScope.EditorState,
            $"/nameModes/{EncodePointerSegment(nameModeKey)}",
            nameModeProperty?.Value,
            new JValue(nameMode),
            forwardOperations,
            inverseOperations,
            affectedPointers);

        // Only the changed setting is named in the history IDs.
        var forwardChangeSet = new WorkflowChangeSet(
            commandId,
            commandKind,
            commandPayloadJson,
            isReceiver ? "Change receiver type" : "Change activity type",
            historyGroupId,
            forwardOperations,
            inverseOperations.AsEnumerable().Reverse(),
            new[] { settingId },
            affectedPointers);

        return Ready(forwardChangeSet);
    }

    /// <summary>
    /// Expects a bare full type name. An assembly-qualified string never matches.
    /// </summary>
    private static bool IsSharedMessageReceiverType(string typeIdentity)
        => SharedMessageReceiverTypeNames.Contains(typeIdentity);

    /// <summary>
    /// Returns null when the snapshot object is missing, has no entry for the ID, or holds a
    /// non-object entry. The key lookup ignores case.
    /// </summary>
    private static JObject? GetSharedReceiverMessageSnapshot(JObject editorState, Guid settingId)
    {
        return editorState["receiverSharedMessageSnapshots"] is JObject snapshots
            && snapshots.Property(settingId.ToString("D"), StringComparison.OrdinalIgnoreCase)?.Value is JObject snapshot
                ? snapshot
                : null;
    }

    /// <summary>
    /// Only properties present on the source are copied. A property the source lacks keeps its
    /// existing value on the target. Values are deep-cloned, so the two objects share no tokens.
    /// </summary>
    private static void ApplySharedReceiverMessageSnapshot(JObject source, JObject target)
    {
        foreach (var propertyName in SharedReceiverMessagePropertyNames)
        {
            var value = source[propertyName];
            if (value is not null)
            {
                target[propertyName] = value.DeepClone();
            }
        }
    }

    /// <summary>
    /// The snapshot holds only the shared message properties the setting actually has. It may be
    /// empty.
    /// </summary>
    private static JObject CreateSharedReceiverMessageSnapshot(JObject setting)
    {
        var snapshot = new JObject();
        ApplySharedReceiverMessageSnapshot(setting, snapshot);
        return snapshot;
    }

    /// <summary>
    /// Every kind starts from the same base properties, then adds its own defaults. Some kinds
    /// override the base MessageTemplate or MessageType. An explicit initialMessageType is applied
    /// last and overrides all of them.
    /// </summary>
    private static JObject CreateDefaultBuiltInActivity(
        JArray workflowPattern,
        Guid rootId,
        Guid settingId,
        WorkflowBuiltInActivityKind activityKind,
        int? initialMessageType)
    {
        // New settings take the highest Version already in the document, so they match their
        // neighbours.
        var documentVersion = GetDocumentVersion(workflowPattern);
        // The default MessageTemplate embeds the receiver root's ID as "${<root ID> inbound}". The
        // doubled braces in the interpolated string produce literal braces around that text.
        var activity = new JObject
        {
            ["$type"] = GetBuiltInActivityTypeName(activityKind),
            ["Id"] = settingId.ToString("D"),
            ["Name"] = string.Empty,
            ["Version"] = documentVersion,
            ["Disabled"] = false,
            ["MessageTemplate"] = $"${{{rootId:D} inbound}}",
            ["MessageType"] = 1
        };

        switch (activityKind)
        {
            // The framing arrays follow MLLP: a vertical tab (0x0B) opens a message, and a file
            // separator followed by a carriage return (0x1C 0x0D) closes it.
            case WorkflowBuiltInActivityKind.MllpSender:
                activity["Server"] = "127.0.0.1";
                activity["Port"] = 22222;
                activity["FrameStart"] = new JArray("\x0b");
                activity["FrameEnd"] = new JArray("\x1c", "\r");
                activity["TimeoutSeconds"] = 5;
                activity["AuthenticationCertificateThumbprint"] = string.Empty;
                activity["Encoding"] = "utf-8";
                activity["ResponseMessageTemplate"] = string.Empty;
                activity["WaitForResponse"] = true;
                activity["UseResponse"] = false;
                break;

            case WorkflowBuiltInActivityKind.HttpSender:
                activity["Server"] = string.Empty;
                activity["Method"] = 0;
                activity["ContentType"] = "text/plain";
                activity["Authentication"] = false;
                activity["AuthenticationMode"] = 0;
                activity["UserName"] = string.Empty;
                activity["Password"] = string.Empty;
                activity["OAuthSettings"] = new JObject
                {
                    ["GrantType"] = 0, // client credentials
                    ["TokenEndpoint"] = string.Empty,
                    ["ClientId"] = string.Empty,
                    ["ClientSecret"] = string.Empty,
                    ["Scope"] = string.Empty,
                    ["ResourceOrAudience"] = string.Empty,
                    ["ResourceParameterType"] = 0, // no resource parameter
                    ["ClientAuthenticationStyle"] = 0, // client authentication in the authorization header
                    ["ExpirySkewSeconds"] = 60
                };
                activity["UseAuthenticationCertificate"] = false;
                activity["AuthenticationCertificateThumbprint"] = string.Empty;
                activity["PreAuthenticate"] = false;
                activity["UseProxy"] = 0;
                activity["ProxyAddress"] = string.Empty;
                activity["ProxyUserName"] = string.Empty;
                activity["ProxyPassword"] = string.Empty;
                activity["TimeoutSeconds"] = 30;
                activity["UseDefaultCredentials"] = false;
                activity["Headers"] = new JArray();
                activity["Encoding"] = "utf-8";
                activity["ResponseMessageTemplate"] = string.Empty;
                activity["WaitForResponse"] = true;
                break;

            // The Database sender replaces the base template and message type and marks inbound
            // and response messages as not available. IsSupportedInitialMessageType rejects any
            // initial message type for this kind, so these values are never overridden.
            case WorkflowBuiltInActivityKind.DatabaseSender:
                activity["ConnectionString"] = string.Empty;
                activity["MessageTemplate"] = string.Empty;
                activity["MessageType"] = 6;
                activity["ResponseMessageTemplate"] = string.Empty;
                activity["ResponseMessageType"] = 5;
                activity["ResponseNotAvailable"] = true;
                activity["DifferentResponseMessageType"] = true;
                activity["InboundMessageNotAvailable"] = true;
                activity["DataProvider"] = 0;
                activity["Parameters"] = new JArray();
                break;

            // The File Writer keeps the base MessageTemplate and MessageType. When created with
            // CSV or text types, it gains MessageTypeOptions further down.
            case WorkflowBuiltInActivityKind.FileWriter:
                activity["FilePathToWrite"] = string.Empty;
                activity["MoveIntoDirectoryOnComplete"] = false;
                activity["DirectoryToMoveInto"] = "C:\\";
                activity["MaxRecordsPerFile"] = 5000;
                break;

            // Port 104 is the well-known DICOM port. The MessageType set here is replaced when an
            // initial message type is supplied.
            case WorkflowBuiltInActivityKind.DicomSender:
                activity["RemoteHost"] = "127.0.0.1";
                activity["RemotePort"] = 104;
                activity["OurAET"] = "DRAVAZO_SCU";
                activity["RemoteAET"] = "ANY_SCP";
                activity["TimeoutSeconds"] = 30;
                activity["MessageType"] = 16;
                break;

            // VariableNames lists the variable the starter script sets and reads.
            case WorkflowBuiltInActivityKind.CodeActivity:
                activity["Code"] = RuntimeDefaultCodeActivityCode;
                activity["VariableNames"] = new JArray("MyVariable");
                activity["UseResponse"] = false;
                activity["ResponseMessageTemplate"] = string.Empty;
                activity["ResponseNotAvailable"] = true;
                break;

            // Each Azure Service Bus message property starts as an empty string, and
            // ApplicationProperties starts as an empty list.
            case WorkflowBuiltInActivityKind.AzureServiceBusSender:
                activity["ConnectionString"] = string.Empty;
                activity["TargetType"] = 0; // a queue
                activity["EntityName"] = string.Empty;
                activity["ContentType"] = "text/plain";
                activity["Encoding"] = "utf-8";
                foreach (var propertyName in new[]
                {
                    "Subject",
                    "MessageId",
                    "CorrelationId",
                    "SessionId",
                    "ReplyTo",
                    "ReplyToSessionId",
                    "To"
                })
                {
                    activity[propertyName] = string.Empty;
                }
                activity["ApplicationProperties"] = new JArray();
                break;

            // The Web Service sender clears the template and uses the same value for MessageType
            // and ResponseMessageType. It leaves every Boolean option off.
            case WorkflowBuiltInActivityKind.WebServiceSender:
                activity["MessageTemplate"] = string.Empty;
                activity["MessageType"] = 4;
                activity["Server"] = string.Empty;
                activity["Wsdl"] = string.Empty;
                activity["ServiceName"] = string.Empty;
                activity["Action"] = string.Empty;
                foreach (var propertyName in new[]
                {
                    "UserName",
                    "Password",
                    "AuthenticationCertificateThumbprint",
                    "ProxyAddress",
                    "ProxyUserName",
                    "ProxyPassword"
                })
                {
                    activity[propertyName] = string.Empty;
                }
                foreach (var propertyName in new[]
                {
                    "UseSoap12",
                    "PassAuthenticationInSoapHeader",
                    "ManualConfiguration",
                    "Authentication",
                    "UseAuthenticationCertificate",
                    "PreAuthenticate",
                    "UseDefaultCredentials",
                    "DifferentResponseMessageType"
                })
                {
                    activity[propertyName] = false;
                }
                activity["ResponseMessageType"] = 4;
                activity["WaitForResponse"] = true;
                activity["TimeoutSeconds"] = 30;
                activity["UseProxy"] = 0;
                activity["ResponseMessageTemplate"] = string.Empty;
                break;

            // A container created with defaults has no custom type yet, so it starts disabled,
            // overriding the base Disabled false. Installed custom activities take the
            // custom-setting path in BuildAddActivityAfter and do not reach this case.
            case WorkflowBuiltInActivityKind.CustomActivityContainer:
                activity["CustomActivityTypeName"] = string.Empty;
                activity["CustomActivityName"] = string.Empty;
                activity["Parameters"] = new JObject();
                activity["ResponseMessageTemplate"] = string.Empty;
                activity["ResponseNotAvailable"] = true;
                activity["Disabled"] = true;
                break;

            // GetBuiltInActivityTypeName throws first for an unknown kind, in the initializer
            // above. This case keeps the switch exhaustive.
            default:
                throw new ArgumentOutOfRangeException(nameof(activityKind));
        }

        // An explicit type replaces every per-kind default, including the DICOM and Web Service
        // values.
        if (initialMessageType is not null)
        {
            activity["MessageType"] = initialMessageType.Value;

            // The File Writer gets format options for message types 5 and 13 only. Type 13 gets
            // the text option, and type 5 gets the CSV option, which also sets a comma delimiter.
            // Both start with no header.
            if (activityKind == WorkflowBuiltInActivityKind.FileWriter
                && initialMessageType.Value is 5 or 13)
            {
                var isText = initialMessageType.Value == 13;
                var messageTypeOptions = new JObject
                {
                    ["$type"] = isText
                        ? "DravaZo.Workflow.MessageTypeOptions.TextMessageTypeOption, DravaZoWorkflow"
                        : "DravaZo.Workflow.MessageTypeOptions.CSVMessageTypeOption, DravaZoWorkflow",
                    ["Header"] = string.Empty,
                    ["HasHeader"] = false
                };
                if (!isText)
                {
                    messageTypeOptions["Delimiter"] = ",";
                }
                activity["MessageTypeOptions"] = messageTypeOptions;
            }
        }

        return activity;
    }

    /// <summary>
    /// Null is always accepted. The Database sender accepts no explicit type. Other kinds accept
    /// the listed values, except that 3 is allowed only for the HTTP sender. Example: HTTP with 3
    /// gives true, MLLP with 3 gives false, and Database with 1 gives false.
    /// </summary>
    private static bool IsSupportedInitialMessageType(
        WorkflowBuiltInActivityKind activityKind,
        int? initialMessageType)
    {
        if (initialMessageType is null)
        {
            return true;
        }

        var isSupported = activityKind switch
        {
            WorkflowBuiltInActivityKind.DatabaseSender => false,
            _ => initialMessageType is 1 or 3 or 4 or 5 or 11 or 13 or 14 or 16
        };

        return isSupported && (activityKind == WorkflowBuiltInActivityKind.HttpSender
            || initialMessageType != 3);
    }

    /// <summary>
    /// Assembly-qualified $type values written into new activities. The MLLP entry reuses the
    /// constant, which already carries the assembly.
    /// </summary>
    private static string GetBuiltInActivityTypeName(WorkflowBuiltInActivityKind activityKind)
        => activityKind switch
        {
            WorkflowBuiltInActivityKind.MllpSender => MllpSenderTypeName,
            WorkflowBuiltInActivityKind.HttpSender => "DravaZo.Functions.Settings.Senders.HttpSenderSetting, DravaZoWorkflow",
            WorkflowBuiltInActivityKind.DatabaseSender => "DravaZo.Functions.Settings.Senders.DatabaseSenderSetting, DravaZoWorkflow",
            WorkflowBuiltInActivityKind.FileWriter => "DravaZo.Functions.Settings.Senders.FileWriterSenderSetting, DravaZoWorkflow",
            WorkflowBuiltInActivityKind.DicomSender => "DravaZo.Functions.Settings.Senders.DicomSenderSetting, DravaZoWorkflow",
            WorkflowBuiltInActivityKind.WebServiceSender => "DravaZo.Functions.Settings.Senders.WebServiceSenderSetting, DravaZoWorkflow",
            WorkflowBuiltInActivityKind.AzureServiceBusSender => "DravaZo.Functions.Settings.Senders.AzureServiceBusSenderSetting, DravaZoWorkflow",
            WorkflowBuiltInActivityKind.CodeActivity => "DravaZo.Functions.Settings.Senders.CodeSenderSetting, DravaZoWorkflow",
            WorkflowBuiltInActivityKind.CustomActivityContainer => "DravaZo.Functions.Settings.Activities.CustomActivityContainerSetting, DravaZoWorkflow",
            _ => throw new ArgumentOutOfRangeException(nameof(activityKind))
        };

    /// <summary>
    /// Human-readable labels used only in the "Add … activity" history description.
    /// </summary>
    private static string GetBuiltInActivityLabel(WorkflowBuiltInActivityKind activityKind)
        => activityKind switch
        {
            WorkflowBuiltInActivityKind.MllpSender => "MLLP Sender",
            WorkflowBuiltInActivityKind.HttpSender => "HTTP Sender",
            WorkflowBuiltInActivityKind.DatabaseSender => "Database Sender",
            WorkflowBuiltInActivityKind.FileWriter => "File Writer",
            WorkflowBuiltInActivityKind.DicomSender => "DICOM Sender",
            WorkflowBuiltInActivityKind.WebServiceSender => "Web Service Sender",
            WorkflowBuiltInActivityKind.AzureServiceBusSender => "Azure Service Bus Sender",
            WorkflowBuiltInActivityKind.CodeActivity => "Code Activity",
            WorkflowBuiltInActivityKind.CustomActivityContainer => "Custom Activity Container",
            _ => throw new ArgumentOutOfRangeException(nameof(activityKind))
        };

    /// <summary>
    /// Takes the maximum integer Version across object settings. Strings, floats and non-object
    /// entries are skipped. Example: Versions 2, "4" and 5 give 5. When there are no positive
    /// integers, it falls back to 3.
    /// </summary>
    private static int GetDocumentVersion(JArray workflowPattern)
    {
        var version = 0;

        foreach (var setting in workflowPattern.OfType<JObject>())
        {
            if (setting["Version"]?.Type != JTokenType.Integer)
            {
                continue;
            }

            try
            {
                // An integer beyond the Int32 range makes Value<int> throw OverflowException. That
                // setting is skipped instead of failing the whole command.
                version = Math.Max(version, setting["Version"]!.Value<int>());
            }
            catch (Exception exception) when (exception is OverflowException or FormatException)
            {
            }
        }

        return version > 0 ? version : 3;
    }

    /// <summary>
    /// The merge works per key. A nested object or array in the target replaces the source's value
    /// whole; the two are not merged recursively.
    /// </summary>
    private static JObject MergeSettingsNonDestructively(JObject source, JObject target)
    {
        var merged = (JObject)source.DeepClone();

        foreach (var property in target.Properties())
        {
            merged[property.Name] = property.Value.DeepClone();
        }

        return merged;
    }

    /// <summary>
    /// Senders outside the seven built-in types, such as Code activities, custom containers and all
    /// receivers, are left untouched. For the rest, the target decides every listed message key.
    /// </summary>
    private static void ApplyBuiltInSenderMessageState(JObject merged, JObject target, string targetIdentity)
    {
        var targetFullTypeName = GetFullTypeName(targetIdentity);
        var isMllp = string.Equals(targetFullTypeName, GetFullTypeName(MllpSenderTypeName), StringComparison.OrdinalIgnoreCase);
        var isHttp = string.Equals(targetFullTypeName, HttpSenderTypeName, StringComparison.OrdinalIgnoreCase);
        var isDatabase = string.Equals(targetFullTypeName, DatabaseSenderTypeName, StringComparison.OrdinalIgnoreCase);
        var isFileWriter = string.Equals(targetFullTypeName, FileWriterSenderTypeName, StringComparison.OrdinalIgnoreCase);
        var isWebService = string.Equals(targetFullTypeName, WebServiceSenderTypeName, StringComparison.OrdinalIgnoreCase);
        var isDicom = string.Equals(targetFullTypeName, DicomSenderTypeName, StringComparison.OrdinalIgnoreCase);
        var isAzureServiceBus = string.Equals(targetFullTypeName, AzureServiceBusSenderTypeName, StringComparison.OrdinalIgnoreCase);
        if (!isMllp && !isHttp && !isDatabase && !isFileWriter && !isWebService && !isDicom && !isAzureServiceBus)
        {
            return;
        }

        // Each key is copied from the target when that adapter owns it and the target has it;
        // otherwise it is removed. Example: HTTP to File Writer removes ResponseMessageTemplate,
        // WaitForResponse and ResponseNotAvailable, and takes MessageTypeOptions from the target.
        ApplyTargetPropertyOrRemove(merged, target, "MessageType", ownedByTarget: true);
        ApplyTargetPropertyOrRemove(merged, target, "MessageTemplate", ownedByTarget: true);
        ApplyTargetPropertyOrRemove(merged, target, "MessageTypeOptions", ownedByTarget: isFileWriter);
        ApplyTargetPropertyOrRemove(merged, target, "ResponseMessageTemplate", ownedByTarget: isMllp || isHttp || isDatabase || isWebService);
        ApplyTargetPropertyOrRemove(merged, target, "ResponseMessageType", ownedByTarget: isDatabase || isWebService);
        ApplyTargetPropertyOrRemove(merged, target, "DifferentResponseMessageType", ownedByTarget: isDatabase || isWebService);
        ApplyTargetPropertyOrRemove(merged, target, "ResponseNotAvailable", ownedByTarget: isMllp || isHttp || isDatabase || isWebService);
        ApplyTargetPropertyOrRemove(merged, target, "InboundMessageNotAvailable", ownedByTarget: isDatabase);
        // No built-in sender owns UserCanEditTemplate, so it is always removed from these senders.
        ApplyTargetPropertyOrRemove(merged, target, "UserCanEditTemplate", ownedByTarget: false);

        // WCF WebService has WaitForResponse but no UseResponse. Keep/remove exactly what the adapter owns.
        ApplyTargetPropertyOrRemove(merged, target, "WaitForResponse", ownedByTarget: isMllp || isHttp || isWebService);
        ApplyTargetPropertyOrRemove(merged, target, "UseResponse", ownedByTarget: isMllp);
    }

    /// <summary>
    /// The message type is fixed only for these two receiver types. Every other target keeps the
    /// value it has after merging.
    /// </summary>
    private static void ApplyFixedReceiverMessageType(JObject merged, string targetIdentity)
    {
        var targetFullTypeName = GetFullTypeName(targetIdentity);
        if (string.Equals(targetFullTypeName, DatabaseReceiverTypeName, StringComparison.OrdinalIgnoreCase))
        {
            merged["MessageType"] = 5;
            return;
        }

        if (string.Equals(targetFullTypeName, DicomReceiverTypeName, StringComparison.OrdinalIgnoreCase))
        {
            merged["MessageType"] = 11;
        }
    }

    /// <summary>
    /// The lookup uses the exact property name. A target property whose value is JSON null still
    /// counts as present and is copied.
    /// </summary>
    private static void ApplyTargetPropertyOrRemove(JObject merged, JObject target, string propertyName, bool ownedByTarget)
    {
        var targetProperty = target.Property(propertyName, StringComparison.Ordinal);
        if (ownedByTarget && targetProperty is not null)
        {
            merged[propertyName] = targetProperty.Value.DeepClone();
        }
        else
        {
            merged.Remove(propertyName);
        }
    }

    /// <summary>
    /// When the source lacks the property, the target keeps whatever value it already has.
    /// </summary>
    private static void PreserveCommonProperty(JObject source, JObject target, string propertyName)
    {
        if (source[propertyName] is not null)
        {
            target[propertyName] = source[propertyName]!.DeepClone();
        }
    }

    /// <summary>
    /// Unlike PreserveCommonProperty, a property missing from the source is removed from the
    /// target, so its presence always mirrors the source.
    /// </summary>
    private static void PreserveStructuralProperty(JObject source, JObject target, string propertyName)
    {
        var sourceProperty = source.Property(propertyName, StringComparison.Ordinal);
        if (sourceProperty is null)
        {
            target.Remove(propertyName);
            return;
        }

        target[propertyName] = sourceProperty.Value.DeepClone();
    }

    /// <summary>
    /// The mode comes from the live nameModes entry first, then from the replacement's
    /// WorkflowDesignerNameMode, and finally is inferred from the current Name. Example: with
    /// neither set, the Name "Send to lab" gives "custom", while a blank or missing Name gives
    /// "auto". A live mode and a prepared mode that disagree reject the command.
    /// </summary>
    private static bool TryReadPreparedNameMode(
        JObject editorState,
        JObject source,
        JObject replacement,
        Guid settingId,
        out string nameMode,
        out WorkflowDiagnostic? diagnostic)
    {
        nameMode = string.Empty;
        diagnostic = null;
        var settingIdKey = settingId.ToString("D");
        var liveMode = (editorState["nameModes"] as JObject)?[settingIdKey]?.Value<string>();
        var replacementModeToken = replacement["WorkflowDesignerNameMode"];
        // A non-string WorkflowDesignerNameMode token yields a null preparedMode, which fails the
        // next check and is rejected.
        var preparedMode = replacementModeToken?.Type == JTokenType.String
            ? replacementModeToken.Value<string>()?.ToLowerInvariant()
            : null;
        if (replacementModeToken is not null && !IsNameMode(preparedMode))
        {
            diagnostic = Diagnostic(
                "command.changeActivityType.nameMode.invalid",
                "WorkflowDesignerNameMode on the replacement must be 'auto' or 'custom'.",
                settingId);
            return false;
        }

        // A conflict is reported only when both modes are valid. An unusable live value is simply
        // ignored.
        if (IsNameMode(liveMode) && IsNameMode(preparedMode) && !string.Equals(liveMode, preparedMode, StringComparison.OrdinalIgnoreCase))
        {
            diagnostic = Diagnostic(
                "command.changeActivityType.nameMode.mismatch",
                "The replacement name mode does not match the current activity name intent.",
                settingId);
            return false;
        }

        // The result is lower-case, matching the ordinal "auto" check in BuildChangeActivityType.
        nameMode = IsNameMode(liveMode)
            ? liveMode!.ToLowerInvariant()
            : IsNameMode(preparedMode)
                ? preparedMode!
                : string.IsNullOrWhiteSpace(source["Name"]?.ToString()) ? "auto" : "custom";
        return true;
    }

    /// <summary>
    /// Matching ignores case, so "Auto" and "CUSTOM" both qualify.
    /// </summary>
    private static bool IsNameMode(string? value)
        => string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "custom", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing Id passes. A present Id must be a string that parses to this setting's GUID;
    /// numbers, nulls and other GUIDs fail.
    /// </summary>
    private static bool TryValidateReplacementId(
        JObject replacement,
        Guid settingId,
        out WorkflowDiagnostic? diagnostic)
    {
        diagnostic = null;
        var idToken = replacement["Id"];
        if (idToken is null)
        {
            return true;
        }

        if (idToken.Type == JTokenType.String
            && Guid.TryParse(idToken.Value<string>(), out var replacementId)
            && replacementId == settingId)
        {
            return true;
        }

        diagnostic = Diagnostic(
            "command.changeActivityType.id.mismatch",
            "The replacement setting ID must be missing or match the current stable setting ID.",
            settingId);
        return false;
    }

    /// <summary>
    /// Surrounding whitespace is trimmed from the returned name, so the identities and checks built
    /// on it never carry it.
    /// </summary>
    private static bool TryReadTypeName(JObject setting, out string typeName)
    {
        typeName = setting["$type"]?.Type == JTokenType.String
            ? setting["$type"]!.Value<string>()?.Trim() ?? string.Empty
            : string.Empty;
        return !string.IsNullOrWhiteSpace(typeName);
    }

    /// <summary>
    /// For the root, the identity is the bare full type name. For a custom container, it is
    /// "$type|full custom type name". For example, a container running "My.Activity, MyLib" becomes
    /// "…CustomActivityContainerSetting, DravaZoWorkflow|My.Activity". Two containers with
    /// different custom types therefore count as different types.
    /// </summary>
    private static string GetTypeIdentity(JObject setting, bool isRoot)
    {
        // An empty result marks the identity as unusable, which BuildChangeActivityType rejects.
        if (!TryReadTypeName(setting, out var typeName))
        {
            return string.Empty;
        }

        // The root type is adapter identity. Ordinary activity payloads are identified by
        // the adapter type plus the selectable custom activity name, when one exists.
        if (isRoot)
        {
            // Only the root drops the assembly part. A child's identity keeps the $type exactly as
            // written, so "X" and "X, DravaZoWorkflow" are different child identities.
            return GetFullTypeName(typeName);
        }

        if (typeName.Contains("CustomActivityContainerSetting", StringComparison.OrdinalIgnoreCase))
        {
            // A missing CustomActivityTypeName gives an identity ending in "|".
            return typeName + "|" + GetFullTypeName(setting["CustomActivityTypeName"]?.ToString() ?? string.Empty);
        }

        return typeName;
    }

    /// <summary>
    /// Example: "&lt;setting ID&gt;|DravaZo.Functions.Settings.Senders.HttpSenderSetting,
    /// DravaZoWorkflow". Each setting keeps one snapshot per type identity.
    /// </summary>
    private static string BuildSnapshotKey(Guid settingId, string typeIdentity)
        => $"{settingId:D}|{typeIdentity}";

    /// <summary>
    /// Takes the text before the first comma and trims it. Example: "A.B.HttpSenderSetting,
    /// DravaZoWorkflow" gives "A.B.HttpSenderSetting".
    /// </summary>
    private static string GetFullTypeName(string typeName)
        => typeName.Split(',')[0].Trim();

    /// <summary>
    /// A blank name is never treated as the unsupported receiver.
    /// </summary>
    internal static bool IsUnsupportedWebServiceReceiverType(string typeName)
        => !string.IsNullOrWhiteSpace(typeName)
            && string.Equals(GetFullTypeName(typeName), WebServiceReceiverTypeName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Classification depends only on the namespace segment of the full type name.
    /// </summary>
    private static bool IsReceiverType(string typeName)
        => GetFullTypeName(typeName).Contains(".Receivers.", StringComparison.OrdinalIgnoreCase);

    private static bool IsOrdinaryActivityType(string typeName)
    {
        var fullName = GetFullTypeName(typeName);
        return fullName.Contains(".Senders.", StringComparison.OrdinalIgnoreCase)
            || fullName.Contains(".Activities.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The whole $type string is checked, including the assembly suffix, so filter and transformer
    /// setting names are caught in any of these spellings.
    /// </summary>
    private static bool IsSupportType(string typeName)
        => typeName.Contains("FilterHostSetting", StringComparison.OrdinalIgnoreCase)
            || typeName.EndsWith(".TransformerSetting, DravaZoWorkflow", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Functions.Settings.TransformerSetting", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every object whose Id parses to the GUID is counted, so duplicates give values above one.
    /// Non-object entries and unparsable Ids are ignored.
    /// </summary>
    private static int FindSettingCount(JArray workflowPattern, Guid settingId)
        => workflowPattern.OfType<JObject>().Count(setting
            => Guid.TryParse(setting["Id"]?.ToString(), out var value) && value == settingId);

    /// <summary>
    /// nameModes keys are matched whole, ignoring case. Keys in the snapshot objects match when the
    /// text before the first "|" parses to the ID.
    /// </summary>
    private static bool HasSidecarIdentity(JObject editorState, Guid settingId)
    {
        var key = settingId.ToString("D");
        if ((editorState["nameModes"] as JObject)?.Property(key, StringComparison.OrdinalIgnoreCase) is not null)
        {
            return true;
        }

        return new[] { "activityTypeSnapshots", "receiverTypeSnapshots", "receiverSharedMessageSnapshots", "deletedSqlParameterRows" }
            .Select(name => editorState[name] as JObject)
            .Where(value => value is not null)
            .Any(value => value!.Properties().Any(property => SidecarKeyBelongsTo(property.Name, settingId)));
    }

    /// <summary>
    /// This is a lazy iterator, so the lookups run as the delete loop iterates. It expects the
    /// nameModes object to exist. The matches in each snapshot object are collected into a list
    /// before they are yielded.
    /// </summary>
    private static IEnumerable<(string ObjectName, JProperty Property)> EnumerateOwnedSidecarProperties(
        JObject editorState,
        Guid settingId)
    {
        var nameModeProperty = ((JObject)editorState["nameModes"]!)
            .Property(settingId.ToString("D"), StringComparison.OrdinalIgnoreCase);
        if (nameModeProperty is not null)
        {
            yield return ("nameModes", nameModeProperty);
        }

        foreach (var objectName in new[]
        {
            "activityTypeSnapshots",
            "receiverTypeSnapshots",
            "receiverSharedMessageSnapshots",
            "deletedSqlParameterRows"
        })
        {
            if (editorState[objectName] is not JObject snapshots)
            {
                continue;
            }

            foreach (var property in snapshots.Properties().Where(property
                         => SidecarKeyBelongsTo(property.Name, settingId)).ToList())
            {
                yield return (objectName, property);
            }
        }
    }

    /// <summary>
    /// Example: both "&lt;ID&gt;|Some.Type" and a bare "&lt;ID&gt;" belong to that ID. A key whose
    /// first part is not a GUID belongs to no setting.
    /// </summary>
    private static bool SidecarKeyBelongsTo(string key, Guid settingId)
        => Guid.TryParse(key.Split('|')[0], out var id) && id == settingId;

    /// <summary>
    /// Returns the first string entry that parses to the GUID, or -1 when none does. Guid.TryParse
    /// also accepts formats other than "D", such as braced forms, so those entries match as well.
    /// </summary>
    private static int FindGuidIndex(JArray array, Guid value)
    {
        for (var index = 0; index < array.Count; index++)
        {
            if (array[index].Type == JTokenType.String
                && Guid.TryParse(array[index].Value<string>(), out var candidate)
                && candidate == value)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// The inverse Remove carries the added JSON as its old value, so undo can check what it is
    /// deleting.
    /// </summary>
    private static void AddDocumentArrayItem(
        string pointer,
        JToken value,
        ICollection<WorkflowChangeOperation> forward,
        ICollection<WorkflowChangeOperation> inverse,
        ICollection<string> affectedPointers)
    {
        var desiredJson = value.ToString(Formatting.None);
        forward.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Add, pointer, desiredJson, null));
        inverse.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Remove, pointer, null, desiredJson));
        affectedPointers.Add(pointer);
    }

    /// <summary>
    /// desired must not be null. A missing current value records an Add/Remove pair. A deep-equal
    /// value records nothing and leaves the pointer out of the affected list. Anything else records
    /// Replace operations in both directions, each carrying the other's JSON.
    /// </summary>
    private static void SetProperty(
        WorkflowChangeScope scope,
        string pointer,
        JToken? current,
        JToken? desired,
        ICollection<WorkflowChangeOperation> forward,
        ICollection<WorkflowChangeOperation> inverse,
        ICollection<string> affectedPointers)
    {
        var desiredJson = desired!.ToString(Formatting.None);
        if (current is null)
        {
            forward.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Add, pointer, desiredJson, null));
            inverse.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Remove, pointer, null, desiredJson));
            affectedPointers.Add(pointer);
            return;
        }

        if (JToken.DeepEquals(current, desired))
        {
            return;
        }

        var currentJson = current.ToString(Formatting.None);
        forward.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Replace, pointer, desiredJson, currentJson));
        inverse.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Replace, pointer, currentJson, desiredJson));
        affectedPointers.Add(pointer);
    }

    /// <summary>
    /// Removes a property or array item at the given pointer, and undo adds it back with its JSON.
    /// </summary>
    private static void RemovePropertyOrArrayItem(
        WorkflowChangeScope scope,
        string pointer,
        JToken current,
        ICollection<WorkflowChangeOperation> forward,
        ICollection<WorkflowChangeOperation> inverse,
        ICollection<string> affectedPointers)
    {
        var currentJson = current.ToString(Formatting.None);
        forward.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Remove, pointer, null, currentJson));
        inverse.Add(new WorkflowChangeOperation(scope, WorkflowChangeKind.Add, pointer, currentJson, null));
        affectedPointers.Add(pointer);
    }

    /// <summary>
    /// Same as RemovePropertyOrArrayItem for a document array element, except that the inverse Add
    /// also carries the neighbouring element's JSON.
    /// </summary>
    private static void RemoveArrayItem(
        string pointer,
        JToken current,
        JToken? nextAfterRemoval,
        ICollection<WorkflowChangeOperation> forward,
        ICollection<WorkflowChangeOperation> inverse,
        ICollection<string> affectedPointers)
    {
        var currentJson = current.ToString(Formatting.None);
        forward.Add(new WorkflowChangeOperation(WorkflowChangeScope.Document, WorkflowChangeKind.Remove, pointer, null, currentJson));
        inverse.Add(new WorkflowChangeOperation(
            WorkflowChangeScope.Document,
            WorkflowChangeKind.Add,
            pointer,
            currentJson,
            nextAfterRemoval?.ToString(Formatting.None)));
        affectedPointers.Add(pointer);
    }

    /// <summary>
    /// "~" must be escaped before "/"; otherwise the "~1" produced for a slash would turn into
    /// "~01". Example: "a/b~c" becomes "a~1b~0c".
    /// </summary>
    private static string EncodePointerSegment(string value)
        => value.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);

    private static WorkflowActivityRailPlan Ready(WorkflowChangeSet changeSet)
        => new(WorkflowCommandPreviewStatus.Ready, changeSet, Array.Empty<WorkflowDiagnostic>());

    private static WorkflowActivityRailPlan NoChange()
        => new(WorkflowCommandPreviewStatus.NoChange, null, Array.Empty<WorkflowDiagnostic>());

    private static WorkflowActivityRailPlan Rejected(WorkflowDiagnostic diagnostic)
        => new(WorkflowCommandPreviewStatus.Rejected, null, new[] { diagnostic });

    private static WorkflowActivityRailPlan Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
        => Rejected(Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic built here is an Error with source "Command".
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
        => new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Command");
}
