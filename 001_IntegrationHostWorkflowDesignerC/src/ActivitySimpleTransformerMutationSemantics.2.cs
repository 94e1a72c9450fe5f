using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Append Line/Notification/Comment are authored separately, but they share one runtime
/// invariant: each action is an exact member of its receiver/activity's private Transformers
/// array, with complete owned destination identity and whole-array stale guards.
/// </summary>
internal static class ActivitySimpleTransformerMutationSemantics
{
    /// <summary>
    /// Simple assembly name that a "$type" value must give after its first comma.
    /// IsExactWorkflowType compares it without regard to case and ignores version, culture and
    /// public key.
    /// </summary>
    private const string WorkflowAssembly = "DravaZoWorkflow";

    /// <summary>
    /// Source and destination fields shared by Append Line and Notification. Append Line uses this
    /// set as its editable set, and Notification uses it with "Critical" added. Ordinal comparison
    /// makes these property names case-sensitive.
    /// </summary>
    private static readonly HashSet<string> SourceAndDestinationProperties = new(StringComparer.Ordinal)
    {
        "FromPath", "FromSetting", "FromDirection", "FromType", "FromNamespaces",
        "ToSetting", "ToDirection",
    };

    /// <summary>
    /// Append Line: the first set lists what an edit may change, and the second is the exact key
    /// set a new action must have, which is the same names plus "$type". Both trailing flags are
    /// true, so the source and destination identity checks run.
    /// </summary>
    private static readonly ActivitySimpleTransformerDefinition AppendLineDefinition = new(
        ActivitySimpleTransformerFamily.AppendLine,
        "DravaZo.Functions.Settings.AppendLineTransformerAction",
        "appendLine",
        "appendLine",
        "Append Line",
        SourceAndDestinationProperties,
        new HashSet<string>(new[]
        {
            "$type", "FromPath", "FromSetting", "FromDirection", "FromType",
            "FromNamespaces", "ToSetting", "ToDirection",
        }, StringComparer.Ordinal),
        true,
        true);

    /// <summary>
    /// Notification has the same shape as Append Line, with a Boolean "Critical" added to both the
    /// editable set and the required-new set.
    /// </summary>
    private static readonly ActivitySimpleTransformerDefinition NotificationDefinition = new(
        ActivitySimpleTransformerFamily.Notification,
        "DravaZo.Functions.Settings.NotificationTransformerAction",
        "notification",
        "notification",
        "Notification",
        new HashSet<string>(SourceAndDestinationProperties.Append("Critical"), StringComparer.Ordinal),
        new HashSet<string>(new[]
        {
            "$type", "FromPath", "FromSetting", "FromDirection", "FromType",
            "FromNamespaces", "ToSetting", "ToDirection", "Critical",
        }, StringComparer.Ordinal),
        true,
        true);

    /// <summary>
    /// Comment: a new action must be exactly {"$type","Comment"}, and only "Comment" is editable.
    /// Both flags are false, so no identity checks run, and source or destination fields fall to
    /// the not-editable branch.
    /// </summary>
    private static readonly ActivitySimpleTransformerDefinition CommentDefinition = new(
        ActivitySimpleTransformerFamily.Comment,
        "DravaZo.Functions.Settings.CommentTransformerAction",
        "comment",
        "comment",
        "Comment",
        new HashSet<string>(new[] { "Comment" }, StringComparer.Ordinal),
        new HashSet<string>(new[] { "$type", "Comment" }, StringComparer.Ordinal),
        false,
        false);

    /// <summary>
    /// On failure, command still holds a placeholder with empty GUIDs, "[]" and "{}" rather than
    /// null, so callers must act on the return value and not on the out value.
    /// </summary>
    internal static bool TryReadAppendLinePublicPayload(JToken? payloadToken, out MutateActivityAppendLineV1? command)
    {
        command = new MutateActivityAppendLineV1(Guid.Empty, Guid.Empty, "[]", "{}");
        if (!TryReadPublicPayload(payloadToken, AppendLineDefinition, out var common)
            || common is null)
        {
            return false;
        }

        command = new MutateActivityAppendLineV1(
            common.ActivitySettingId,
            common.TransformerHostSettingId,
            common.ExpectedActionsJson,
            common.MutationJson);
        return true;
    }

    /// <summary>
    /// Works like the Append Line reader but validates against the Notification definition, so the
    /// action must sit under that family's payload key.
    /// </summary>
    internal static bool TryReadNotificationPublicPayload(JToken? payloadToken, out MutateActivityNotificationV1? command)
    {
        command = new MutateActivityNotificationV1(Guid.Empty, Guid.Empty, "[]", "{}");
        if (!TryReadPublicPayload(payloadToken, NotificationDefinition, out var common)
            || common is null)
        {
            return false;
        }

        command = new MutateActivityNotificationV1(
            common.ActivitySettingId,
            common.TransformerHostSettingId,
            common.ExpectedActionsJson,
            common.MutationJson);
        return true;
    }

    /// <summary>
    /// Works like the other readers, with the Comment definition deciding the allowed keys and the
    /// action key.
    /// </summary>
    internal static bool TryReadCommentPublicPayload(JToken? payloadToken, out MutateActivityCommentV1? command)
    {
        command = new MutateActivityCommentV1(Guid.Empty, Guid.Empty, "[]", "{}");
        if (!TryReadPublicPayload(payloadToken, CommentDefinition, out var common)
            || common is null)
        {
            return false;
        }

        command = new MutateActivityCommentV1(
            common.ActivitySettingId,
            common.TransformerHostSettingId,
            common.ExpectedActionsJson,
            common.MutationJson);
        return true;
    }

    /// <summary>
    /// Copies the Append Line command into the shared command record and builds it with the Append
    /// Line definition. The three public overloads differ only in command type and definition.
    /// </summary>
    internal static ActivitySimpleTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityAppendLineV1 command)
        => Build(
            state,
            commandId,
            commandKind,
            historyGroupId,
            new ActivitySimpleTransformerMutationCommand(
                command.ActivitySettingId,
                command.TransformerHostSettingId,
                command.ExpectedActionsJson,
                command.MutationJson),
            AppendLineDefinition);

    /// <summary>
    /// Notification adapter for the shared Build; it adds no checks of its own.
    /// </summary>
    internal static ActivitySimpleTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityNotificationV1 command)
        => Build(
            state,
            commandId,
            commandKind,
            historyGroupId,
            new ActivitySimpleTransformerMutationCommand(
                command.ActivitySettingId,
                command.TransformerHostSettingId,
                command.ExpectedActionsJson,
                command.MutationJson),
            NotificationDefinition);

    /// <summary>
    /// Comment adapter for the shared Build; it adds no checks of its own.
    /// </summary>
    internal static ActivitySimpleTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityCommentV1 command)
        => Build(
            state,
            commandId,
            commandKind,
            historyGroupId,
            new ActivitySimpleTransformerMutationCommand(
                command.ActivitySettingId,
                command.TransformerHostSettingId,
                command.ExpectedActionsJson,
                command.MutationJson),
            CommentDefinition);

    /// <summary>
    /// Runs the checks in a fixed order and returns at the first failure, so the diagnostic always
    /// names the earliest problem. Only the Ready status carries a change set and a replayed state;
    /// Rejected and NoChange return nulls plus a diagnostic.
    /// </summary>
    private static ActivitySimpleTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        ActivitySimpleTransformerMutationCommand command,
        ActivitySimpleTransformerDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);

        // Each public command is one discrete undo step and cannot join a history group.
        if (historyGroupId.HasValue)
        {
            return Rejected(
                definition,
                "group.invalid",
                $"A {definition.DisplayName} mutation is one discrete history item and cannot join a history group.",
                command.ActivitySettingId);
        }

        // The host is created as a separate pattern entry that the activity points at by ID, so
        // the two IDs may not be equal. For example, sending one GUID for both is rejected here.
        if (command.ActivitySettingId == Guid.Empty
            || command.TransformerHostSettingId == Guid.Empty
            || command.ActivitySettingId == command.TransformerHostSettingId)
        {
            return Rejected(
                definition,
                "identity.invalid",
                "The activity and transformer host must have distinct, non-empty setting IDs.",
                command.ActivitySettingId);
        }

        // The preimage is parsed before the document is looked at, so a malformed guard is
        // reported as invalid rather than stale.
        if (!TryParseActions(command.ExpectedActionsJson, out var expectedActions))
        {
            return Rejected(
                definition,
                "preimage.invalid",
                "ExpectedActionsJson must contain one JSON array whose entries are all objects.",
                command.TransformerHostSettingId);
        }

        // Parsing against this definition enforces the family's action key. A payload written for
        // another family fails here.
        if (!TryParseMutation(command.MutationJson, definition, out var mutation)
            || mutation is null)
        {
            return Rejected(
                definition,
                "mutation.invalid",
                $"MutationJson must contain exactly one supported {definition.DisplayName} add, delete, move, or edit operation.",
                command.TransformerHostSettingId);
        }

        // A failed activity resolution returns the projection's own diagnostic unchanged, without
        // the family prefix.
        if (!state.Projection.TryResolveLogicalActivity(
            command.ActivitySettingId,
            false,
            out var activityEntry,
            out var activityDiagnostic)
            || activityEntry is null)
        {
            return new ActivitySimpleTransformerMutationBuildResult(
                ActivitySimpleTransformerMutationBuildStatus.Rejected,
                null,
                null,
                activityDiagnostic);
        }

        // The host lookup below walks this array, so its shape is checked first.
        if (state.Document["WorkflowPattern"] is not JArray patternArray)
        {
            return Rejected(
                definition,
                "document.invalid",
                "WorkflowPattern must be an array.",
                command.ActivitySettingId,
                "/WorkflowPattern");
        }

        // Host diagnostics come from the shared mapping helper. Their code and message are
        // reworded for this family, and the code is marked complete so Diagnostic adds no second
        // prefix.
        if (!ActivityMappingMutationSemantics.TryResolvePrivateActivityTransformerHost(
            patternArray,
            activityEntry,
            command.TransformerHostSettingId,
            out var hostContext,
            out var hostDiagnostic)
            || hostContext is null)
        {
            return Rejected(
                definition,
                TranslateSharedCode(definition, hostDiagnostic!.Code),
                TranslateSharedMessage(definition, hostDiagnostic.Message),
                hostDiagnostic.SettingId,
                hostDiagnostic.JsonPointer,
                true);
        }

        // The WPF catalogue offers Append Segment/Line on a receiver's workflow variables
        // only for some receiver message types, so an add is accepted only where it is offered.
        if (hostContext.Kind == ActivityTransformerHostKind.ReceiverWorkflowVariables
            && mutation.Kind == ActivitySimpleTransformerMutationKind.Add
            && definition.Family == ActivitySimpleTransformerFamily.AppendLine
            && !ReceiverWorkflowVariableTransformerBootstrapSemantics.IsFamilyAllowedForReceiver(
                activityEntry.Setting,
                "appendLine"))
        {
            return Rejected(
                definition,
                "family.unavailable",
                "Append Segment/Line is not available for this receiver message type in the WPF catalogue.",
                command.ActivitySettingId,
                $"{activityEntry.JsonPointer}/MessageType");
        }

        // The host context gives the pattern index of an existing host, and CreateHost is set when
        // the activity has no host yet.
        var hostIndex = hostContext.HostIndex;
        var host = hostContext.Host;
        var createHost = hostContext.CreateHost;

        // A host that is about to be created holds no actions to delete, move or edit, so only an
        // add may create it.
        if (createHost && mutation.Kind != ActivitySimpleTransformerMutationKind.Add)
        {
            return Rejected(
                definition,
                "host.create.invalid",
                $"A missing transformer host can be created only by adding one {definition.DisplayName} action.",
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }

        // Stale guard: the whole current array must deep-equal the expected array, with every
        // action in the same order, not just the targeted row. When the host will be created the
        // current list is empty, so the caller must have sent [].
        var currentActions = createHost ? new JArray() : (JArray)host["Transformers"]!;
        if (!JToken.DeepEquals(currentActions, expectedActions))
        {
            return Rejected(
                definition,
                "preimage.stale",
                $"The transformer actions changed after this {definition.DisplayName} mutation was prepared.",
                command.TransformerHostSettingId,
                createHost ? activityEntry.JsonPointer : $"/WorkflowPattern/{hostIndex}/Transformers");
        }

        // The mutation works on a clone, so currentActions and the live host are left as read.
        if (!TryApplyMutation(
            state,
            activityEntry,
            currentActions,
            mutation,
            definition,
            command.ActivitySettingId,
            out var desiredActions,
            out var description,
            out var noChange,
            out var mutationDiagnostic))
        {
            return new ActivitySimpleTransformerMutationBuildResult(
                ActivitySimpleTransformerMutationBuildStatus.Rejected,
                null,
                null,
                mutationDiagnostic);
        }

        // For example, moving row 2 into gap 2 or gap 3, or an edit equal to the current action,
        // ends here and emits no change set.
        if (noChange)
        {
            return new ActivitySimpleTransformerMutationBuildResult(
                ActivitySimpleTransformerMutationBuildStatus.NoChange,
                null,
                null,
                Diagnostic(
                    definition,
                    "noChange",
                    string.Empty,
                    command.ActivitySettingId,
                    createHost ? activityEntry.JsonPointer : $"/WorkflowPattern/{hostIndex}/Transformers"));
        }

        // The catch below only covers JSON, argument and invalid-operation exceptions raised while
        // building, diffing and replaying.
        try
        {
            // Build the exact before/after command by mutating root copies. The
            // public atomic operation is then emitted and independently replayed
            // against the live document/editor instead of trusting this builder's
            // clone to be the same state later.
            var documentForComparison = (JObject)state.Document.DeepClone();
            var editorForComparison = (JObject)state.EditorState.DeepClone();
            var comparisonPatternArray = (JArray)documentForComparison["WorkflowPattern"]!;
            var activitySetting = WorkflowTemplateTextSemantics.GetPatternSetting(documentForComparison, activityEntry.PatternIndex);

            // A new host is appended after the existing pattern entries with the live document's
            // version. The activity's Transformers field then gets the host ID string, which links
            // the two.
            if (createHost)
            {
                comparisonPatternArray.Add(ActivityMappingMutationSemantics.CreatePrivateActivityTransformerHost(
                    command.TransformerHostSettingId,
                    ActivityMappingMutationSemantics.GetWorkflowDocumentVersion(patternArray),
                    desiredActions));
                activitySetting["Transformers"] =
                    command.TransformerHostSettingId.ToString();
            }
            else
            {
                ((JObject)comparisonPatternArray[hostIndex])["Transformers"] = desiredActions.DeepClone();
            }

            // The edited clones are wrapped as a full state so the diff compares complete document
            // and editor states.
            var comparisonState = WorkflowDocumentState.Create(
                documentForComparison,
                editorForComparison);
            // Diffs the live document and editor against the edited copies. The forward operations
            // are replayed below, and the inverse operations become the undo.
            var plannedChangeSet = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                description,
                null,
                state.Document,
                state.EditorState,
                comparisonState.Document,
                comparisonState.EditorState);
            // The out value stays empty when the zero-operation test short-circuits, and the
            // generic message is then used.
            var replayProof = string.Empty;
            // NoChange has already returned, so a real edit must produce at least one forward
            // operation; an empty diff is treated as a failed plan.
            if (plannedChangeSet.ForwardOperations.Count == 0
                || !WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    plannedChangeSet.ForwardOperations,
                    out var replayedDocument,
                    out var replayedEditor,
                    out replayProof))
            {
                return Rejected(
                    definition,
                    "changeSet.invalid",
                    string.IsNullOrWhiteSpace(replayProof)
                        ? $"The {definition.DisplayName} mutation did not produce an exact change set."
                        : replayProof,
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            // Both the document and the editor state from the replay must deep-equal the planned
            // clones. Any difference rejects the command.
            var replayedState = WorkflowDocumentState.Create(replayedDocument, replayedEditor);
            if (!JToken.DeepEquals(replayedState.Document, comparisonState.Document)
                || !JToken.DeepEquals(replayedState.EditorState, comparisonState.EditorState))
            {
                return Rejected(
                    definition,
                    "replay.mismatch",
                    $"The {definition.DisplayName} mutation could not reproduce its requested state exactly.",
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            // The recorded payload is rebuilt from the parsed expected array and the stored
            // mutation object and then serialized compactly. The history entry therefore does not
            // depend on how the incoming JSON strings were formatted.
            var publicPayload = CreatePublicPayload(command, expectedActions, mutation.Payload);
            var changeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                publicPayload.ToString(Formatting.None),
                description,
                null,
                plannedChangeSet.ForwardOperations,
                plannedChangeSet.InverseOperations,
                plannedChangeSet.AffectedSettingIds,
                plannedChangeSet.AffectedJsonPointers,
                null);

            // The Ready result carries the replayed state, which is the outcome of actually
            // applying the operations, rather than the comparison clone.
            return new ActivitySimpleTransformerMutationBuildResult(
                ActivitySimpleTransformerMutationBuildStatus.Ready,
                changeSet,
                replayedState,
                Diagnostic(
                    definition,
                    "ready",
                    string.Empty,
                    command.ActivitySettingId,
                    activityEntry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            // Exceptions of any other type are not caught here and propagate to the caller.
            return Rejected(
                definition,
                "change.invalid",
                exception.Message,
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }
    }

    /// <summary>
    /// Builds the desired list by changing a deep clone of currentActions and reports through
    /// noChange whether it ends up equal. The description is set from the kind before any check. On
    /// success the diagnostic is a "mutation.valid" placeholder that Build does not read.
    /// </summary>
    private static bool TryApplyMutation(
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        JArray currentActions,
        ParsedActivitySimpleTransformerMutation mutation,
        ActivitySimpleTransformerDefinition definition,
        Guid activitySettingId,
        out JArray desiredActions,
        out string description,
        out bool noChange,
        out WorkflowDiagnostic? diagnostic)
    {
        desiredActions = (JArray)currentActions.DeepClone();
        description = GetDescription(definition, mutation.Kind);
        noChange = false;
        diagnostic = Diagnostic(definition, "mutation.valid", string.Empty);

        switch (mutation.Kind)
        {
            case ActivitySimpleTransformerMutationKind.Add:
                // Add takes a gap index, not a row. With 3 actions, gaps 0 to 3 are valid and 3
                // appends at the end, while -1 and 4 are rejected.
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "add.gap.invalid",
                        $"The {definition.DisplayName} insertion gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }

                // This default message remains only when no action object is present, because the
                // validator overwrites it otherwise.
                string actionError = $"A {definition.DisplayName} add requires one action object.";
                if (mutation.Action is null
                    || !TryValidateNewAction(
                        mutation.Action,
                        definition,
                        state,
                        activityEntry,
                        out actionError))
                {
                    diagnostic = Diagnostic(definition, "add.value.invalid", actionError, activitySettingId);
                    return false;
                }

                // The action is inserted as a clone, so the list and the stored mutation payload
                // share no token.
                desiredActions.Insert(mutation.RowIndex, mutation.Action.DeepClone());
                return true;

            case ActivitySimpleTransformerMutationKind.Delete:
                // The row must hold an action of this family. Other transformer types in the same
                // list cannot be removed by this command.
                if (!TryGetActionAt(currentActions, mutation.RowIndex, definition, out _, out var deletionError))
                {
                    diagnostic = Diagnostic(definition, "delete.row.invalid", deletionError, activitySettingId);
                    return false;
                }

                desiredActions.RemoveAt(mutation.RowIndex);
                return true;

            case ActivitySimpleTransformerMutationKind.Move:
                if (!TryGetActionAt(currentActions, mutation.RowIndex, definition, out _, out var moveSourceError))
                {
                    diagnostic = Diagnostic(definition, "move.row.invalid", moveSourceError, activitySettingId);
                    return false;
                }

                // The target is a gap, with the same 0 to Count range as add.
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "move.gap.invalid",
                        $"The {definition.DisplayName} destination gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }

                // Worked example with 4 rows: row 1 to gap 3 removes row 1, and because gap 3 lies
                // after it, the gap drops to index 2. Row 1 to gap 1 or gap 2 both give index 1,
                // which counts as no change.
                var movedAction = desiredActions[mutation.RowIndex];
                desiredActions.RemoveAt(mutation.RowIndex);
                var insertionIndex = mutation.TargetGapIndex > mutation.RowIndex
                    ? mutation.TargetGapIndex - 1
                    : mutation.TargetGapIndex;
                desiredActions.Insert(insertionIndex, movedAction);
                noChange = insertionIndex == mutation.RowIndex;
                return true;

            case ActivitySimpleTransformerMutationKind.Edit:
                // The found action is needed as the base for the merge, not only to check that the
                // row is valid.
                if (!TryGetActionAt(currentActions, mutation.RowIndex, definition, out var currentAction, out var targetError)
                    || currentAction is null)
                {
                    diagnostic = Diagnostic(definition, "edit.row.invalid", targetError, activitySettingId);
                    return false;
                }

                // This default message remains only when the replacement object is missing.
                string editError = $"A {definition.DisplayName} edit requires one replacement action object.";
                if (mutation.Action is null
                    || !TryValidateEditedAction(
                        currentAction,
                        mutation.Action,
                        definition,
                        state,
                        activityEntry,
                        out editError))
                {
                    diagnostic = Diagnostic(definition, "edit.value.invalid", editError, activitySettingId);
                    return false;
                }

                // Only editable properties whose values differ are copied onto a clone of the
                // current action, so preserved properties keep their values and positions.
                var mergedAction = MergeEditableProperties(currentAction, mutation.Action, definition.EditableProperties);
                // If the merge changes nothing, the desired list is left as the untouched clone
                // and Build reports NoChange.
                noChange = JToken.DeepEquals(currentAction, mergedAction);
                if (!noChange)
                {
                    desiredActions[mutation.RowIndex] = mergedAction;
                }

                return true;

            // Any other kind value is rejected with an unsupported diagnostic.
            default:
                diagnostic = Diagnostic(
                    definition,
                    "mutation.unsupported",
                    $"The {definition.DisplayName} mutation kind is unsupported.",
                    activitySettingId);
                return false;
        }
    }

    /// <summary>
    /// Runs checks in this order: family "$type", exact key set, each value, owned source and
    /// destination identities, and for Append Line only a check on the destination message type.
    /// The first failure sets error and stops.
    /// </summary>
    private static bool TryValidateNewAction(
        JObject action,
        ActivitySimpleTransformerDefinition definition,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;

        if (!IsFamilyAction(action, definition))
        {
            error = $"A {definition.DisplayName} add must contain its exact built-in type and {WorkflowAssembly} assembly.";
            return false;
        }

        // Any missing or extra key fails. For example, a Notification add without "Critical", or
        // one with an added key, is rejected.
        if (!HasExactProperties(action, definition.RequiredNewProperties))
        {
            error = $"A new {definition.DisplayName} action must contain only its canonical WPF fields.";
            return false;
        }

        // "$type" is skipped here because IsFamilyAction has already checked it.
        foreach (var property in action.Properties())
        {
            if (property.Name == "$type")
            {
                continue;
            }

            if (!TryValidateNewProperty(property.Name, property.Value, definition, out error))
            {
                return false;
            }
        }

        if (!TryValidateOwnedIdentities(action, definition, state, activityEntry, out error))
        {
            return false;
        }

        // Append Line is added only for HL7 V2 destinations (Append Segment) and
        // Text destinations (Append Line). Comment/Notification remain type-agnostic.
        if (definition.Family == ActivitySimpleTransformerFamily.AppendLine
            && (!ActivityMappingMutationSemantics.TryGetFixedActivityTransformerDestination(
                    activityEntry,
                    out _,
                    out _,
                    out var destinationMessageTypeCode,
                    out error)
                || (destinationMessageTypeCode != 1 && destinationMessageTypeCode != 13)))
        {
            // The destination lookup can succeed with an empty error while its code is neither 1
            // nor 13, so this fallback message is used. An error the lookup supplied is kept.
            if (string.IsNullOrWhiteSpace(error))
            {
                error = "Append Segment can be added only for HL7 V2 destinations, and Append Line only for Text destinations.";
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks every property name present in either object. Unchanged properties pass, and a
    /// changed one must be editable, still present, and valid. For example, changing only the
    /// version inside "$type" passes IsFamilyAction but fails here, because "$type" is never
    /// editable.
    /// </summary>
    private static bool TryValidateEditedAction(
        JObject current,
        JObject replacement,
        ActivitySimpleTransformerDefinition definition,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        if (!IsFamilyAction(replacement, definition))
        {
            error = $"A {definition.DisplayName} edit must retain its exact built-in type and {WorkflowAssembly} assembly.";
            return false;
        }

        // Using the union catches properties that were removed as well as ones that were added.
        var names = new HashSet<string>(current.Properties().Select(property => property.Name), StringComparer.Ordinal);
        names.UnionWith(replacement.Properties().Select(property => property.Name));
        foreach (var name in names)
        {
            var currentProperty = current.Property(name, StringComparison.Ordinal);
            var replacementProperty = replacement.Property(name, StringComparison.Ordinal);
            var changed = currentProperty is null
                || replacementProperty is null
                || !JToken.DeepEquals(currentProperty.Value, replacementProperty.Value);
            if (!changed)
            {
                continue;
            }

            if (!definition.EditableProperties.Contains(name))
            {
                error = $"A {definition.DisplayName} edit cannot alter or remove the preserved property '{name}'.";
                return false;
            }

            if (replacementProperty is null)
            {
                error = $"A {definition.DisplayName} edit cannot remove the editable property '{name}'; set its explicit value instead.";
                return false;
            }

            if (!TryValidateEditableProperty(name, replacementProperty.Value, definition, out error))
            {
                return false;
            }
        }

        // After the checks above, the replacement holds exactly the values the merge will produce,
        // so validating its identities validates the merged result.
        return TryValidateOwnedIdentities(replacement, definition, state, activityEntry, out error);
    }

    /// <summary>
    /// Returns a clone of current with each differing editable property taken from replacement.
    /// Properties the replacement lacks, or that are not editable, are kept from current.
    /// </summary>
    private static JObject MergeEditableProperties(
        JObject current,
        JObject replacement,
        IReadOnlySet<string> editableProperties)
    {
        var merged = (JObject)current.DeepClone();
        foreach (var property in replacement.Properties())
        {
            if (!editableProperties.Contains(property.Name))
            {
                continue;
            }

            var currentProperty = current.Property(property.Name, StringComparison.Ordinal);
            if (currentProperty is null || !JToken.DeepEquals(currentProperty.Value, property.Value))
            {
                merged[property.Name] = property.Value.DeepClone();
            }
        }

        return merged;
    }

    /// <summary>
    /// For Notification's "Critical" this repeats the Boolean check. Every other property goes
    /// through the editable rules, so new actions and edits share one set of value rules.
    /// </summary>
    private static bool TryValidateNewProperty(
        string propertyName,
        JToken value,
        ActivitySimpleTransformerDefinition definition,
        out string error)
    {
        if (definition.Family == ActivitySimpleTransformerFamily.Notification
            && propertyName == "Critical")
        {
            if (value.Type != JTokenType.Boolean)
            {
                error = "A Notification Critical value must be a Boolean.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        return TryValidateEditableProperty(propertyName, value, definition, out error);
    }

    /// <summary>
    /// Each case is guarded by the family or a flag, so a property outside this definition falls to
    /// default and is rejected. For example, "Comment" on a Notification or "FromPath" on a Comment
    /// is refused.
    /// </summary>
    private static bool TryValidateEditableProperty(
        string propertyName,
        JToken value,
        ActivitySimpleTransformerDefinition definition,
        out string error)
    {
        error = string.Empty;
        switch (propertyName)
        {
            case "Critical" when definition.Family == ActivitySimpleTransformerFamily.Notification:
                if (value.Type != JTokenType.Boolean)
                {
                    error = "A Notification Critical value must be a Boolean.";
                    return false;
                }

                return true;

            case "Comment" when definition.Family == ActivitySimpleTransformerFamily.Comment:
            // Any JSON string is accepted, including an empty one; other token types fail.
            case "FromPath" when definition.HasSource:
                if (value.Type != JTokenType.String)
                {
                    error = $"{definition.DisplayName} property '{propertyName}' must be a string.";
                    return false;
                }

                return true;

            case "FromSetting" when definition.HasSource:
            case "ToSetting" when definition.HasDestination:
                // TryReadGuid accepts only string tokens, so a GUID given as any other JSON type
                // fails. Whether the ID fits the activity is decided in
                // TryValidateOwnedIdentities.
                if (!TryReadGuid(value, out _))
                {
                    error = $"{definition.DisplayName} property '{propertyName}' must be a GUID string.";
                    return false;
                }

                return true;

            case "FromDirection" when definition.HasSource:
                // Bounds are inclusive and the value must be a JSON integer. For example,
                // FromDirection 2 passes, while 3 and 1.0 fail.
                return TryValidateIntegerRange(value, 0, 2, propertyName, definition, out error);
            case "ToDirection" when definition.HasDestination:
                return TryValidateIntegerRange(value, 0, 1, propertyName, definition, out error);
            case "FromType" when definition.HasSource:
                return TryValidateIntegerRange(value, 0, 16, propertyName, definition, out error);
            case "FromNamespaces" when definition.HasSource:
                // Each value in the object must be a string.
                if (!TryValidateNamespaceObject(value))
                {
                    error = $"{definition.DisplayName} FromNamespaces must be an object containing only string values.";
                    return false;
                }

                return true;

            default:
                error = $"{definition.DisplayName} property '{propertyName}' is not editable by this command.";
                return false;
        }
    }

    /// <summary>
    /// The source identity is checked by the shared mapping helper, and its message is reworded for
    /// this family. The destination must match the activity's fixed destination: ToSetting must
    /// equal the activity ID, and ToDirection must equal its direction.
    /// </summary>
    private static bool TryValidateOwnedIdentities(
        JObject action,
        ActivitySimpleTransformerDefinition definition,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        if (definition.HasSource
            && !ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                action,
                state,
                activityEntry,
                out error))
        {
            error = TranslateSharedMessage(definition, error);
            return false;
        }

        // Comment actions have no destination, so they stop here after the skipped source check.
        if (!definition.HasDestination)
        {
            return true;
        }

        if (!ActivityMappingMutationSemantics.TryGetFixedActivityTransformerDestination(
                activityEntry,
                out var activityId,
                out var activityDirection,
                out _,
                out error))
        {
            return false;
        }

        // A missing or non-string ToSetting fails in the same way as a different ID.
        if (!TryReadGuid(action["ToSetting"], out var toSetting)
            || toSetting != activityId)
        {
            error = $"{definition.DisplayName} ToSetting must be the current activity setting ID.";
            return false;
        }

        // An absent ToDirection counts as 0, so it matches only an activity whose fixed direction
        // is 0.
        var toDirection = 0;
        if (action["ToDirection"] is not null
            && !TryReadInt32(action["ToDirection"], out toDirection))
        {
            error = $"{definition.DisplayName} ToDirection must be a canonical direction integer.";
            return false;
        }

        if (toDirection != activityDirection)
        {
            error = $"{definition.DisplayName} ToDirection must be the current activity's fixed destination direction.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The payload must have exactly these four camelCase keys, two non-empty GUID strings, an
    /// array of objects, and a mutation that parses for this family. It is returned as compact JSON
    /// strings, which Build parses again. Build, not this reader, rejects two equal IDs.
    /// </summary>
    private static bool TryReadPublicPayload(
        JToken? payloadToken,
        ActivitySimpleTransformerDefinition definition,
        out ActivitySimpleTransformerMutationCommand? command)
    {
        command = null;
        if (payloadToken is not JObject payload
            || !HasExactProperties(
                payload,
                new HashSet<string>(new[]
                {
                    "activitySettingId",
                    "transformerHostSettingId",
                    "expectedActions",
                    "mutation",
                }, StringComparer.Ordinal))
            || !TryReadNonEmptyGuid(payload["activitySettingId"], out var activityId)
            || !TryReadNonEmptyGuid(payload["transformerHostSettingId"], out var hostId)
            || payload["expectedActions"] is not JArray expectedActions
            || expectedActions.Any(action => action is not JObject)
            || payload["mutation"] is not JObject mutationPayload
            || !TryParseMutation(mutationPayload, definition, out _))
        {
            return false;
        }

        command = new ActivitySimpleTransformerMutationCommand(
            activityId,
            hostId,
            expectedActions.ToString(Formatting.None),
            mutationPayload.ToString(Formatting.None));
        return true;
    }

    /// <summary>
    /// The GUIDs are written in their default string form, and the arrays and objects are cloned so
    /// the payload shares no token with the parsed command.
    /// </summary>
    private static JObject CreatePublicPayload(
        ActivitySimpleTransformerMutationCommand command,
        JArray expectedActions,
        JObject mutation)
        => new()
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["transformerHostSettingId"] = command.TransformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions.DeepClone(),
            ["mutation"] = mutation.DeepClone(),
        };

    /// <summary>
    /// A null string is parsed as an empty one. Every entry must be an object, and a clone is
    /// returned. JSON and argument exceptions from the parser become false.
    /// </summary>
    private static bool TryParseActions(string actionsJson, out JArray actions)
    {
        actions = [];
        try
        {
            if (WorkflowJsonSemantics.ParseToken(actionsJson ?? string.Empty) is not JArray parsed
                || parsed.Any(action => action is not JObject))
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
    /// The top-level token must be a JSON object, which is then checked by the object overload.
    /// </summary>
    private static bool TryParseMutation(
        string mutationJson,
        ActivitySimpleTransformerDefinition definition,
        out ParsedActivitySimpleTransformerMutation? mutation)
    {
        mutation = null;
        try
        {
            return WorkflowJsonSemantics.ParseToken(mutationJson ?? string.Empty) is JObject value
                && TryParseMutation(value, definition, out mutation);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The "kind" value must be a JSON string, matched case-sensitively, and each kind allows
    /// exactly its own keys. For example, a Comment add is
    /// {"kind":"add","gapIndex":0,"comment":{...}}, and adding any extra key rejects it.
    /// </summary>
    private static bool TryParseMutation(
        JObject value,
        ActivitySimpleTransformerDefinition definition,
        out ParsedActivitySimpleTransformerMutation? mutation)
    {
        mutation = null;
        if (value["kind"] is not { Type: JTokenType.String })
        {
            return false;
        }

        var kind = value["kind"]!.Value<string>() ?? string.Empty;
        if (string.Equals(kind, "add", StringComparison.Ordinal)
            && HasExactProperties(
                value,
                new HashSet<string>(new[] { "kind", "gapIndex", definition.MutationPropertyName }, StringComparer.Ordinal))
            && TryReadInt32(value["gapIndex"], out var gapIndex)
            && value[definition.MutationPropertyName] is JObject addedAction)
        {
            // For add, the gap index is stored in the row slot and the target slot is -1. The
            // whole mutation object is kept so it can be echoed back in the public payload.
            mutation = new ParsedActivitySimpleTransformerMutation(
                ActivitySimpleTransformerMutationKind.Add,
                gapIndex,
                -1,
                (JObject)addedAction.DeepClone(),
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "delete", StringComparison.Ordinal)
            && HasExactProperties(value, new HashSet<string>(new[] { "kind", "rowIndex" }, StringComparer.Ordinal))
            && TryReadInt32(value["rowIndex"], out var deleteRow))
        {
            // Delete needs only a row index, so it stores no action.
            mutation = new ParsedActivitySimpleTransformerMutation(
                ActivitySimpleTransformerMutationKind.Delete,
                deleteRow,
                -1,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "move", StringComparison.Ordinal)
            && HasExactProperties(
                value,
                new HashSet<string>(new[] { "kind", "rowIndex", "targetGapIndex" }, StringComparer.Ordinal))
            && TryReadInt32(value["rowIndex"], out var moveRow)
            && TryReadInt32(value["targetGapIndex"], out var moveTargetGap))
        {
            // Move is the only kind that fills the target gap slot.
            mutation = new ParsedActivitySimpleTransformerMutation(
                ActivitySimpleTransformerMutationKind.Move,
                moveRow,
                moveTargetGap,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "edit", StringComparison.Ordinal)
            && HasExactProperties(
                value,
                new HashSet<string>(new[] { "kind", "rowIndex", definition.MutationPropertyName }, StringComparer.Ordinal))
            && TryReadInt32(value["rowIndex"], out var editRow)
            && value[definition.MutationPropertyName] is JObject replacement)
        {
            // Edit stores the replacement object, which TryValidateEditedAction later compares
            // with the current row.
            mutation = new ParsedActivitySimpleTransformerMutation(
                ActivitySimpleTransformerMutationKind.Edit,
                editRow,
                -1,
                (JObject)replacement.DeepClone(),
                (JObject)value.DeepClone());
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rejects an index outside 0 to Count-1 and any row that is not an object of this family. On
    /// success it returns the row itself, not a copy.
    /// </summary>
    private static bool TryGetActionAt(
        JArray actions,
        int index,
        ActivitySimpleTransformerDefinition definition,
        out JObject? action,
        out string error)
    {
        action = null;
        error = string.Empty;
        if (index < 0 || index >= actions.Count)
        {
            error = $"The {definition.DisplayName} row index is outside the current transformer action list.";
            return false;
        }

        if (actions[index] is not JObject typedAction || !IsFamilyAction(typedAction, definition))
        {
            error = $"The selected transformer action row is not an exact {definition.DisplayName} action and cannot be changed by this command.";
            return false;
        }

        action = typedAction;
        return true;
    }

    /// <summary>
    /// The "$type" value must be a JSON string naming this family's type and the workflow assembly.
    /// </summary>
    private static bool IsFamilyAction(JObject value, ActivitySimpleTransformerDefinition definition)
        => value["$type"] is { Type: JTokenType.String }
           && IsExactWorkflowType(value["$type"]!.Value<string>() ?? string.Empty, definition.TypeName);

    private static bool IsExactWorkflowType(string rawTypeName, string expectedTypeName)
    {
        var separator = rawTypeName.IndexOf(',');
        if (separator < 0
            || !string.Equals(rawTypeName[..separator].Trim(), expectedTypeName, StringComparison.Ordinal))
        {
            return false;
        }

        var assemblyName = rawTypeName[(separator + 1)..].Trim();
        try
        {
            var reference = new AssemblyName(assemblyName);
            return string.Equals(reference.Name, WorkflowAssembly, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// JObject keys are unique, so equal counts together with containment mean the key set matches
    /// exactly, with nothing missing and nothing extra.
    /// </summary>
    private static bool HasExactProperties(JObject value, IReadOnlySet<string> propertyNames)
        => value.Properties().Count() == propertyNames.Count
           && value.Properties().All(property => propertyNames.Contains(property.Name));

    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
        => TryReadGuid(token, out value) && value != Guid.Empty;

    /// <summary>
    /// Only string tokens are read, and Guid.TryParse accepts its usual formats, with or without
    /// hyphens and braces.
    /// </summary>
    private static bool TryReadGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return token is { Type: JTokenType.String }
               && Guid.TryParse(token.Value<string>(), out value);
    }

    /// <summary>
    /// Only Integer tokens are accepted, so 1.0 and "1" fail. An integer outside the Int32 range
    /// throws during conversion and becomes false.
    /// </summary>
    private static bool TryReadInt32(JToken? token, out int value)
    {
        value = 0;
        if (token is not { Type: JTokenType.Integer })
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
    /// Reads an integer and checks it against inclusive bounds; the error text names the property
    /// and its allowed range.
    /// </summary>
    private static bool TryValidateIntegerRange(
        JToken value,
        int minimum,
        int maximum,
        string propertyName,
        ActivitySimpleTransformerDefinition definition,
        out string error)
    {
        error = string.Empty;
        if (!TryReadInt32(value, out var number) || number < minimum || number > maximum)
        {
            error = $"{definition.DisplayName} property '{propertyName}' must be an integer from {minimum} to {maximum}.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A non-object fails, while an empty object passes.
    /// </summary>
    private static bool TryValidateNamespaceObject(JToken value)
        => value is JObject namespaces
           && namespaces.Properties().All(property =>
           {
               var nested = property.Value;
               return nested.Type == JTokenType.String;
           });

    /// <summary>
    /// Replaces every occurrence of "mapping", in any case, with this family's diagnostic name, so
    /// codes from the shared host helper name this family.
    /// </summary>
    private static string TranslateSharedCode(ActivitySimpleTransformerDefinition definition, string code)
        => code.Replace("mapping", definition.DiagnosticName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The longer phrase is replaced first, so it reads "private transformer list" and not the
    /// family name. The case-sensitive pass then handles "Mapping", and the case-insensitive pass
    /// handles any other casing.
    /// </summary>
    private static string TranslateSharedMessage(ActivitySimpleTransformerDefinition definition, string message)
        => message
            .Replace("private Mapping list", "private transformer list", StringComparison.Ordinal)
            .Replace("Mapping", definition.DisplayName, StringComparison.Ordinal)
            .Replace("mapping", definition.DisplayName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Supplies the history description for the change set; any unlisted kind gets the generic
    /// "Mutate" text.
    /// </summary>
    private static string GetDescription(
        ActivitySimpleTransformerDefinition definition,
        ActivitySimpleTransformerMutationKind kind)
        => kind switch
        {
            ActivitySimpleTransformerMutationKind.Add => $"Add {definition.DisplayName} transformer",
            ActivitySimpleTransformerMutationKind.Delete => $"Delete {definition.DisplayName} transformer",
            ActivitySimpleTransformerMutationKind.Move => $"Move {definition.DisplayName} transformer",
            ActivitySimpleTransformerMutationKind.Edit => $"Edit {definition.DisplayName} transformer",
            _ => $"Mutate {definition.DisplayName} transformer",
        };

    /// <summary>
    /// A rejection carries no change set and no state, only the diagnostic.
    /// </summary>
    private static ActivitySimpleTransformerMutationBuildResult Rejected(
        ActivitySimpleTransformerDefinition definition,
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null,
        bool codeIsComplete = false)
        => new(
            ActivitySimpleTransformerMutationBuildStatus.Rejected,
            null,
            null,
            Diagnostic(definition, code, message, settingId, jsonPointer, codeIsComplete));

    /// <summary>
    /// Unless codeIsComplete is set, codes are prefixed; for example, "preimage.stale" for Comment
    /// becomes "command.comment.preimage.stale". Every diagnostic built here has Error severity,
    /// including the "ready" and "noChange" ones.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        ActivitySimpleTransformerDefinition definition,
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null,
        bool codeIsComplete = false)
        => new(
            codeIsComplete ? code : $"command.{definition.DiagnosticName}.{code}",
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId,
            jsonPointer,
            null,
            "Command");
}
