/*
 * Checks and builds one undoable edit to the Mapping rows in an activity's private transformer
 * host, which is a workflow pattern entry whose Transformers array holds the rows. Build is the
 * entry point. It parses the expected pre-image and the mutation JSON, resolves the activity and
 * its host, and rejects the command if the host's current actions differ from the pre-image. It
 * then applies add, delete, move or edit to a deep clone, validated by the property, source and
 * destination checks further down. Finally it derives a change set from the current and desired
 * documents and replays it, returning Ready only when the replay reproduces the desired state
 * exactly. The only shared state is the read-only property tables, so calls can run in any order.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class ActivityMappingMutationSemantics
{
    /// <summary>
    /// The only property names an edit may change; every other property must stay deep-equal to the
    /// stored row. For a new Mapping, any name in this set is checked by
    /// TryValidateEditableMappingProperty before any other rule is tried.
    /// </summary>
    private static readonly HashSet<string> EditableMappingProperties = new(StringComparer.Ordinal)
    {
        "FromPath",
        "FromSetting",
        "FromDirection",
        "FromType",
        "FromNamespaces",
        "ToPath",
        "ToSetting",
        "ToDirection",
        "ToType",
        "ToNamespaces",
        "Start",
        "End",
        "Encoding",
        "Format",
        "TextFormat",
        "Truncation",
        "TruncationLength",
        "PaddingLength",
        "Remove",
        "Replace",
        "ReplaceWith",
        "Lookup",
        "AllowMessageStructureToChange"
    };
    /// <summary>
    /// Whitelist for a new Mapping row: the editable names plus $type and IsActivityBinding. An add
    /// that carries any other property name is rejected before any value is checked.
    /// </summary>
    private static readonly HashSet<string> KnownMappingProperties = new(StringComparer.Ordinal)
    {
        "$type",
        "FromPath",
        "FromSetting",
        "FromDirection",
        "FromType",
        "FromNamespaces",
        "ToPath",
        "ToSetting",
        "ToDirection",
        "ToType",
        "ToNamespaces",
        "Start",
        "End",
        "Encoding",
        "Format",
        "IsActivityBinding",
        "TextFormat",
        "Truncation",
        "TruncationLength",
        "PaddingLength",
        "Remove",
        "Replace",
        "ReplaceWith",
        "Lookup",
        "AllowMessageStructureToChange"
    };
    /// <summary>
    /// Properties that an added Mapping must carry, matched with exact case; optional ones such as
    /// Encoding or Lookup may be left out of a new row.
    /// </summary>
    private static readonly string[] RequiredNewMappingProperties =
    {
        "$type",
        "FromPath",
        "FromSetting",
        "FromDirection",
        "FromType",
        "FromNamespaces",
        "ToPath",
        "ToSetting",
        "ToDirection",
        "ToType",
        "ToNamespaces"
    };
    /// <summary>
    /// Receiver type names, compared case-insensitively after IsAnsweringReceiverSetting removes
    /// any assembly suffix; these receivers get destination direction 1 instead of 0 in
    /// GetFixedActivityTransformerDestinationDirection.
    /// </summary>
    private static readonly HashSet<string> AnsweringReceiverTypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "DravaZo.Functions.Settings.Receivers.MLLPReceiverSetting",
        "DravaZo.Functions.Settings.Receivers.HttpReceiverSetting",
        "DravaZo.Functions.Settings.Receivers.WebServiceReceiverSetting"
    };

    /// <summary>
    /// Written as the $type of every host that CreateTransformerHost builds when an add must create
    /// the activity's missing host.
    /// </summary>
    private const string CanonicalTransformerSettingType = "DravaZo.Functions.Settings.TransformerSetting, DravaZoWorkflow";
    /// <summary>
    /// Compared against a row's $type by IsExactType, so an assembly suffix is optional but, if
    /// present, must name DravaZoWorkflow.
    /// </summary>
    private const string MappingType = "DravaZo.Functions.Settings.CreateMappingTransformerAction";

    /// <summary>
    /// Exposes the source check to other callers in the assembly; the action object is read like a
    /// Mapping row, so absent FromType, FromDirection or FromSetting take the defaults used in
    /// TryValidateSourceIdentity.
    /// </summary>
    internal static bool TryValidateActivityTransformerSourceIdentity(
        JObject action,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        return TryValidateSourceIdentity(action, state, activityEntry, out error);
    }

    /// <summary>
    /// Gives the destination that any Mapping on this activity must target: its own setting ID, its
    /// fixed direction, and the message type for that direction. For example, a receiver outside
    /// the answering set gets direction 0, and any other activity gets 1.
    /// </summary>
    internal static bool TryGetFixedActivityTransformerDestination(
        WorkflowSettingEntry activityEntry,
        out Guid settingId,
        out int direction,
        out int messageType,
        out string error)
    {
        // A null SettingId is folded into Guid.Empty so that the single check below covers both
        // cases.
        settingId = activityEntry.SettingId ?? Guid.Empty;
        direction = GetFixedActivityTransformerDestinationDirection(activityEntry.Setting);
        // Set to zero only so the out parameter is assigned; the real value comes from
        // TryGetMessageTypeForDirection, or stays zero when the setting ID is missing.
        messageType = 0;
        error = string.Empty;
        if (settingId == Guid.Empty)
        {
            error = "The current activity does not have one canonical setting ID.";
            return false;
        }
        return TryGetMessageTypeForDirection(activityEntry.Setting, direction, out messageType, out error);
    }

    /// <summary>
    /// Passes straight through to ActivityTransformerHostMutationSemantics.TryResolve, the same
    /// call that Build uses to locate or plan the host.
    /// </summary>
    internal static bool TryResolvePrivateActivityTransformerHost(
        JArray workflowPattern,
        WorkflowSettingEntry activityEntry,
        Guid requestedHostId,
        out ActivityTransformerHostMutationContext context,
        out WorkflowDiagnostic diagnostic)
    {
        return ActivityTransformerHostMutationSemantics.TryResolve(
            workflowPattern,
            activityEntry,
            requestedHostId,
            out context,
            out diagnostic);
    }

    /// <summary>
    /// Builds a host object with the canonical $type. The actions are deep-cloned, so the caller's
    /// array is not attached to the result.
    /// </summary>
    internal static JObject CreatePrivateActivityTransformerHost(
        Guid id,
        int version,
        JArray actions)
    {
        return CreateTransformerHost(id, version, actions);
    }

    internal static int GetWorkflowDocumentVersion(JArray workflowPattern)
    {
        return ActivityTransformerHostMutationSemantics.GetDocumentVersion(workflowPattern);
    }

    /// <summary>
    /// Accepts only an object with exactly the four expected properties: two non-empty GUID
    /// strings, an array whose entries are all objects, and a mutation object of a supported kind
    /// and shape. On success both JSON parts are re-serialised compactly into the command, which
    /// Build parses again.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken? payloadToken,
        out MutateActivityMappingV1 command)
    {
        // Gives the out parameter a value on every failure path; callers must check the return
        // value instead of using these placeholders.
        command = new MutateActivityMappingV1(Guid.Empty, Guid.Empty, "[]", "{}");
        // The mutation is only shape-checked here and the parsed result is discarded. Row and gap
        // indexes are checked later in Build against the host's live action list.
        if (payloadToken is not JObject value ||
            !HasExactProperties(value, "activitySettingId", "transformerHostSettingId", "expectedActions", "mutation") ||
            !TryReadNonEmptyGuid(value["activitySettingId"], out var activitySettingId) ||
            !TryReadNonEmptyGuid(value["transformerHostSettingId"], out var hostSettingId) ||
            value["expectedActions"] is not JArray expectedActions ||
            expectedActions.Any(action => action is not JObject) ||
            value["mutation"] is not JObject mutation ||
            !TryParseMutation(mutation, out _))
        {
            return false;
        }
        command = new MutateActivityMappingV1(
            activitySettingId,
            hostSettingId,
            expectedActions.ToString(Formatting.None),
            mutation.ToString(Formatting.None));
        return true;
    }

    /// <summary>
    /// Returns Rejected with a diagnostic, NoChange when the result would equal the current host
    /// byte-for-byte, or Ready with the change set and the replayed state. The rejections follow
    /// the order of the checks below, so the first rule that fails decides the code.
    /// </summary>
    internal static ActivityMappingMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityMappingV1 command)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);
        // Any history group ID is refused, so each Mapping mutation is recorded as its own undo
        // step.
        if (historyGroupId is not null)
        {
            return Rejected("command.mapping.group.invalid", "A Mapping mutation is one discrete history item and cannot join a history group.", command.ActivitySettingId);
        }
        // Example: when both IDs hold the same GUID the command is rejected here, before any JSON
        // is parsed.
        if (command.ActivitySettingId == Guid.Empty ||
            command.TransformerHostSettingId == Guid.Empty ||
            command.ActivitySettingId == command.TransformerHostSettingId)
        {
            return Rejected("command.mapping.identity.invalid", "The activity and transformer host must have distinct, non-empty setting IDs.", command.ActivitySettingId);
        }
        // The pre-image is the caller's snapshot of the host's actions; it is compared with the
        // live actions further down.
        if (!TryParseActions(command.ExpectedActionsJson, out var currentActions))
        {
            return Rejected("command.mapping.preimage.invalid", "ExpectedActionsJson must contain one JSON array whose entries are all objects.", command.TransformerHostSettingId);
        }
        // The null check also narrows the out value for the code below; a true result always
        // carries a parsed mutation.
        if (!TryParseMutation(command.MutationJson, out var mutation) || mutation == null)
        {
            return Rejected("command.mapping.mutation.invalid", "MutationJson must contain exactly one supported Mapping add, delete, move, or edit operation.", command.TransformerHostSettingId);
        }
        // When the activity cannot be resolved, the projection's own diagnostic is returned as it
        // stands, with no mapping-specific code.
        if (!state.Projection.TryResolveLogicalActivity(command.ActivitySettingId, false, out var activityEntry, out var activityDiagnostic) ||
            activityEntry == null)
        {
            return new ActivityMappingMutationBuildResult(
                ActivityMappingMutationBuildStatus.Rejected,
                null,
                null,
                activityDiagnostic);
        }
        if (state.Document["WorkflowPattern"] is not JArray workflowPattern)
        {
            return Rejected("command.mapping.document.invalid", "WorkflowPattern must be an array.", command.ActivitySettingId, "/WorkflowPattern");
        }
        // The context tells whether the host already exists, giving its index and object, or must
        // be created for this activity.
        if (!ActivityTransformerHostMutationSemantics.TryResolve(
                workflowPattern,
                activityEntry,
                command.TransformerHostSettingId,
                out var hostContext,
                out var hostDiagnostic) ||
            hostContext == null)
        {
            return new ActivityMappingMutationBuildResult(
                ActivityMappingMutationBuildStatus.Rejected,
                null,
                null,
                hostDiagnostic);
        }
        var hostIndex = hostContext.HostIndex;
        var host = hostContext.Host;
        var createHost = hostContext.CreateHost;
        // With no host yet there are no rows, so delete, move and edit could only fail; only an
        // add may create the host.
        if (createHost && mutation.Kind != ActivityMappingMutationKind.Add)
        {
            return Rejected("command.mapping.host.create.invalid", "A missing transformer host can be created only by adding one Mapping.", command.ActivitySettingId, activityEntry.JsonPointer);
        }
        // For a host that will be created, the live action list counts as empty, so the caller's
        // pre-image must be an empty array to pass the stale check.
        var currentHostActions = createHost
            ? new JArray()
            : (JArray)host["Transformers"]!;
        // Optimistic concurrency: if anything changed the host's actions since the caller captured
        // them, the command is refused rather than applied to rows it did not see.
        if (!JToken.DeepEquals(currentHostActions, currentActions))
        {
            return Rejected("command.mapping.preimage.stale", "The transformer actions changed after this Mapping mutation was prepared.", command.TransformerHostSettingId, createHost ? activityEntry.JsonPointer : $"/WorkflowPattern/{hostIndex}/Transformers");
        }

        if (!TryApplyMutation(
                state,
                activityEntry,
                currentHostActions,
                mutation,
                command.ActivitySettingId,
                out var desiredActions,
                out var description,
                out var noChange,
                out var mutationDiagnostic))
        {
            return new ActivityMappingMutationBuildResult(ActivityMappingMutationBuildStatus.Rejected, null, null, mutationDiagnostic);
        }
        // Only a move into its own position or an edit whose merged row equals the stored row sets
        // noChange; add and delete always change the list.
        if (noChange)
        {
            return new ActivityMappingMutationBuildResult(
                ActivityMappingMutationBuildStatus.NoChange,
                null,
                null,
                Diagnostic(
                    "command.mapping.noChange",
                    "The Mapping mutation leaves the private transformer host byte-for-byte unchanged.",
                    command.ActivitySettingId,
                    createHost ? activityEntry.JsonPointer : $"/WorkflowPattern/{hostIndex}/Transformers"));
        }

        // JSON, argument and invalid-operation failures while building the documents or change set
        // become a Rejected result; other exceptions propagate.
        try
        {
            // The desired document and editor state are built on deep clones, so this block does
            // not touch state.Document or state.EditorState.
            var desiredDocument = (JObject)state.Document.DeepClone();
            var desiredEditorState = (JObject)state.EditorState.DeepClone();
            var desiredPattern = (JArray)desiredDocument["WorkflowPattern"]!;
            // The activity keeps its pattern index in the clone, so the setting looked up there is
            // the clone's copy of the resolved activity.
            var desiredActivitySetting = WorkflowTemplateTextSemantics.GetPatternSetting(desiredDocument, activityEntry.PatternIndex);
            if (createHost)
            {
                // A new host is appended at the end of WorkflowPattern with the document's current
                // version, and the activity is linked to it by writing the host ID string into its
                // Transformers property.
                desiredPattern.Add(CreateTransformerHost(
                    command.TransformerHostSettingId,
                    ActivityTransformerHostMutationSemantics.GetDocumentVersion(workflowPattern),
                    desiredActions));
                desiredActivitySetting["Transformers"] = command.TransformerHostSettingId.ToString();
            }
            else
            {
                // An existing host keeps its position; only its Transformers array is replaced
                // with a clone of the desired rows.
                var desiredHost = (JObject)desiredPattern[hostIndex];
                desiredHost["Transformers"] = desiredActions.DeepClone();
            }
            var desiredState = WorkflowDocumentState.Create(desiredDocument, desiredEditorState);
            // Diffs the current and desired documents into forward and inverse operations, which
            // become the redo and undo halves of the change set.
            var binaryChange = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                description,
                null,
                state.Document,
                state.EditorState,
                desiredState.Document,
                desiredState.EditorState);
            var legacyError = string.Empty;
            // An empty diff is refused even though noChange was false, because the stored change
            // set must contain work. The forward operations are then applied to the original
            // state, and the applier's message is reported when it gives one.
            if (binaryChange.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    binaryChange.ForwardOperations,
                    out var legacyDocument,
                    out var legacyEditorState,
                    out legacyError))
            {
                return Rejected("command.mapping.changeSet.invalid", string.IsNullOrWhiteSpace(legacyError) ? "The Mapping mutation did not produce an exact change set." : legacyError, command.ActivitySettingId, activityEntry.JsonPointer);
            }
            var legacyState = WorkflowDocumentState.Create(legacyDocument!, legacyEditorState!);
            // Replay check: the state reached by applying the forward operations must deep-equal
            // the state that was built directly, otherwise the change set would record something
            // other than the requested edit.
            if (!JToken.DeepEquals(legacyState.Document, desiredState.Document) ||
                !JToken.DeepEquals(legacyState.EditorState, desiredState.EditorState))
            {
                return Rejected("command.mapping.replay.mismatch", "The Mapping mutation could not reproduce its requested state exactly.", command.ActivitySettingId, activityEntry.JsonPointer);
            }
            // The payload holds the canonical command, with the pre-image and the mutation object
            // as received, in the same four-property shape that TryReadPublicPayload accepts.
            var changeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                CreatePublicPayload(command, currentActions, mutation.Payload).ToString(Formatting.None),
                description,
                null,
                binaryChange.ForwardOperations,
                binaryChange.InverseOperations,
                binaryChange.AffectedSettingIds,
                binaryChange.AffectedJsonPointers,
                null);
            return new ActivityMappingMutationBuildResult(
                ActivityMappingMutationBuildStatus.Ready,
                changeSet,
                legacyState,
                Diagnostic("command.mapping.ready", "The Mapping mutation is ready to apply.", command.ActivitySettingId, activityEntry.JsonPointer));
        }
        catch (Exception exception) when (
            exception is JsonException or
            ArgumentException or
            InvalidOperationException)
        {
            return Rejected("command.mapping.change.invalid", exception.Message, command.ActivitySettingId, activityEntry.JsonPointer);
        }
    }

    /// <summary>
    /// Row indexes name existing rows, 0 through Count-1, while gap indexes name insertion points,
    /// 0 through Count, where gap i lies before row i and gap Count lies after the last row. Every
    /// edit is made on desiredActions, a clone of currentActions; checks always read the unchanged
    /// list.
    /// </summary>
    private static bool TryApplyMutation(
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        JArray currentActions,
        ParsedActivityMappingMutation mutation,
        Guid activitySettingId,
        out JArray desiredActions,
        out string description,
        out bool noChange,
        out WorkflowDiagnostic diagnostic)
    {
        desiredActions = (JArray)currentActions.DeepClone();
        description = GetDescription(mutation.Kind);
        noChange = false;
        // A placeholder with an empty message that is returned only on success; each failure
        // branch replaces it.
        diagnostic = Diagnostic("command.mapping.mutation.valid", string.Empty, null);
        switch (mutation.Kind)
        {
            case ActivityMappingMutationKind.Add:
                // Example: with three actions, gaps 0 through 3 are valid; gap 4 or -1 is
                // rejected.
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic("command.mapping.add.gap.invalid", "The Mapping insertion gap is outside the current transformer action list.", activitySettingId);
                    return false;
                }
                // Preset so that a missing Mapping object still reports a message, since the
                // validator is never called in that case.
                var addError = "A Mapping add requires one Mapping object.";
                if (mutation.Mapping == null || !TryValidateNewMapping(mutation.Mapping, state, activityEntry, activitySettingId, out addError))
                {
                    diagnostic = Diagnostic("command.mapping.add.value.invalid", addError, activitySettingId);
                    return false;
                }
                // A clone is inserted so the document does not share tokens with the parsed
                // mutation, which is also stored in the change set payload.
                desiredActions.Insert(mutation.RowIndex, mutation.Mapping.DeepClone());
                return true;

            case ActivityMappingMutationKind.Delete:
                // Only rows whose $type is the Mapping type can be deleted; other transformer
                // actions in the same list are refused.
                if (!TryGetMappingAt(currentActions, mutation.RowIndex, out _, out var deleteError))
                {
                    diagnostic = Diagnostic("command.mapping.delete.row.invalid", deleteError, activitySettingId);
                    return false;
                }
                desiredActions.RemoveAt(mutation.RowIndex);
                return true;

            case ActivityMappingMutationKind.Move:
                if (!TryGetMappingAt(currentActions, mutation.RowIndex, out _, out var moveError))
                {
                    diagnostic = Diagnostic("command.mapping.move.row.invalid", moveError, activitySettingId);
                    return false;
                }
                // The gap is checked against the list length before removal, so gap Count still
                // means after the last row.
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic("command.mapping.move.gap.invalid", "The Mapping destination gap is outside the current transformer action list.", activitySettingId);
                    return false;
                }
                var token = desiredActions[mutation.RowIndex];
                desiredActions.RemoveAt(mutation.RowIndex);
                // Taking the row out shifts every later gap down by one. Example: with four rows,
                // moving row 1 to gap 3 removes it, then inserts it at index 2, between the old
                // rows 2 and 3. Gaps 1 and 2 both put row 1 back at index 1.
                var insertionIndex = mutation.TargetGapIndex > mutation.RowIndex
                    ? mutation.TargetGapIndex - 1
                    : mutation.TargetGapIndex;
                desiredActions.Insert(insertionIndex, token);
                // The row ends where it started, so the move is reported as no change instead of
                // producing an empty diff.
                noChange = insertionIndex == mutation.RowIndex;
                return true;

            case ActivityMappingMutationKind.Edit:
                if (!TryGetMappingAt(currentActions, mutation.RowIndex, out var current, out var editError) ||
                    current == null)
                {
                    diagnostic = Diagnostic("command.mapping.edit.row.invalid", editError, activitySettingId);
                    return false;
                }
                var valueError = "A Mapping edit requires one replacement Mapping object.";
                if (mutation.Mapping == null ||
                    !TryValidateEditedMapping(current, mutation.Mapping, state, activityEntry, activitySettingId, out valueError))
                {
                    diagnostic = Diagnostic("command.mapping.edit.value.invalid", valueError, activitySettingId);
                    return false;
                }
                // Only editable properties are taken from the replacement. Validation has already
                // required every other property to match the stored row, so the merged row keeps
                // those stored values.
                var desiredMapping = MergeEditableMappingProperties(current, mutation.Mapping);
                // The stored row is replaced only when the merge differs. An edit that resends
                // identical values becomes NoChange.
                noChange = JToken.DeepEquals(current, desiredMapping);
                if (!noChange)
                {
                    desiredActions[mutation.RowIndex] = desiredMapping;
                }
                return true;

            default:
                diagnostic = Diagnostic("command.mapping.mutation.unsupported", "The Mapping mutation kind is unsupported.", activitySettingId);
                return false;
        }
    }

    /// <summary>
    /// Checks run in this order: exact Mapping type, unknown property names, required names, each
    /// value's type and range, then source and destination identity against the workflow. The error
    /// comes from the first check that fails.
    /// </summary>
    private static bool TryValidateNewMapping(
        JObject mapping,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        Guid activitySettingId,
        out string error)
    {
        error = string.Empty;
        if (!IsMapping(mapping))
        {
            error = "A Mapping add must contain the exact CreateMappingTransformerAction type.";
            return false;
        }
        // Unknown names are reported before missing ones, so a misspelt required property is named
        // as unsupported.
        var unknownProperty = mapping.Properties()
            .FirstOrDefault(property => !KnownMappingProperties.Contains(property.Name));
        if (unknownProperty != null)
        {
            error = $"A new Mapping cannot introduce the unsupported property '{unknownProperty.Name}'.";
            return false;
        }
        var missingProperty = RequiredNewMappingProperties
            .FirstOrDefault(propertyName => mapping.Property(propertyName, StringComparison.Ordinal) == null);
        if (missingProperty != null)
        {
            error = $"A new Mapping requires the property '{missingProperty}'.";
            return false;
        }

        // $type is skipped because IsMapping has already checked it and it has no entry in the
        // per-property validator.
        foreach (var property in mapping.Properties())
        {
            if (property.Name == "$type")
            {
                continue;
            }
            if (!TryValidateNewMappingProperty(property.Name, property.Value, activitySettingId, out error))
            {
                return false;
            }
        }
        // Source identity is checked before destination identity, and the error from the first
        // failure is kept.
        return TryValidateSourceIdentity(mapping, state, activityEntry, out error) &&
               TryValidateDestinationIdentity(mapping, activityEntry, out error);
    }

    /// <summary>
    /// Walks the union of property names in both rows. Names whose values are deep-equal are
    /// skipped, so a stored value that a new row could not carry does not block an edit. Any name
    /// that is added, removed or changed must be editable, still present, and valid. Identity is
    /// checked again only when an identity field changed.
    /// </summary>
    private static bool TryValidateEditedMapping(
        JObject current,
        JObject replacement,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        Guid activitySettingId,
        out string error)
    {
        error = string.Empty;
        // Example: a bare type name and one with a permitted assembly suffix both pass here, but
        // if the string differs from the stored $type, the loop below rejects it because $type is
        // not editable.
        if (!IsMapping(replacement))
        {
            error = "A Mapping edit must retain the exact CreateMappingTransformerAction type.";
            return false;
        }

        var propertyNames = new HashSet<string>(current.Properties().Select(property => property.Name), StringComparer.Ordinal);
        propertyNames.UnionWith(replacement.Properties().Select(property => property.Name));
        var sourceChanged = false;
        var destinationChanged = false;
        foreach (var propertyName in propertyNames)
        {
            var currentProperty = current.Property(propertyName, StringComparison.Ordinal);
            var replacementProperty = replacement.Property(propertyName, StringComparison.Ordinal);
            // Both sides present and deep-equal means untouched; this covers preserved properties
            // like IsActivityBinding, which may only be resent unchanged.
            if (currentProperty != null &&
                replacementProperty != null &&
                JToken.DeepEquals(currentProperty.Value, replacementProperty.Value))
            {
                continue;
            }
            if (!EditableMappingProperties.Contains(propertyName))
            {
                error = $"A Mapping edit cannot alter or remove the preserved property '{propertyName}'.";
                return false;
            }
            // An editable property that exists only in the stored row counts as removed, and
            // removal is refused so the row never loses a field.
            if (replacementProperty == null)
            {
                error = $"A Mapping edit cannot remove the editable property '{propertyName}'; set its explicit value instead.";
                return false;
            }
            if (!TryValidateEditableMappingProperty(propertyName, replacementProperty.Value, activitySettingId, out error))
            {
                return false;
            }
            // FromPath, ToPath and the namespace objects do not trigger identity checks; only
            // setting, direction and type fields do.
            sourceChanged |= propertyName is "FromSetting" or "FromDirection" or "FromType";
            destinationChanged |= propertyName is "ToSetting" or "ToDirection" or "ToType";
        }
        // The stored row is passed to the destination check so that a receiver activity's stored
        // ToDirection can be honoured, which an added Mapping cannot use.
        return (!sourceChanged || TryValidateSourceIdentity(replacement, state, activityEntry, out error)) &&
               (!destinationChanged || TryValidateDestinationIdentity(replacement, activityEntry, out error, current));
    }

    /// <summary>
    /// Starts from a clone of the stored row, so preserved properties and their order stay the
    /// same. Changed editable values are written over it, and editable names that the stored row
    /// lacked are appended by the JObject indexer.
    /// </summary>
    private static JObject MergeEditableMappingProperties(JObject current, JObject replacement)
    {
        var result = (JObject)current.DeepClone();
        foreach (var property in replacement.Properties())
        {
            var propertyName = property.Name;
            if (!EditableMappingProperties.Contains(propertyName))
            {
                continue;
            }
            var currentProperty = current.Property(propertyName, StringComparison.Ordinal);
            // Values that are unchanged keep the stored token instead of the replacement's copy.
            if (currentProperty == null || !JToken.DeepEquals(currentProperty.Value, property.Value))
            {
                result[propertyName] = property.Value.DeepClone();
            }
        }
        return result;
    }

    /// <summary>
    /// Editable names are sent to the shared validator first, so of the names reaching the switch
    /// only IsActivityBinding can pass.
    /// </summary>
    private static bool TryValidateNewMappingProperty(
        string propertyName,
        JToken value,
        Guid activitySettingId,
        out string error)
    {
        if (EditableMappingProperties.Contains(propertyName))
        {
            return TryValidateEditableMappingProperty(propertyName, value, activitySettingId, out error);
        }

        error = string.Empty;
        switch (propertyName)
        {
            case "Start":
            case "End":
                if (!TryReadInt32(value, out var boundary) || boundary != 0)
                {
                    error = $"A new Mapping property '{propertyName}' must be the canonical value 0.";
                    return false;
                }
                return true;

            case "IsActivityBinding":
                // Only a real JSON false passes; true, a string or null is refused for a new row.
                if (value.Type != JTokenType.Boolean || value.Value<bool>())
                {
                    error = "A new Mapping IsActivityBinding value must be false when present.";
                    return false;
                }
                return true;

            default:
                error = $"A new Mapping property '{propertyName}' is unsupported.";
                return false;
        }
    }

    /// <summary>
    /// Checks each editable property's JSON type and range on its own; whether a source or
    /// destination actually exists in the workflow is left to the identity checks.
    /// </summary>
    private static bool TryValidateEditableMappingProperty(
        string propertyName,
        JToken value,
        Guid activitySettingId,
        out string error)
    {
        error = string.Empty;
        switch (propertyName)
        {
            // Only the JSON type is checked, so an empty string passes and a JSON null is
            // rejected.
            case "FromPath":
            case "ToPath":
            case "Format":
            case "Remove":
            case "Lookup":
            case "Replace":
            case "ReplaceWith":
                if (value.Type != JTokenType.String)
                {
                    error = $"Mapping property '{propertyName}' must be a string.";
                    return false;
                }
                return true;

            // Any GUID string passes here, including the empty GUID; TryValidateSourceIdentity
            // decides whether an empty source is allowed.
            case "FromSetting":
                if (!TryReadGuid(value, out _))
                {
                    error = "Mapping FromSetting must be a GUID string.";
                    return false;
                }
                return true;

            case "ToSetting":
                // The destination may only be the activity that owns the host; a row aimed at
                // another setting, or at an empty GUID, is refused.
                if (!TryReadGuid(value, out var settingId) || settingId == Guid.Empty || settingId != activitySettingId)
                {
                    error = "Mapping ToSetting must be the current activity setting ID.";
                    return false;
                }
                return true;

            case "FromDirection":
                // Ranges are inclusive. FromDirection allows 2, which the source check treats as a
                // text/variable source, while ToDirection stops at 1.
                return TryValidateIntegerRange(value, 0, 2, propertyName, out error);

            case "ToDirection":
                return TryValidateIntegerRange(value, 0, 1, propertyName, out error);

            case "FromType":
            case "ToType":
                return TryValidateIntegerRange(value, 0, 16, propertyName, out error);

            case "Encoding":
                return TryValidateIntegerRange(value, 0, 12, propertyName, out error);

            case "TextFormat":
                return TryValidateIntegerRange(value, 0, 4, propertyName, out error);

            case "Truncation":
                return TryValidateIntegerRange(value, 0, 3, propertyName, out error);

            case "PaddingLength":
            case "TruncationLength":
                // No upper bound is applied beyond what fits in an int; zero is accepted.
                if (!TryReadInt32(value, out var length) || length < 0)
                {
                    error = $"Mapping property '{propertyName}' must be a non-negative integer.";
                    return false;
                }
                return true;

            case "Start":
            case "End":
                // Example: 1000000 passes, while 1000001 or -1 fails.
                if (!TryReadInt32(value, out var boundary) || boundary is < 0 or > 1000000)
                {
                    error = $"Mapping property '{propertyName}' must be an integer from 0 through 1000000.";
                    return false;
                }
                return true;

            case "FromNamespaces":
            case "ToNamespaces":
                // An empty object passes; any value that is not a string, including a nested
                // object or null, fails.
                if (!TryValidateNamespaceObject(value))
                {
                    error = $"Mapping property '{propertyName}' must be an object containing only string values.";
                    return false;
                }
                return true;

            case "AllowMessageStructureToChange":
                if (value.Type != JTokenType.Boolean)
                {
                    error = "Mapping AllowMessageStructureToChange must be a Boolean.";
                    return false;
                }
                return true;

            default:
                error = $"Mapping property '{propertyName}' is not editable by this command.";
                return false;
        }
    }

    /// <summary>
    /// Absent fields take defaults: FromType 7, FromDirection 2 and an empty FromSetting, so a row
    /// with none of the three counts as a valid text/variable source. Any other direction needs a
    /// source setting that is reachable from this activity, resolves to a workflow activity, and
    /// whose message type for that direction equals FromType.
    /// </summary>
    private static bool TryValidateSourceIdentity(
        JObject mapping,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        var fromType = 7;
        if (mapping["FromType"] != null && !TryReadInt32(mapping["FromType"], out fromType))
        {
            error = "Mapping FromType must be a canonical runtime MessageTypes integer.";
            return false;
        }
        var fromDirection = 2;
        if (mapping["FromDirection"] != null && !TryReadInt32(mapping["FromDirection"], out fromDirection))
        {
            error = "Mapping FromDirection must be a canonical direction integer.";
            return false;
        }
        var fromId = Guid.Empty;
        if (mapping["FromSetting"] != null && !TryReadGuid(mapping["FromSetting"], out fromId))
        {
            error = "Mapping FromSetting must be a GUID string.";
            return false;
        }

        // A text/variable source must keep all three fields at their defaults. A non-empty
        // FromSetting or a different FromType with direction 2 is refused.
        if (fromDirection == 2)
        {
            if (fromType != 7 || fromId != Guid.Empty)
            {
                error = "A text/variable Mapping source must use FromType 7, FromDirection 2, and an empty FromSetting.";
                return false;
            }
            return true;
        }
        if (fromId == Guid.Empty)
        {
            error = "A message Mapping source must identify a non-empty FromSetting.";
            return false;
        }
        // Whether this activity may read the source is checked before the source is resolved, and
        // the context's message is reported as it stands.
        var sourceValidation = WorkflowBindingSourceAvailabilityContext
            .ValidateStructuredSource(state, activityEntry, fromId, fromDirection);
        if (!sourceValidation.IsValid)
        {
            error = sourceValidation.Message;
            return false;
        }

        if (!state.Projection.TryResolveLogicalActivity(fromId, false, out var sourceEntry, out _) ||
            sourceEntry == null)
        {
            error = "A message Mapping source must identify one reachable workflow activity.";
            return false;
        }

        // Example: a non-receiver source with MessageType 3 read in direction 1 yields 3, so
        // FromType must be 3.
        if (!TryGetMessageTypeForDirection(sourceEntry.Setting, fromDirection, out var expectedType, out error))
        {
            return false;
        }
        if (fromType != expectedType)
        {
            error = "Mapping FromType must match the selected source activity and direction's canonical runtime MessageTypes value.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Unlike the source check, all three To fields are required here, because TryReadGuid and
    /// TryReadInt32 fail on a missing token. The direction must be the activity's fixed one unless
    /// the stored row exception below applies, and ToType must equal the message type for that
    /// direction.
    /// </summary>
    private static bool TryValidateDestinationIdentity(
        JObject mapping,
        WorkflowSettingEntry activityEntry,
        out string error,
        JObject? storedRow = null)
    {
        error = string.Empty;
        if (!TryReadGuid(mapping["ToSetting"], out var toId) ||
            activityEntry.SettingId == null ||
            toId != activityEntry.SettingId.Value)
        {
            error = "Mapping ToSetting must be the current activity setting ID.";
            return false;
        }
        if (!TryReadInt32(mapping["ToDirection"], out var toDirection))
        {
            error = "Mapping ToDirection must be a canonical direction integer.";
            return false;
        }

        // Example: a non-answering receiver has fixed direction 0. If the stored row holds
        // ToDirection 1 and the edit keeps 1, the rule accepts 1. A new row passes no stored row,
        // so it always gets the fixed direction.
        var expectedDirection = GetFixedActivityTransformerDestinationDirection(activityEntry.Setting);
        if (toDirection != expectedDirection &&
            IsStoredDestinationDirectionHonoured(storedRow, toDirection, activityEntry.Setting))
        {
            expectedDirection = toDirection;
        }
        if (toDirection != expectedDirection)
        {
            error = "Mapping ToDirection must be the current activity's fixed destination direction.";
            return false;
        }
        if (!TryReadInt32(mapping["ToType"], out var toType))
        {
            error = "Mapping ToType must be a canonical runtime MessageTypes integer.";
            return false;
        }
        // The type is looked up for expectedDirection, which matches toDirection once the check
        // above has passed.
        if (!TryGetMessageTypeForDirection(activityEntry.Setting, expectedDirection, out var expectedType, out error))
        {
            return false;
        }
        if (toType != expectedType)
        {
            error = "Mapping ToType must match the current activity's fixed destination message type.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// On success, returns the receiver root and a boundary index. For the root itself the boundary
    /// is its child count when it continues past the receiver, and 0 otherwise. For a direct child
    /// of the root it is that child's position in the root's list. On failure rootEntry is null.
    /// </summary>
    private static bool TryResolveRootLevelSourceBoundary(
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out WorkflowSettingEntry rootEntry,
        out int childBoundary,
        out string error)
    {
        rootEntry = null!;
        childBoundary = 0;
        error = string.Empty;
        if (activityEntry.Role == WorkflowSettingRole.RootActivity)
        {
            rootEntry = activityEntry;
            if (ShouldContinuePastReceiver(activityEntry.Setting))
            {
                var children = activityEntry.Setting["Activities"] as JArray;
                childBoundary = children?.Count ?? 0;
            }
            return true;
        }
        // The activity must be referenced exactly once and by the root itself; deeper nesting or
        // several references end with the error below.
        if (activityEntry.SettingId == null ||
            !state.Projection.TryGetSingleReference(activityEntry.SettingId.Value, out var reference) ||
            reference == null ||
            reference.Parent.Role != WorkflowSettingRole.RootActivity)
        {
            error = "Mapping sources require the current activity to be the receiver root or one of its direct activities.";
            return false;
        }
        rootEntry = reference.Parent;
        childBoundary = reference.ReferenceIndex;
        return true;
    }

    /// <summary>
    /// Scans the root's Activities for string entries that parse to childId. Succeeds only with
    /// exactly one match; with duplicates it returns false even though referenceIndex holds the
    /// last match found.
    /// </summary>
    private static bool TryGetRootChildReferenceIndex(
        WorkflowSettingEntry rootEntry,
        Guid childId,
        out int referenceIndex)
    {
        referenceIndex = -1;
        var children = rootEntry.Setting["Activities"] as JArray;
        if (children == null)
        {
            return false;
        }
        var matches = 0;
        for (var index = 0; index < children.Count; index++)
        {
            if (children[index].Type == JTokenType.String &&
                Guid.TryParse(children[index].Value<string>(), out var id) &&
                id == childId)
            {
                matches++;
                referenceIndex = index;
            }
        }
        return matches == 1;
    }

    /// <summary>
    /// Receivers never count as sources in this check. Direction 1 needs the Sent capability,
    /// direction 0 needs Response, and any other direction is unavailable.
    /// </summary>
    private static bool IsSourceDirectionAvailable(JObject setting, int direction)
    {
        if (IsReceiverSetting(setting))
        {
            return false;
        }
        var capabilities = WorkflowBindingSourceCapabilityPolicy.GetCapabilities(setting);
        return direction == 1
            ? capabilities.Sent
            : direction == 0 && capabilities.Response;
    }

    /// <summary>
    /// Any one of the four flags set to a real JSON true is enough; IsTrue treats strings such as
    /// "true" as false.
    /// </summary>
    private static bool ShouldContinuePastReceiver(JObject setting)
    {
        return IsTrue(setting["ReturnCustomResponse"]) ||
               IsTrue(setting["ExecutePostProcess"]) ||
               IsTrue(setting["ExecutePostProcessQuery"]) ||
               IsTrue(setting["MoveIntoDirectoryOnComplete"]);
    }

    private static bool IsTrue(JToken? value)
    {
        return value != null && value.Type == JTokenType.Boolean && value.Value<bool>();
    }

    /// <summary>
    /// The response type is used when direction 0 is asked of a non-receiver or direction 1 of a
    /// receiver, and only when ResponseMessageType is a positive integer. Otherwise MessageType is
    /// used, and 8 is returned when MessageType is absent. Example: a receiver with
    /// ResponseMessageType 0 and MessageType 5 gives 5 for either direction.
    /// </summary>
    internal static bool TryGetMessageTypeForDirection(
        JObject setting,
        int direction,
        out int messageType,
        out string error)
    {
        messageType = 8;
        error = string.Empty;
        if (((direction == 0 && !IsReceiverSetting(setting)) ||
             (direction == 1 && IsReceiverSetting(setting))) &&
            setting["ResponseMessageType"] != null)
        {
            // A malformed ResponseMessageType fails the lookup even when MessageType would be
            // valid.
            if (!TryReadInt32(setting["ResponseMessageType"], out var responseType))
            {
                error = "The source or destination activity has a non-canonical ResponseMessageType.";
                return false;
            }
            // Zero or a negative value falls through to MessageType.
            if (responseType > 0)
            {
                messageType = responseType;
                return true;
            }
        }
        if (setting["MessageType"] == null)
        {
            return true;
        }
        // On failure TryReadInt32 resets messageType to 0, so the default 8 is not returned with
        // the error.
        if (!TryReadInt32(setting["MessageType"], out messageType))
        {
            error = "The source or destination activity has a non-canonical MessageType.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// A $type that mentions the Receivers namespace marks a receiver, and so does the mere
    /// presence of WorkflowPatternName, since a JSON null value is still a token rather than C#
    /// null.
    /// </summary>
    private static bool IsReceiverSetting(JObject setting)
    {
        return setting["$type"]?.ToString().Contains(".Receivers.", StringComparison.OrdinalIgnoreCase) == true ||
               setting["WorkflowPatternName"] != null;
    }

    /// <summary>
    /// A non-string $type reduces to an empty name and never matches. The assembly suffix is cut at
    /// the first comma and the name trimmed before the case-insensitive lookup. This method does
    /// not itself require IsReceiverSetting.
    /// </summary>
    internal static bool IsAnsweringReceiverSetting(JObject setting)
    {
        var rawTypeName = setting["$type"]?.Type == JTokenType.String
            ? setting["$type"]!.Value<string>() ?? string.Empty
            : string.Empty;
        var separatorIndex = rawTypeName.IndexOf(',', StringComparison.Ordinal);
        var typeName = separatorIndex < 0
            ? rawTypeName
            : rawTypeName[..separatorIndex];
        return AnsweringReceiverTypeNames.Contains(typeName.Trim());
    }

    /// <summary>
    /// Example: a receiver whose $type is not in the answering set gets 0; an answering receiver,
    /// or any non-receiver activity, gets 1.
    /// </summary>
    internal static int GetFixedActivityTransformerDestinationDirection(JObject setting)
    {
        return IsReceiverSetting(setting) && !IsAnsweringReceiverSetting(setting)
            ? 0
            : 1;
    }

    /// <summary>
    /// True only when a stored row is given, the activity is a receiver, and the stored ToDirection
    /// is 0 or 1 and equals the requested one. A missing stored ToDirection counts as 0, so a
    /// request for 0 is then honoured.
    /// </summary>
    internal static bool IsStoredDestinationDirectionHonoured(
        JObject? storedRow,
        int toDirection,
        JObject activitySetting)
    {
        var direction = 0;
        return storedRow is not null &&
               IsReceiverSetting(activitySetting) &&
               (storedRow["ToDirection"] is null ||
                TryReadInt32(storedRow["ToDirection"], out direction)) &&
               direction is 0 or 1 &&
               direction == toDirection;
    }

    /// <summary>
    /// Uses the same property names that TryReadPublicPayload requires, so a stored payload can be
    /// read back as a command.
    /// </summary>
    private static JObject CreatePublicPayload(
        MutateActivityMappingV1 command,
        JArray expectedActions,
        JObject mutation)
    {
        return new JObject
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["transformerHostSettingId"] = command.TransformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions.DeepClone(),
            ["mutation"] = mutation.DeepClone()
        };
    }

    private static JObject CreateTransformerHost(Guid id, int version, JArray actions)
    {
        return new JObject
        {
            ["$type"] = CanonicalTransformerSettingType,
            ["Transformers"] = actions.DeepClone(),
            ["Id"] = id.ToString(),
            ["Version"] = version
        };
    }

    /// <summary>
    /// Accepts only an array of objects, with scalar or nested-array entries rejected; parse
    /// failures of the listed kinds return false. A clone is returned, so the result is independent
    /// of the parsed token.
    /// </summary>
    private static bool TryParseActions(string? actionsJson, out JArray actions)
    {
        actions = new JArray();
        try
        {
            if (WorkflowJsonSemantics.ParseToken(actionsJson ?? string.Empty) is not JArray parsed ||
                parsed.Any(action => action is not JObject))
            {
                return false;
            }
            actions = (JArray)parsed.DeepClone();
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only a top-level JSON object is parsed further; an array, a scalar or a parse exception
    /// gives false with a null mutation.
    /// </summary>
    private static bool TryParseMutation(string? mutationJson, out ParsedActivityMappingMutation? mutation)
    {
        mutation = null;
        try
        {
            return WorkflowJsonSemantics.ParseToken(mutationJson ?? string.Empty) is JObject value &&
                   TryParseMutation(value, out mutation);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The kind must be one of four lowercase strings with exact case, and each kind needs exactly
    /// its own property names. Any extra property, a missing one or a non-integer index gives
    /// false. Unused index slots are filled with -1.
    /// </summary>
    private static bool TryParseMutation(JObject value, out ParsedActivityMappingMutation? mutation)
    {
        mutation = null;
        if (value["kind"] is not JToken kindToken ||
            kindToken.Type != JTokenType.String)
        {
            return false;
        }
        var kind = value["kind"]!.Value<string>() ?? string.Empty;
        if (string.Equals(kind, "add", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "gapIndex", "mapping") &&
            TryReadInt32(value["gapIndex"], out var gapIndex) &&
            value["mapping"] is JObject mapping)
        {
            // For an add, the gap index goes into the row-index slot, which TryApplyMutation reads
            // as the insertion gap.
            mutation = new ParsedActivityMappingMutation(
                ActivityMappingMutationKind.Add,
                gapIndex,
                -1,
                (JObject)mapping.DeepClone(),
                (JObject)value.DeepClone());
            return true;
        }
        if (string.Equals(kind, "delete", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "rowIndex") &&
            TryReadInt32(value["rowIndex"], out var deleteIndex))
        {
            mutation = new ParsedActivityMappingMutation(
                ActivityMappingMutationKind.Delete,
                deleteIndex,
                -1,
                null,
                (JObject)value.DeepClone());
            return true;
        }
        if (string.Equals(kind, "move", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "rowIndex", "targetGapIndex") &&
            TryReadInt32(value["rowIndex"], out var rowIndex) &&
            TryReadInt32(value["targetGapIndex"], out var targetGapIndex))
        {
            mutation = new ParsedActivityMappingMutation(
                ActivityMappingMutationKind.Move,
                rowIndex,
                targetGapIndex,
                null,
                (JObject)value.DeepClone());
            return true;
        }
        if (string.Equals(kind, "edit", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "rowIndex", "mapping") &&
            TryReadInt32(value["rowIndex"], out var editIndex) &&
            value["mapping"] is JObject editMapping)
        {
            mutation = new ParsedActivityMappingMutation(
                ActivityMappingMutationKind.Edit,
                editIndex,
                -1,
                (JObject)editMapping.DeepClone(),
                (JObject)value.DeepClone());
            return true;
        }
        return false;
    }

    /// <summary>
    /// Equal counts plus every actual name being in the expected set means the names match exactly,
    /// compared with case; JSON object names are unique, so no duplicate can slip through.
    /// </summary>
    private static bool HasExactProperties(JObject value, params string[] propertyNames)
    {
        if (value.Properties().Count() != propertyNames.Length)
        {
            return false;
        }
        var expected = new HashSet<string>(propertyNames, StringComparer.Ordinal);
        return value.Properties().All(property => expected.Contains(property.Name));
    }

    /// <summary>
    /// Fails both for an index outside 0 through Count-1 and for a row that is not a Mapping
    /// object, with a separate message for each case.
    /// </summary>
    private static bool TryGetMappingAt(
        JArray actions,
        int index,
        out JObject mapping,
        out string error)
    {
        mapping = null!;
        error = string.Empty;
        if (index < 0 || index >= actions.Count)
        {
            error = "The Mapping row index is outside the current transformer action list.";
            return false;
        }
        if (actions[index] is not JObject action || !IsMapping(action))
        {
            error = "The selected transformer action row is not a Mapping and cannot be changed by this command.";
            return false;
        }
        mapping = action;
        return true;
    }

    /// <summary>
    /// A missing or non-string $type is never a Mapping; the name and any assembly suffix are
    /// checked by IsExactType.
    /// </summary>
    private static bool IsMapping(JObject value)
    {
        return value["$type"] is JToken typeToken &&
               typeToken.Type == JTokenType.String &&
               IsExactType(value["$type"]!.Value<string>() ?? string.Empty, MappingType);
    }

    /// <summary>
    /// Example: the all-zero GUID string parses but is refused here.
    /// </summary>
    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return TryReadGuid(token, out value) && value != Guid.Empty;
    }

    /// <summary>
    /// Only JSON string tokens are parsed; a GUID stored as another token type fails.
    /// </summary>
    private static bool TryReadGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return token != null &&
               token.Type == JTokenType.String &&
               Guid.TryParse(token.Value<string>(), out value);
    }

    /// <summary>
    /// Only integer tokens are read, so 1.0 or "1" fails. An integer that does not fit in an int,
    /// such as 3000000000, raises an exception that is caught here and gives false with value 0.
    /// </summary>
    private static bool TryReadInt32(JToken? token, out int value)
    {
        value = 0;
        if (token is null || token.Type != JTokenType.Integer)
        {
            return false;
        }
        try
        {
            value = token.Value<int>();
            return true;
        }
        catch (Exception exception) when (
            exception is FormatException or
            OverflowException or
            InvalidCastException)
        {
            value = 0;
            return false;
        }
    }

    private static bool TryValidateIntegerRange(
        JToken value,
        int minimum,
        int maximum,
        string propertyName,
        out string error)
    {
        error = string.Empty;
        // Both bounds are inclusive; a non-integer token gives the same range message.
        if (!TryReadInt32(value, out var parsed) || parsed < minimum || parsed > maximum)
        {
            error = $"Mapping property '{propertyName}' must be an integer from {minimum} to {maximum}.";
            return false;
        }
        return true;
    }

    private static bool TryValidateNamespaceObject(JToken value)
    {
        return value is JObject values && values.Properties().All(property =>
            property.Value.Type == JTokenType.String);
    }

    private static bool IsExactType(string rawTypeName, string expectedTypeName)
    {
        // Everything before the first comma is the type name, which must equal the expected name
        // exactly after trimming. A name with no comma needs no further checks.
        var separatorIndex = rawTypeName.IndexOf(',');
        var requestedTypeName = separatorIndex < 0
            ? rawTypeName
            : rawTypeName[..separatorIndex];
        if (!string.Equals(requestedTypeName.Trim(), expectedTypeName, StringComparison.Ordinal))
        {
            return false;
        }
        if (separatorIndex < 0)
        {
            return true;
        }

        // The type name must match exactly, and the assembly's simple name must be DravaZoWorkflow
        // in any case. If more qualifiers follow the simple name, the full assembly name must also
        // match an assembly loaded in the current AppDomain. A bare type name with no assembly
        // part is accepted.
        var requestedAssemblyName = rawTypeName[(separatorIndex + 1)..].Trim();
        try
        {
            // An assembly name that AssemblyName cannot parse raises an exception that the catch
            // below turns into false.
            var requestedAssembly = new AssemblyName(requestedAssemblyName);
            if (!string.Equals(requestedAssembly.Name, "DravaZoWorkflow", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // A comma left in the assembly part means version, culture or key qualifiers follow.
            // Only then must a loaded assembly with the same full name exist.
            return !requestedAssemblyName.Contains(',', StringComparison.Ordinal) ||
                   AppDomain.CurrentDomain.GetAssemblies().Any(assembly =>
                   {
                       var actualAssembly = assembly.GetName();
                       return string.Equals(
                           actualAssembly.FullName,
                           requestedAssembly.FullName,
                           StringComparison.OrdinalIgnoreCase);
                   });
        }
        catch (Exception exception) when (exception is ArgumentException or FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// The text becomes the change set's description, which Build passes to both the diff builder
    /// and the final change set.
    /// </summary>
    private static string GetDescription(ActivityMappingMutationKind kind)
    {
        return kind switch
        {
            ActivityMappingMutationKind.Add => "Add Mapping transformer",
            ActivityMappingMutationKind.Delete => "Delete Mapping transformer",
            ActivityMappingMutationKind.Move => "Move Mapping transformer",
            ActivityMappingMutationKind.Edit => "Edit Mapping transformer",
            _ => "Mutate Mapping transformer"
        };
    }

    private static ActivityMappingMutationBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
    {
        return new ActivityMappingMutationBuildResult(
            ActivityMappingMutationBuildStatus.Rejected,
            null,
            null,
            Diagnostic(code, message, settingId, jsonPointer));
    }

    /// <summary>
    /// Every diagnostic from this class uses Error severity and the Command source, including the
    /// no-change and ready results.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
    {
        return new WorkflowDiagnostic(
            code,
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId,
            jsonPointer,
            null,
            "Command");
    }
}
