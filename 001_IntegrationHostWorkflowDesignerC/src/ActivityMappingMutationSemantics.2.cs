/*
 * Validates and applies one add, delete, move or edit of a Mapping row in the transformer action
 * list tied to a workflow activity, and turns the result into an undoable change set. The command
 * payload is parsed into a typed mutation. The activity and its transformer host are resolved from
 * the document state. The caller's expected actions are checked against the host's current
 * actions. The mutation is applied to a copy, and each Mapping is checked for type, properties,
 * value ranges and source and destination identity. Build then diffs the cloned document against
 * the original, replays the forward operations and requires the replay to reproduce the requested
 * state exactly.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;

/// <summary>
/// Stateless helpers. Every member is static, and the only shared data are the read-only property
/// sets and type-name constants below, so calls need no ordering.
/// </summary>
internal static class ActivityMappingMutationSemantics
{
    /// <summary>
    /// Written as the "$type" of any transformer host that CreateTransformerHost builds when an
    /// activity has none yet.
    /// </summary>
    private const string CanonicalTransformerSettingType = "DravaZo.Functions.Settings.TransformerSetting, DravaZoWorkflow";
    /// <summary>
    /// A bare type name without an assembly part. IsExactType compares it ordinally against the
    /// part of a "$type" value before the first comma, so only that type counts as a Mapping row.
    /// </summary>
    private const string MappingType = "DravaZo.Functions.Settings.CreateMappingTransformerAction";
    /// <summary>
    /// Properties that an edit may change. TryValidateEditedMapping rejects a difference in any
    /// other property, and MergeEditableMappingProperties copies only these into the merged row.
    /// </summary>
    private static readonly HashSet<string> EditableMappingProperties = new(StringComparer.Ordinal)
    {
        "FromPath", "FromSetting", "FromDirection", "FromType", "FromNamespaces",
        "ToPath", "ToSetting", "ToDirection", "ToType", "ToNamespaces",
        "Start", "End", "Encoding", "Format", "TextFormat", "Truncation",
        "TruncationLength", "PaddingLength", "Remove", "Replace", "ReplaceWith",
        "Lookup", "AllowMessageStructureToChange",
    };

    /// <summary>
    /// Editable properties plus "$type" and "IsActivityBinding", 25 names in all. A new Mapping
    /// carrying any name outside this set is rejected before its values are checked.
    /// </summary>
    private static readonly HashSet<string> KnownMappingProperties = new(StringComparer.Ordinal)
    {
        "$type", "FromPath", "FromSetting", "FromDirection", "FromType", "FromNamespaces",
        "ToPath", "ToSetting", "ToDirection", "ToType", "ToNamespaces", "Start", "End",
        "Encoding", "Format", "IsActivityBinding", "TextFormat", "Truncation",
        "TruncationLength", "PaddingLength", "Remove", "Replace", "ReplaceWith",
        "Lookup", "AllowMessageStructureToChange",
    };

    /// <summary>
    /// Every add must carry these 11 properties, the type plus the full source and destination
    /// identity. Range and identity checks therefore never see an absent source or destination
    /// field on a new row.
    /// </summary>
    private static readonly string[] RequiredNewMappingProperties =
    {
        "$type", "FromPath", "FromSetting", "FromDirection", "FromType", "FromNamespaces",
        "ToPath", "ToSetting", "ToDirection", "ToType", "ToNamespaces",
    };

    /// <summary>
    /// Exposes the private source-identity check to callers outside this class. A caller can
    /// validate an arbitrary transformer action against the activity without building a mutation.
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
    /// Derives the only destination a Mapping on this activity may target: the activity's own
    /// setting ID, direction 0 for a receiver and 1 otherwise, and that direction's message type.
    /// It fails when the activity has no setting ID or its message-type properties are not
    /// integers.
    /// </summary>
    internal static bool TryGetFixedActivityTransformerDestination(
        WorkflowSettingEntry activityEntry,
        out Guid settingId,
        out int direction,
        out int messageType,
        out string error)
    {
        // A missing SettingId becomes Guid.Empty, so the single check below covers both absent and
        // empty IDs.
        settingId = activityEntry.SettingId ?? Guid.Empty;
        direction = IsReceiverSetting(activityEntry.Setting) ? 0 : 1;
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
    /// Thin pass-through, so callers can resolve the host through this class with the same
    /// semantics that Build uses.
    /// </summary>
    internal static bool TryResolvePrivateActivityTransformerHost(
        JArray workflowPattern,
        WorkflowSettingEntry activityEntry,
        Guid requestedHostId,
        out ActivityTransformerHostMutationContext context,
        out WorkflowDiagnostic? diagnostic)
    {
        return ActivityTransformerHostMutationSemantics.TryResolve(
            workflowPattern,
            activityEntry,
            requestedHostId,
            out context,
            out diagnostic);
    }

    /// <summary>
    /// Builds a host object with the same shape that Build appends when it creates a missing host.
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
    /// Validates the public JSON form of the command and converts it to the typed command that
    /// Build accepts. The payload must have exactly four properties. Both IDs must be non-empty
    /// GUID strings, expectedActions must be an array of objects, and mutation must parse as one
    /// supported operation. Whether the two IDs differ is checked later in Build.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken? payloadToken,
        out MutateActivityMappingV1 command)
    {
        // Placeholder with empty IDs and empty array and object JSON, so the out value is defined
        // even when parsing fails.
        command = new MutateActivityMappingV1(Guid.Empty, Guid.Empty, "[]", "{}");
        if (payloadToken is not JObject payload
            || !HasExactProperties(payload, "activitySettingId", "transformerHostSettingId", "expectedActions", "mutation")
            || !TryReadNonEmptyGuid(payload["activitySettingId"], out var activityId)
            || !TryReadNonEmptyGuid(payload["transformerHostSettingId"], out var hostId)
            || payload["expectedActions"] is not JArray expectedActions
            || expectedActions.Any(action => action is not JObject)
            || payload["mutation"] is not JObject mutationValue
            || !TryParseMutation(mutationValue, out _))
        {
            return false;
        }

        // Both parts are stored as compact JSON text. Build parses them again, so this method and
        // Build share one representation.
        command = new MutateActivityMappingV1(
            activityId,
            hostId,
            expectedActions.ToString(Newtonsoft.Json.Formatting.None),
            mutationValue.ToString(Newtonsoft.Json.Formatting.None));
        return true;
    }

    /// <summary>
    /// Produces a Ready, NoChange or Rejected result. Checks run in a fixed order: history group,
    /// identities, preimage JSON, mutation JSON, activity resolution, host resolution, stale
    /// preimage, then the mutation itself. The first failure decides the diagnostic. Only a Ready
    /// result carries a change set and the next state; the input state is never modified, since all
    /// edits happen on deep clones.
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

        // Any supplied group ID is refused. Every change set built below passes historyGroupId
        // null.
        if (historyGroupId.HasValue)
        {
            return Rejected("command.mapping.group.invalid", "A Mapping mutation is one discrete history item and cannot join a history group.", command.ActivitySettingId);
        }

        // Rejects both IDs being empty and the activity naming itself as its own host. For
        // example, an activity ID equal to the host ID fails here before any JSON is parsed.
        if (command.ActivitySettingId == Guid.Empty
            || command.TransformerHostSettingId == Guid.Empty
            || command.ActivitySettingId == command.TransformerHostSettingId)
        {
            return Rejected("command.mapping.identity.invalid", "The activity and transformer host must have distinct, non-empty setting IDs.", command.ActivitySettingId);
        }

        if (!TryParseActions(command.ExpectedActionsJson, out var expectedActions))
        {
            return Rejected("command.mapping.preimage.invalid", "ExpectedActionsJson must contain one JSON array whose entries are all objects.", command.TransformerHostSettingId);
        }

        // The parser may succeed yet leave the out value null to the compiler's eye, so both
        // outcomes are treated as invalid mutation JSON.
        if (!TryParseMutation(command.MutationJson, out var mutation) || mutation is null)
        {
            return Rejected("command.mapping.mutation.invalid", "MutationJson must contain exactly one supported Mapping add, delete, move, or edit operation.", command.TransformerHostSettingId);
        }

        // Disabled activities are not resolved, so a Mapping on a disabled activity is rejected
        // with the projection's own diagnostic.
        if (!state.Projection.TryResolveLogicalActivity(
                command.ActivitySettingId,
                allowDisabled: false,
                out var activityEntry,
                out var diagnostic)
            || activityEntry is null)
        {
            return new ActivityMappingMutationBuildResult(
                ActivityMappingMutationBuildStatus.Rejected,
                null,
                null,
                diagnostic);
        }

        if (state.Document["WorkflowPattern"] is not JArray workflowPattern)
        {
            return Rejected("command.mapping.document.invalid", "WorkflowPattern must be an array.", command.ActivitySettingId, "/WorkflowPattern");
        }

        // Besides locating the host, the context may report that no host exists yet (CreateHost).
        // In that case HostIndex and Host are not used below.
        if (!ActivityTransformerHostMutationSemantics.TryResolve(
                workflowPattern,
                activityEntry,
                command.TransformerHostSettingId,
                out var hostContext,
                out diagnostic)
            || hostContext is null)
        {
            return new ActivityMappingMutationBuildResult(
                ActivityMappingMutationBuildStatus.Rejected,
                null,
                null,
                diagnostic);
        }

        var hostIndex = hostContext.HostIndex;
        var host = hostContext.Host;
        var createHost = hostContext.CreateHost;
        // A new host would start empty, so delete, move and edit have no row to act on. Only an
        // add may create the host.
        if (createHost && mutation.Kind != ActivityMappingMutationKind.Add)
        {
            return Rejected(
                "command.mapping.host.create.invalid",
                "A missing transformer host can be created only by adding one Mapping.",
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }

        // Optimistic concurrency check. The caller sends the action list it saw, and any
        // difference in content or order from the current list rejects the command. When the host
        // is about to be created the current list is an empty array, so the caller must have sent
        // [].
        var currentActions = createHost ? new JArray() : (JArray)host["Transformers"]!;
        if (!JToken.DeepEquals(currentActions, expectedActions))
        {
            return Rejected(
                "command.mapping.preimage.stale",
                "The transformer actions changed after this Mapping mutation was prepared.",
                command.TransformerHostSettingId,
                createHost ? activityEntry.JsonPointer : $"/WorkflowPattern/{hostIndex}/Transformers");
        }

        // Works on a clone of currentActions, so a rejected mutation leaves the document
        // untouched.
        if (!TryApplyMutation(
                state,
                activityEntry,
                currentActions,
                mutation,
                command.ActivitySettingId,
                out var desiredActions,
                out var description,
                out var noChange,
                out diagnostic))
        {
            return new ActivityMappingMutationBuildResult(
                ActivityMappingMutationBuildStatus.Rejected,
                null,
                null,
                diagnostic);
        }

        // A move back into its own slot, or an edit that changes no value, returns NoChange with
        // no change set. The diagnostic points at the activity when the host would have been
        // created, and at the host's Transformers array otherwise.
        if (noChange)
        {
            return new ActivityMappingMutationBuildResult(
                ActivityMappingMutationBuildStatus.NoChange,
                null,
                null,
                Diagnostic(
                    "command.mapping.noChange",
                    string.Empty,
                    settingId: command.ActivitySettingId,
                    jsonPointer: createHost ? activityEntry.JsonPointer : $"/WorkflowPattern/{hostIndex}/Transformers"));
        }

        try
        {
            // Both document and editor state are cloned. The change set is derived by comparing
            // these clones with the untouched originals.
            var nextDocument = (JObject)state.Document.DeepClone();
            var nextEditorState = (JObject)state.EditorState.DeepClone();
            var nextWorkflowPattern = (JArray)nextDocument["WorkflowPattern"]!;
            var nextActivityPattern = WorkflowTemplateTextSemantics.GetPatternSetting(nextDocument, activityEntry.PatternIndex);
            // The new host takes its version from the original workflow pattern. The activity's
            // Transformers property is then set to the new host's ID string, which links the
            // activity to its host.
            if (createHost)
            {
                nextWorkflowPattern.Add(CreateTransformerHost(
                    command.TransformerHostSettingId,
                    ActivityTransformerHostMutationSemantics.GetDocumentVersion(workflowPattern),
                    desiredActions));
                nextActivityPattern["Transformers"] = command.TransformerHostSettingId.ToString();
            }
            else
            {
                ((JObject)nextWorkflowPattern[hostIndex])["Transformers"] = desiredActions.DeepClone();
            }
            var requestedNextState = WorkflowDocumentState.Create(nextDocument, nextEditorState);
            // Diffs the original against the requested state to get forward and inverse
            // operations. The command's own kind and payload are attached later, when the typed
            // change set is built.
            var changeSet = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                description,
                historyGroupId: null,
                state.Document,
                state.EditorState,
                requestedNextState.Document,
                requestedNextState.EditorState);
            var replayError = string.Empty;
            // An empty forward list means the diff saw no difference even though the mutation
            // reported a change, and that is rejected. Otherwise the forward operations are
            // replayed on the original state to prove they apply as one atomic step.
            if (changeSet.ForwardOperations.Count == 0
                || !WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    changeSet.ForwardOperations,
                    out var replayedDocument,
                    out var replayedEditorState,
                    out replayError))
            {
                return Rejected(
                    "command.mapping.changeSet.invalid",
                    string.IsNullOrWhiteSpace(replayError) ? "The Mapping mutation did not produce an exact change set." : replayError,
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            var nextState = WorkflowDocumentState.Create(replayedDocument, replayedEditorState);
            // The replayed result must deep-equal the requested state in both document and editor
            // state. The recorded operations then reproduce exactly what the mutation asked for,
            // and undo and redo stay consistent.
            if (!JToken.DeepEquals(nextState.Document, requestedNextState.Document)
                || !JToken.DeepEquals(nextState.EditorState, requestedNextState.EditorState))
            {
                return Rejected(
                    "command.mapping.replay.mismatch",
                    "The Mapping mutation could not reproduce its requested state exactly.",
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            // Rebuilds the public payload from the parsed values, so the stored command JSON has
            // the same four-property shape that TryReadPublicPayload accepts.
            var publicPayload = CreatePublicPayload(command, expectedActions, mutation.Payload);
            var typedChangeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                publicPayload.ToString(Newtonsoft.Json.Formatting.None),
                description,
                historyGroupId: null,
                changeSet.ForwardOperations,
                changeSet.InverseOperations,
                changeSet.AffectedSettingIds,
                changeSet.AffectedJsonPointers);

            return new ActivityMappingMutationBuildResult(
                ActivityMappingMutationBuildStatus.Ready,
                typedChangeSet,
                nextState,
                Diagnostic(
                    "command.mapping.ready",
                    string.Empty,
                    settingId: command.ActivitySettingId,
                    jsonPointer: activityEntry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            return Rejected(
                "command.mapping.change.invalid",
                exception.Message,
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }
    }

    /// <summary>
    /// Applies one parsed mutation to a clone of the current actions and reports the desired list,
    /// a history description, whether nothing changed and a diagnostic. On success the diagnostic
    /// is a "mutation.valid" placeholder with no setting ID. On failure it names the specific row,
    /// gap or value problem.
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
        out WorkflowDiagnostic? diagnostic)
    {
        desiredActions = (JArray)currentActions.DeepClone();
        description = GetDescription(mutation.Kind);
        noChange = false;
        diagnostic = Diagnostic(
            "command.mapping.mutation.valid",
            string.Empty,
            settingId: null);

        switch (mutation.Kind)
        {
            case ActivityMappingMutationKind.Add:
                // Gaps lie between rows, so a list of 3 actions has valid gaps 0 through 3, and
                // gap 3 appends at the end.
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic("command.mapping.add.gap.invalid", "The Mapping insertion gap is outside the current transformer action list.", settingId: activitySettingId);
                    return false;
                }
                // Used only when no mapping object was supplied; otherwise the validator
                // overwrites this message.
                string validationError = "A Mapping add requires one Mapping object.";
                if (mutation.Mapping is null || !TryValidateNewMapping(mutation.Mapping, state, activityEntry, activitySettingId, out validationError))
                {
                    diagnostic = Diagnostic("command.mapping.add.value.invalid", validationError, settingId: activitySettingId);
                    return false;
                }

                // Inserts a clone, so the parsed mutation keeps its own Mapping for the public
                // payload.
                desiredActions.Insert(mutation.RowIndex, mutation.Mapping.DeepClone());
                return true;

            case ActivityMappingMutationKind.Delete:
                // Only a row that is itself a Mapping may be deleted, so other transformer action
                // types in the list stay untouched.
                if (!TryGetMappingAt(currentActions, mutation.RowIndex, out _, out var deleteError))
                {
                    diagnostic = Diagnostic("command.mapping.delete.row.invalid", deleteError, settingId: activitySettingId);
                    return false;
                }

                desiredActions.RemoveAt(mutation.RowIndex);
                return true;

            case ActivityMappingMutationKind.Move:
                if (!TryGetMappingAt(currentActions, mutation.RowIndex, out _, out var moveError))
                {
                    diagnostic = Diagnostic("command.mapping.move.row.invalid", moveError, settingId: activitySettingId);
                    return false;
                }

                // The target is a gap in the list before removal, so the valid range is 0 through
                // Count.
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic("command.mapping.move.gap.invalid", "The Mapping destination gap is outside the current transformer action list.", settingId: activitySettingId);
                    return false;
                }

                var movedAction = desiredActions[mutation.RowIndex];
                desiredActions.RemoveAt(mutation.RowIndex);
                // Removing the row shifts later gaps down by one. Moving row 1 to gap 4 in a list
                // of 5 inserts at index 3. Gap 1 or gap 2 both give index 1, which is the row's
                // own slot, so noChange is set below.
                var insertionIndex = mutation.TargetGapIndex > mutation.RowIndex
                    ? mutation.TargetGapIndex - 1
                    : mutation.TargetGapIndex;
                desiredActions.Insert(insertionIndex, movedAction);
                noChange = insertionIndex == mutation.RowIndex;
                return true;

            case ActivityMappingMutationKind.Edit:
                if (!TryGetMappingAt(currentActions, mutation.RowIndex, out var currentMapping, out var editRowError) || currentMapping is null)
                {
                    diagnostic = Diagnostic("command.mapping.edit.row.invalid", editRowError, settingId: activitySettingId);
                    return false;
                }

                string editError = "A Mapping edit requires one replacement Mapping object.";
                // The replacement is checked against the current row, so only editable properties
                // may differ and none may be dropped.
                if (mutation.Mapping is null || !TryValidateEditedMapping(currentMapping, mutation.Mapping, state, activityEntry, activitySettingId, out editError))
                {
                    diagnostic = Diagnostic("command.mapping.edit.value.invalid", editError, settingId: activitySettingId);
                    return false;
                }

                // The merge starts from the current row, so preserved properties and their order
                // carry over unchanged.
                var editedMapping = MergeEditableMappingProperties(currentMapping, mutation.Mapping);
                // When every editable value already matches, the row is not replaced and the
                // caller returns NoChange.
                noChange = JToken.DeepEquals(currentMapping, editedMapping);
                if (!noChange)
                {
                    desiredActions[mutation.RowIndex] = editedMapping;
                }

                return true;
            default:
                diagnostic = Diagnostic("command.mapping.mutation.unsupported", "The Mapping mutation kind is unsupported.", settingId: activitySettingId);
                return false;
        }
    }

    /// <summary>
    /// Checks a Mapping for an add. The type must be exact, every property must be known and all
    /// required properties present. Each value is then checked by name, and finally the source must
    /// be reachable and the destination must be this activity. The first failure's message is
    /// returned.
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

        var unknownProperty = mapping.Properties().FirstOrDefault(property => !KnownMappingProperties.Contains(property.Name));
        if (unknownProperty is not null)
        {
            error = $"A new Mapping cannot introduce the unsupported property '{unknownProperty.Name}'.";
            return false;
        }

        // Lookup is by ordinal name, so a differently cased property does not satisfy the
        // requirement. It would already have been rejected above as unknown.
        var missingProperty = RequiredNewMappingProperties.FirstOrDefault(propertyName => mapping.Property(propertyName, StringComparison.Ordinal) is null);
        if (missingProperty is not null)
        {
            error = $"A new Mapping requires the property '{missingProperty}'.";
            return false;
        }

        // "$type" was already checked by IsMapping. Each remaining value goes through the
        // per-property validator.
        foreach (var property in mapping.Properties().Where(property => property.Name != "$type"))
        {
            if (!TryValidateNewMappingProperty(property.Name, property.Value, activitySettingId, out error))
            {
                return false;
            }
        }

        // Source identity is checked before destination identity, so a source error is the one
        // reported when both are wrong.
        return TryValidateSourceIdentity(mapping, state, activityEntry, out error)
            && TryValidateDestinationIdentity(mapping, activityEntry, out error);
    }

    /// <summary>
    /// Checks an edit by comparing the current row and its replacement over the union of their
    /// property names. A property that is equal in both is skipped. A non-editable property that
    /// differs, appears or disappears is rejected. An editable property may change or be added but
    /// not removed. Source and destination identity are checked again only when one of their
    /// defining properties changed.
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
        if (!IsMapping(replacement))
        {
            error = "A Mapping edit must retain the exact CreateMappingTransformerAction type.";
            return false;
        }

        // Taking the union catches properties present on only one side. A preserved property such
        // as IsActivityBinding missing from the replacement therefore counts as altered and is
        // rejected below.
        var allNames = new HashSet<string>(current.Properties().Select(property => property.Name), StringComparer.Ordinal);
        allNames.UnionWith(replacement.Properties().Select(property => property.Name));
        var sourceChanged = false;
        var destinationChanged = false;
        foreach (var propertyName in allNames)
        {
            var currentProperty = current.Property(propertyName, StringComparison.Ordinal);
            var replacementProperty = replacement.Property(propertyName, StringComparison.Ordinal);
            if (currentProperty is not null
                && replacementProperty is not null
                && JToken.DeepEquals(currentProperty.Value, replacementProperty.Value))
            {
                continue;
            }

            if (!EditableMappingProperties.Contains(propertyName))
            {
                error = $"A Mapping edit cannot alter or remove the preserved property '{propertyName}'.";
                return false;
            }

            if (replacementProperty is null)
            {
                error = $"A Mapping edit cannot remove the editable property '{propertyName}'; set its explicit value instead.";
                return false;
            }

            if (!TryValidateEditableMappingProperty(propertyName, replacementProperty.Value, activitySettingId, out error))
            {
                return false;
            }

            // Only setting, direction and type define a source or destination identity. A change
            // to a path or namespace alone skips the identity checks.
            sourceChanged |= propertyName is "FromSetting" or "FromDirection" or "FromType";
            destinationChanged |= propertyName is "ToSetting" or "ToDirection" or "ToType";
        }

        if (sourceChanged && !TryValidateSourceIdentity(replacement, state, activityEntry, out error))
        {
            return false;
        }

        return !destinationChanged || TryValidateDestinationIdentity(replacement, activityEntry, out error);
    }

    /// <summary>
    /// Returns a clone of the current row with each differing editable value copied from the
    /// replacement. Non-editable properties on the replacement are ignored here because validation
    /// has already required them to match.
    /// </summary>
    private static JObject MergeEditableMappingProperties(JObject current, JObject replacement)
    {
        var merged = (JObject)current.DeepClone();
        foreach (var replacementProperty in replacement.Properties())
        {
            var propertyName = replacementProperty.Name;
            if (!EditableMappingProperties.Contains(propertyName))
            {
                continue;
            }

            var currentProperty = current.Property(propertyName, StringComparison.Ordinal);
            if (currentProperty is not null && JToken.DeepEquals(currentProperty.Value, replacementProperty.Value))
            {
                continue;
            }

            merged[propertyName] = replacementProperty.Value.DeepClone();
        }

        return merged;
    }

    /// <summary>
    /// Values on a new Mapping: editable names use the same rules as edits, and the other known
    /// names are handled by the switch below. IsActivityBinding, when present, must be the Boolean
    /// false.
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
                if (!TryReadInt32(value, out var zero) || zero != 0)
                {
                    error = $"A new Mapping property '{propertyName}' must be the canonical value 0.";
                    return false;
                }

                return true;
            case "IsActivityBinding":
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
    /// Per-property value rules shared by add and edit. Strings must be JSON strings. Enumerated
    /// integers must fall in inclusive ranges, so FromDirection accepts 0, 1 or 2 and ToDirection
    /// only 0 or 1. Lengths must not be negative. Namespace maps must hold only string values. Any
    /// name not listed is reported as not editable.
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
            // The empty GUID is accepted here; TryValidateSourceIdentity decides whether it is
            // allowed for the given direction.
            case "FromSetting":
                if (!TryReadGuid(value, out _))
                {
                    error = "Mapping FromSetting must be a GUID string.";
                    return false;
                }

                return true;
            // A destination can only be the activity the command targets. A GUID that parses but
            // belongs to another setting, or is empty, fails.
            case "ToSetting":
                if (!TryReadGuid(value, out var destinationId)
                    || destinationId == Guid.Empty
                    || destinationId != activitySettingId)
                {
                    error = "Mapping ToSetting must be the current activity setting ID.";
                    return false;
                }

                return true;
            case "FromDirection":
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
                if (!TryReadInt32(value, out var length) || length < 0)
                {
                    error = $"Mapping property '{propertyName}' must be a non-negative integer.";
                    return false;
                }

                return true;
            case "Start":
            case "End":
                // Example: 1000000 passes, 1000001 fails, and -1 fails.
                if (!TryReadInt32(value, out var bound) || bound < 0 || bound > 1_000_000)
                {
                    error = $"Mapping property '{propertyName}' must be an integer from 0 through 1000000.";
                    return false;
                }

                return true;
            case "FromNamespaces":
            case "ToNamespaces":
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
    /// Checks where a Mapping reads from. Absent FromType, FromDirection and FromSetting fall back
    /// to 7, 2 and the empty GUID, so an action with none of them passes as the text/variable case.
    /// Direction 2 requires type 7 and an empty setting. Any other direction needs a non-empty
    /// setting that is available as a structured source for this activity, resolves to an enabled
    /// activity, and has a message type for that direction equal to FromType.
    /// </summary>
    private static bool TryValidateSourceIdentity(
        JObject mapping,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        var fromType = 7;
        if (mapping["FromType"] is not null && !TryReadInt32(mapping["FromType"], out fromType))
        {
            error = "Mapping FromType must be a canonical runtime MessageTypes integer.";
            return false;
        }

        var fromDirection = 2;
        if (mapping["FromDirection"] is not null && !TryReadInt32(mapping["FromDirection"], out fromDirection))
        {
            error = "Mapping FromDirection must be a canonical direction integer.";
            return false;
        }

        var fromSettingId = Guid.Empty;
        if (mapping["FromSetting"] is not null && !TryReadGuid(mapping["FromSetting"], out fromSettingId))
        {
            error = "Mapping FromSetting must be a GUID string.";
            return false;
        }

        if (fromDirection == 2)
        {
            if (fromType != 7 || fromSettingId != Guid.Empty)
            {
                error = "A text/variable Mapping source must use FromType 7, FromDirection 2, and an empty FromSetting.";
                return false;
            }

            return true;
        }

        // FromDirection is not range-checked here, so any direction other than 2 takes this
        // message path.
        if (fromSettingId == Guid.Empty)
        {
            error = "A message Mapping source must identify a non-empty FromSetting.";
            return false;
        }

        // Availability is decided by another component from the document state, the target
        // activity, the source setting and the direction. Its message is passed on unchanged.
        var sourceAvailability = WorkflowBindingSourceAvailabilityContext.ValidateStructuredSource(
            state,
            activityEntry,
            fromSettingId,
            fromDirection);
        if (!sourceAvailability.IsValid)
        {
            error = sourceAvailability.Message;
            return false;
        }

        if (!state.Projection.TryResolveLogicalActivity(
                fromSettingId,
                allowDisabled: false,
                out var sourceEntry,
                out _)
            || sourceEntry is null
            || !TryGetMessageTypeForDirection(sourceEntry.Setting, fromDirection, out var expectedMessageType, out error))
        {
            // TryGetMessageTypeForDirection sets its own error on bad integers. This fallback is
            // only for a source that is missing, disabled or null.
            if (error.Length == 0)
            {
                error = "A message Mapping source must identify one reachable workflow activity.";
            }

            return false;
        }

        if (fromType != expectedMessageType)
        {
            error = "Mapping FromType must match the selected source activity and direction's canonical runtime MessageTypes value.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks where a Mapping writes to. ToSetting must be this activity's ID. ToDirection must be
    /// the fixed direction, 0 for a receiver and 1 otherwise. ToType must equal the activity's
    /// message type for that direction. Unlike the source check, no property has a default, so
    /// absent values fail.
    /// </summary>
    private static bool TryValidateDestinationIdentity(JObject mapping, WorkflowSettingEntry activityEntry, out string error)
    {
        if (!TryReadGuid(mapping["ToSetting"], out var destinationId)
            || !activityEntry.SettingId.HasValue
            || destinationId != activityEntry.SettingId.Value)
        {
            error = "Mapping ToSetting must be the current activity setting ID.";
            return false;
        }

        if (!TryReadInt32(mapping["ToDirection"], out var toDirection))
        {
            error = "Mapping ToDirection must be a canonical direction integer.";
            return false;
        }

        var expectedToDirection = IsReceiverSetting(activityEntry.Setting) ? 0 : 1;
        if (toDirection != expectedToDirection)
        {
            error = "Mapping ToDirection must be the current activity's fixed destination direction.";
            return false;
        }

        if (!TryReadInt32(mapping["ToType"], out var toType))
        {
            error = "Mapping ToType must be a canonical runtime MessageTypes integer.";
            return false;
        }

        if (!TryGetMessageTypeForDirection(activityEntry.Setting, expectedToDirection, out var expectedMessageType, out error))
        {
            return false;
        }

        if (toType != expectedMessageType)
        {
            error = "Mapping ToType must match the current activity's fixed destination message type.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static bool TryResolveRootLevelSourceBoundary(
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out WorkflowSettingEntry? rootEntry,
        out int childBoundary,
        out string error)
    {
        rootEntry = null;
        childBoundary = 0;
        error = string.Empty;
        if (activityEntry.Role == WorkflowSettingRole.RootActivity)
        {
            rootEntry = activityEntry;
            if (ShouldContinuePastReceiver(activityEntry.Setting))
            {
                childBoundary = activityEntry.Setting["Activities"] is JArray activities
                    ? activities.Count
                    : 0;
            }

            return true;
        }

        if (!activityEntry.SettingId.HasValue
            || !state.Projection.TryGetSingleReference(activityEntry.SettingId.Value, out var reference)
            || reference is null
            || reference.Parent.Role != WorkflowSettingRole.RootActivity)
        {
            error = "Mapping sources require the current activity to be the receiver root or one of its direct activities.";
            return false;
        }

        rootEntry = reference.Parent;
        childBoundary = reference.ReferenceIndex;
        return true;
    }

    private static bool TryGetRootChildReferenceIndex(
        WorkflowSettingEntry rootEntry,
        Guid childId,
        out int referenceIndex)
    {
        referenceIndex = -1;
        if (rootEntry.Setting["Activities"] is not JArray children)
        {
            return false;
        }

        var matches = 0;
        for (var index = 0; index < children.Count; index++)
        {
            if (children[index].Type != JTokenType.String || !Guid.TryParse(children[index].Value<string>(), out var childReferenceId))
            {
                continue;
            }

            if (childReferenceId == childId)
            {
                matches++;
                referenceIndex = index;
            }
        }

        return matches == 1;
    }

    private static bool IsSourceDirectionAvailable(JObject setting, int direction)
    {
        if (IsReceiverSetting(setting))
        {
            return false;
        }

        var capabilities = WorkflowBindingSourceCapabilityPolicy.GetCapabilities(setting);
        return direction == 1 ? capabilities.Sent : direction == 0 && capabilities.Response;
    }

    private static bool ShouldContinuePastReceiver(JObject setting)
    {
        return IsTrue(setting["ReturnCustomResponse"])
            || IsTrue(setting["ExecutePostProcess"])
            || IsTrue(setting["ExecutePostProcessQuery"]);
    }

    private static bool IsTrue(JToken? value)
    {
        return value?.Type == JTokenType.Boolean && value.Value<bool>();
    }

    /// <summary>
    /// Reads the message type for a given side of an activity, starting from 8. ResponseMessageType
    /// is consulted for direction 0 on a non-receiver or direction 1 on a receiver, and wins when
    /// it is a positive integer. Zero or a negative value falls through to MessageType. An absent
    /// MessageType keeps 8; a non-integer makes the method fail.
    /// </summary>
    internal static bool TryGetMessageTypeForDirection(JObject setting, int direction, out int messageType, out string error)
    {
        messageType = 8;
        error = string.Empty;

        if (((direction == 0 && !IsReceiverSetting(setting)) || (direction == 1 && IsReceiverSetting(setting)))
            && setting["ResponseMessageType"] is not null)
        {
            if (!TryReadInt32(setting["ResponseMessageType"], out var responseMessageType))
            {
                error = "The source or destination activity has a non-canonical ResponseMessageType.";
                return false;
            }

            if (responseMessageType > 0)
            {
                messageType = responseMessageType;
                return true;
            }
        }

        // With no MessageType property the result stays 8 and the method still succeeds.
        if (setting["MessageType"] is null)
        {
            return true;
        }

        if (!TryReadInt32(setting["MessageType"], out messageType))
        {
            error = "The source or destination activity has a non-canonical MessageType.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// An activity counts as a receiver when its "$type" contains ".Receivers." in any case, or
    /// when it has a WorkflowPatternName property. This decides both the fixed destination
    /// direction and which side reads ResponseMessageType.
    /// </summary>
    private static bool IsReceiverSetting(JObject setting)
    {
        return (setting["$type"]?.ToString().Contains(".Receivers.", StringComparison.OrdinalIgnoreCase) ?? false)
            || setting["WorkflowPatternName"] is not null;
    }

    /// <summary>
    /// Builds the four-property object stored with the change set. The clones keep the stored
    /// payload separate from the parsed mutation objects.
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
            ["mutation"] = mutation.DeepClone(),
        };
    }

    /// <summary>
    /// Property order in the new host object is type, actions, ID, then version.
    /// </summary>
    private static JObject CreateTransformerHost(Guid id, int version, JArray actions)
    {
        return new JObject
        {
            ["$type"] = CanonicalTransformerSettingType,
            ["Transformers"] = actions.DeepClone(),
            ["Id"] = id.ToString(),
            ["Version"] = version,
        };
    }

    /// <summary>
    /// Parses the expected-actions JSON, which must be an array whose entries are all objects. Null
    /// input is parsed as an empty string. Parse errors of the caught kinds become false rather
    /// than exceptions.
    /// </summary>
    private static bool TryParseActions(string actionsJson, out JArray actions)
    {
        actions = [];
        try
        {
            if (WorkflowJsonSemantics.ParseToken(actionsJson ?? string.Empty) is not JArray parsedArray)
            {
                return false;
            }

            if (parsedArray.Any(action => action is not JObject))
            {
                return false;
            }

            // The caller receives a clone, detached from the parsed token.
            actions = (JArray)parsedArray.DeepClone();
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// String entry point used by Build. The text must parse to a JSON object, which is then handed
    /// to the object overload that TryReadPublicPayload also uses.
    /// </summary>
    private static bool TryParseMutation(
        string mutationJson,
        out ParsedActivityMappingMutation? mutation)
    {
        mutation = null;
        try
        {
            if (WorkflowJsonSemantics.ParseToken(mutationJson ?? string.Empty) is not JObject parsedObject)
            {
                return false;
            }

            return TryParseMutation(parsedObject, out mutation);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Recognises exactly four shapes with lowercase kind names: add {kind, gapIndex, mapping},
    /// delete {kind, rowIndex}, move {kind, rowIndex, targetGapIndex} and edit {kind, rowIndex,
    /// mapping}. Any extra or missing property, or a non-integer index, fails. A gap or row index
    /// is not range-checked here; TryApplyMutation checks it against the current list.
    /// </summary>
    private static bool TryParseMutation(
        JObject value,
        out ParsedActivityMappingMutation? mutation)
    {
        mutation = null;
        if (value["kind"]?.Type != JTokenType.String)
        {
            return false;
        }

        var kind = value["kind"]!.Value<string>() ?? string.Empty;
        if (string.Equals(kind, "add", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "gapIndex", "mapping")
            && TryReadInt32(value["gapIndex"], out var gapIndex)
            && value["mapping"] is JObject mappingValue)
        {
            // For an add, the gap index is stored in the row-index slot and the target gap is -1.
            // TryApplyMutation reads RowIndex as the insertion gap. The whole object is cloned as
            // the payload later stored in the change set.
            mutation = new ParsedActivityMappingMutation(
                ActivityMappingMutationKind.Add,
                gapIndex,
                -1,
                (JObject)mappingValue.DeepClone(),
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "delete", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "rowIndex")
            && TryReadInt32(value["rowIndex"], out var rowIndex))
        {
            mutation = new ParsedActivityMappingMutation(
                ActivityMappingMutationKind.Delete,
                rowIndex,
                -1,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "move", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "rowIndex", "targetGapIndex")
            && TryReadInt32(value["rowIndex"], out var moveRowIndex)
            && TryReadInt32(value["targetGapIndex"], out var targetGapIndex))
        {
            mutation = new ParsedActivityMappingMutation(
                ActivityMappingMutationKind.Move,
                moveRowIndex,
                targetGapIndex,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "edit", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "rowIndex", "mapping")
            && TryReadInt32(value["rowIndex"], out var editRowIndex)
            && value["mapping"] is JObject editedMapping)
        {
            mutation = new ParsedActivityMappingMutation(
                ActivityMappingMutationKind.Edit,
                editRowIndex,
                -1,
                (JObject)editedMapping.DeepClone(),
                (JObject)value.DeepClone());
            return true;
        }

        return false;
    }

    /// <summary>
    /// True only when the object has exactly as many properties as names given and each of its
    /// names is among them. For example, {kind, rowIndex} matches ("kind", "rowIndex") but not
    /// ("kind", "rowIndex", "targetGapIndex").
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
    /// Returns the row itself, not a copy. TryValidateEditedMapping and
    /// MergeEditableMappingProperties only read it, and MergeEditableMappingProperties clones it
    /// before writing.
    /// </summary>
    private static bool TryGetMappingAt(JArray actions, int index, out JObject? mapping, out string error)
    {
        mapping = null;
        error = string.Empty;
        if (index < 0 || index >= actions.Count)
        {
            error = "The Mapping row index is outside the current transformer action list.";
            return false;
        }

        if (actions[index] is not JObject actionObject || !IsMapping(actionObject))
        {
            error = "The selected transformer action row is not a Mapping and cannot be changed by this command.";
            return false;
        }

        mapping = actionObject;
        return true;
    }

    /// <summary>
    /// A row is a Mapping only when "$type" is a JSON string that IsExactType accepts. A missing,
    /// null or non-string type is never a Mapping.
    /// </summary>
    private static bool IsMapping(JObject value)
    {
        return value["$type"]?.Type == JTokenType.String
            && IsExactType(value["$type"]!.Value<string>() ?? string.Empty, MappingType);
    }

    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
    {
        return TryReadGuid(token, out value) && value != Guid.Empty;
    }

    /// <summary>
    /// Accepts only JSON string tokens in any format Guid.TryParse understands. A missing token, a
    /// number or a malformed string gives false and Guid.Empty.
    /// </summary>
    private static bool TryReadGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return token is not null
            && token.Type == JTokenType.String
            && Guid.TryParse(token.Value<string>(), out value);
    }

    /// <summary>
    /// Only Integer tokens count, so 1.0 or "1" fail. A value beyond the Int32 range, such as
    /// 3000000000, throws during conversion and is turned into false with value 0.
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
        catch (Exception exception) when (exception is FormatException or OverflowException or InvalidCastException)
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Both bounds are inclusive, and the error message shows them. With 0 to 12, 12 passes and 13
    /// fails.
    /// </summary>
    private static bool TryValidateIntegerRange(JToken value, int minimum, int maximum, string propertyName, out string error)
    {
        error = string.Empty;
        if (!TryReadInt32(value, out var integerValue) || integerValue < minimum || integerValue > maximum)
        {
            error = $"Mapping property '{propertyName}' must be an integer from {minimum} to {maximum}.";
            return false;
        }

        return true;
    }

    private static bool TryValidateNamespaceObject(JToken value)
    {
        return value is JObject namespaces
            && namespaces.Properties().All(property => property.Value.Type == JTokenType.String);
    }

    /// <summary>
    /// The type name before the first comma must match exactly (ordinal). The assembly part is
    /// optional. A bare assembly name must be DravaZoWorkflow in any case. A fuller assembly name
    /// must also equal, case-insensitively, the full name of an assembly already loaded in this
    /// AppDomain.
    /// </summary>
    private static bool IsExactType(string rawTypeName, string expectedTypeName)
    {
        // The first comma splits the type name from the assembly part. Whitespace around the type
        // name is trimmed before the ordinal comparison.
        var comma = rawTypeName.IndexOf(',');
        var typeName = (comma < 0 ? rawTypeName : rawTypeName[..comma]).Trim();
        if (!string.Equals(typeName, expectedTypeName, StringComparison.Ordinal))
        {
            return false;
        }

        if (comma < 0)
        {
            return true;
        }

        var assemblyName = rawTypeName[(comma + 1)..].Trim();
        try
        {
            var requestedAssembly = new AssemblyName(assemblyName);
            if (!string.Equals(requestedAssembly.Name, "DravaZoWorkflow", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A bare assembly name with no version, culture or key parts is accepted without
            // looking at loaded assemblies.
            if (!assemblyName.Contains(',', StringComparison.Ordinal))
            {
                return true;
            }

            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetName())
                .Any(actualAssembly => string.Equals(
                    actualAssembly.FullName,
                    requestedAssembly.FullName,
                    StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (exception is ArgumentException or FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// The text becomes the change set's description. The fallback covers any kind value outside
    /// the four named ones.
    /// </summary>
    private static string GetDescription(ActivityMappingMutationKind kind)
    {
        return kind switch
        {
            ActivityMappingMutationKind.Add => "Add Mapping transformer",
            ActivityMappingMutationKind.Delete => "Delete Mapping transformer",
            ActivityMappingMutationKind.Move => "Move Mapping transformer",
            ActivityMappingMutationKind.Edit => "Edit Mapping transformer",
            _ => "Mutate Mapping transformer",
        };
    }

    /// <summary>
    /// Every rejection carries no change set and no state. Only the code, message, setting ID and
    /// JSON pointer vary.
    /// </summary>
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
    /// All diagnostics built here, including the "ready", "noChange" and "mutation.valid" ones, use
    /// Error severity and the source "Command". The result status, not the severity, tells callers
    /// whether the command succeeded.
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
            settingId: settingId,
            jsonPointer: jsonPointer,
            source: "Command");
    }
}
