/*
 * Turns public add, delete, move and edit requests for the Append Line, Notification and Comment
 * transformer families into replayable document change sets. A public JSON payload is read into a
 * family command by one of the TryRead…PublicPayload methods. A family Build overload then wraps
 * that command with the family's definition and calls the shared Build. The shared Build checks
 * identities, the expected action list and the mutation, resolves the activity and its private
 * transformer host, and lets TryMutateActions compute the desired action array. It writes that
 * array into a cloned document, diffs before against after into a change set, replays the forward
 * operations on the original state, and accepts the result only when the replay matches exactly.
 * The three static definitions supply each family's type name, names and property sets, and every
 * diagnostic passes through Diagnostic so codes share one prefix scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Discrete add, delete, move and edit semantics for the ordered
/// AppendLine, Notification and Comment actions inside private activity
/// transformer hosts. Each command computes the exact host result and then returns
/// the normal forward/inverse change set.
/// </summary>
internal static class ActivitySimpleTransformerMutationSemantics
{
    /// <summary>
    /// Simple assembly name that an action's $type must carry after its first comma;
    /// IsExactWorkflowType compares it ignoring case.
    /// </summary>
    private const string WorkflowAssembly = "DravaZoWorkflow";

    internal static bool TryReadAppendLinePublicPayload(
        JToken? payloadToken,
        out MutateActivityAppendLineV1 command)
    {
        // The out command is preset to empty IDs, an empty array and an empty object, so callers
        // still get a defined value when the method returns false.
        command = new MutateActivityAppendLineV1(
            System.Guid.Empty,
            System.Guid.Empty,
            "[]",
            "{}");
        // Shared reading validates shape, IDs and the mutation against the Append Line definition.
        // The null check only narrows the nullable out value.
        if (!TryReadPublicPayload(payloadToken, AppendLineDefinition, out var sharedCommand) ||
            sharedCommand == null)
        {
            return false;
        }
        // The shared command holds the arrays re-serialised without formatting, so the family
        // command carries compact JSON text, not the caller's original layout.
        command = new MutateActivityAppendLineV1(
            sharedCommand.ActivitySettingId,
            sharedCommand.TransformerHostSettingId,
            sharedCommand.ExpectedActionsJson,
            sharedCommand.MutationJson);
        return true;
    }

    internal static bool TryReadNotificationPublicPayload(
        JToken? payloadToken,
        out MutateActivityNotificationV1 command)
    {
        command = new MutateActivityNotificationV1(
            System.Guid.Empty,
            System.Guid.Empty,
            "[]",
            "{}");
        // Same flow as the Append Line reader, but the mutation object must use the Notification
        // definition's mutation property name.
        if (!TryReadPublicPayload(payloadToken, NotificationDefinition, out var sharedCommand) ||
            sharedCommand == null)
        {
            return false;
        }
        command = new MutateActivityNotificationV1(
            sharedCommand.ActivitySettingId,
            sharedCommand.TransformerHostSettingId,
            sharedCommand.ExpectedActionsJson,
            sharedCommand.MutationJson);
        return true;
    }

    internal static bool TryReadCommentPublicPayload(
        JToken? payloadToken,
        out MutateActivityCommentV1 command)
    {
        command = new MutateActivityCommentV1(
            System.Guid.Empty,
            System.Guid.Empty,
            "[]",
            "{}");
        // Same flow again, checked against the Comment definition, whose mutation carries no
        // source or destination fields.
        if (!TryReadPublicPayload(payloadToken, CommentDefinition, out var sharedCommand) ||
            sharedCommand == null)
        {
            return false;
        }
        command = new MutateActivityCommentV1(
            sharedCommand.ActivitySettingId,
            sharedCommand.TransformerHostSettingId,
            sharedCommand.ExpectedActionsJson,
            sharedCommand.MutationJson);
        return true;
    }

    internal static ActivitySimpleTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        System.Guid commandId,
        string commandKind,
        System.Guid? historyGroupId,
        MutateActivityAppendLineV1 command)
    {
        // Copies the four command fields into the shared command type and routes them through the
        // shared Build with AppendLineDefinition, so all three families share one validation and
        // change-set path.
        return Build(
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
    }

    internal static ActivitySimpleTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        System.Guid commandId,
        string commandKind,
        System.Guid? historyGroupId,
        MutateActivityNotificationV1 command)
    {
        // Notification entry point; it differs from the Append Line overload only in the
        // definition passed.
        return Build(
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
    }

    internal static ActivitySimpleTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        System.Guid commandId,
        string commandKind,
        System.Guid? historyGroupId,
        MutateActivityCommentV1 command)
    {
        // Comment entry point; it differs from the other overloads only in the definition passed.
        return Build(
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
    }

    /// <summary>
    /// Validation runs in a fixed order, and each failing step returns a Rejected result without
    /// touching state. The order is: history group, identities, expected-actions JSON, mutation
    /// JSON, activity resolution, the WorkflowPattern array, host resolution, receiver
    /// availability, host creation rules, then the stale-preimage check. Only after
    /// TryMutateActions reports a real change is the document cloned and a change set built.
    /// </summary>
    private static ActivitySimpleTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        System.Guid commandId,
        string commandKind,
        System.Guid? historyGroupId,
        ActivitySimpleTransformerMutationCommand command,
        ActivitySimpleTransformerDefinition definition)
    {
        System.ArgumentNullException.ThrowIfNull(state);
        System.ArgumentNullException.ThrowIfNull(command);

        // Any history group ID is refused, even an empty GUID inside a non-null value, so each of
        // these mutations stays its own history item.
        if (historyGroupId.HasValue)
        {
            return Rejected(
                definition,
                "group.invalid",
                "A " + definition.DisplayName +
                " mutation is one discrete history item and cannot join a history group.",
                command.ActivitySettingId);
        }

        // Both IDs must be set and must differ. For example, the same GUID passed for activity and
        // host fails here, before any JSON is parsed.
        if (command.ActivitySettingId == System.Guid.Empty ||
            command.TransformerHostSettingId == System.Guid.Empty ||
            command.ActivitySettingId == command.TransformerHostSettingId)
        {
            return Rejected(
                definition,
                "identity.invalid",
                "The activity and transformer host must have distinct, non-empty setting IDs.",
                command.ActivitySettingId);
        }

        // The expected action list is parsed early because it is later compared with the host's
        // real Transformers array as a concurrency check.
        if (!TryParseActions(command.ExpectedActionsJson, out var expectedActions))
        {
            return Rejected(
                definition,
                "preimage.invalid",
                "ExpectedActionsJson must contain one JSON array whose entries are all objects.",
                command.TransformerHostSettingId);
        }

        // Parsing picks one of four kinds from the 'kind' string and an exact property set.
        // Anything else, including an extra property, is rejected here.
        if (!TryParseMutation(command.MutationJson, definition, out var mutation) || mutation == null)
        {
            return Rejected(
                definition,
                "mutation.invalid",
                "MutationJson must contain exactly one supported " + definition.DisplayName +
                " add, delete, move, or edit operation.",
                command.TransformerHostSettingId);
        }

        // When resolution fails, the resolver's own diagnostic is returned unchanged rather than
        // rebuilt through Diagnostic, so its code carries no family prefix.
        if (!state.Projection.TryResolveLogicalActivity(
                command.ActivitySettingId,
                requireChild: false,
                out var activityEntry,
                out var resolveDiagnostic) || activityEntry == null)
        {
            return new ActivitySimpleTransformerMutationBuildResult(
                ActivitySimpleTransformerMutationBuildStatus.Rejected,
                null,
                null,
                resolveDiagnostic);
        }

        // Host lookup works on the raw pattern array, so a document whose WorkflowPattern is
        // missing or not an array is rejected with a pointer to that property.
        if (state.Document["WorkflowPattern"] is not JArray pattern)
        {
            return Rejected(
                definition,
                "document.invalid",
                "WorkflowPattern must be an array.",
                command.ActivitySettingId,
                "/WorkflowPattern");
        }

        // The shared resolver speaks in mapping terms. Its code and message are rewritten for this
        // family, and codeIsComplete stops Diagnostic from adding a second prefix to the
        // translated code.
        if (!ActivityMappingMutationSemantics.TryResolvePrivateActivityTransformerHost(
                pattern,
                activityEntry,
                command.TransformerHostSettingId,
                out var hostContext,
                out var hostDiagnostic) || hostContext == null)
        {
            return Rejected(
                definition,
                TranslateSharedCode(definition, hostDiagnostic.Code),
                TranslateSharedMessage(definition, hostDiagnostic.Message),
                hostDiagnostic.SettingId,
                hostDiagnostic.JsonPointer,
                codeIsComplete: true);
        }

        // Only an Append Line add into a receiver workflow-variables host goes through the
        // receiver catalogue check. Deletes, moves and edits of existing rows, and the other
        // families, pass straight on.
        if (hostContext.Kind == ActivityTransformerHostKind.ReceiverWorkflowVariables &&
            mutation.Kind == ActivitySimpleTransformerMutationKind.Add &&
            definition.Family == ActivitySimpleTransformerFamily.AppendLine &&
            !ReceiverWorkflowVariableTransformerBootstrapSemantics.IsFamilyAllowedForReceiver(
                activityEntry.Setting,
                "appendLine"))
        {
            return Rejected(
                definition,
                "family.unavailable",
                "Append Segment/Line is not available for this receiver message type in the WPF catalogue.",
                command.ActivitySettingId,
                activityEntry.JsonPointer + "/MessageType");
        }

        // When hostContext reports CreateHost, the host does not exist yet, and Host is not read
        // below.
        var hostIndex = hostContext.HostIndex;
        var host = hostContext.Host;
        var creatingMissingHost = hostContext.CreateHost;
        // A missing host can only come into being through an add, because delete, move and edit
        // all need an existing row.
        if (creatingMissingHost && mutation.Kind != ActivitySimpleTransformerMutationKind.Add)
        {
            return Rejected(
                definition,
                "host.create.invalid",
                "A missing transformer host can be created only by adding one " + definition.DisplayName +
                " action.",
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }
        // A missing host counts as an empty action list, so the caller's expected array must be []
        // for the preimage check to pass.
        var currentActions = creatingMissingHost
            ? new JArray()
            : (JArray)host["Transformers"]!;

        // DeepEquals compares structure, values and array order. If another edit changed the list
        // after the client read it, the mutation is refused rather than applied to shifted rows.
        if (!JToken.DeepEquals(currentActions, expectedActions))
        {
            return Rejected(
                definition,
                "preimage.stale",
                "The transformer actions changed after this " + definition.DisplayName +
                " mutation was prepared.",
                command.TransformerHostSettingId,
                creatingMissingHost
                    ? activityEntry.JsonPointer
                    : $"/WorkflowPattern/{hostIndex}/Transformers");
        }

        // Produces the desired array from a clone of currentActions, and sets noChange for a move
        // onto itself or an edit that alters nothing.
        if (!TryMutateActions(
                state,
                activityEntry,
                currentActions,
                mutation,
                definition,
                command.ActivitySettingId,
                out var desiredActions,
                out var description,
                out var noChange,
                out var validationDiagnostic))
        {
            return new ActivitySimpleTransformerMutationBuildResult(
                ActivitySimpleTransformerMutationBuildStatus.Rejected,
                null,
                null,
                validationDiagnostic);
        }

        // A no-op returns NoChange with a 'noChange' diagnostic and no change set, so nothing
        // enters history.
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
                    creatingMissingHost
                        ? activityEntry.JsonPointer
                        : $"/WorkflowPattern/{hostIndex}/Transformers"));
        }

        // Everything below works on deep clones, so state.Document and state.EditorState stay
        // untouched whether the build succeeds or fails.
        try
        {
            var afterDocument = (JObject)state.Document.DeepClone();
            var afterEditorState = (JObject)state.EditorState.DeepClone();
            var afterPattern = (JArray)afterDocument["WorkflowPattern"]!;
            // The activity setting is found in the clone by its pattern index. That index stays
            // valid because a new host is only appended to the end of the array.
            var afterActivitySetting = WorkflowTemplateTextSemantics.GetPatternSetting(
                afterDocument,
                activityEntry.PatternIndex);

            // Creating a host appends it with the document's workflow version and the desired
            // actions, then points the activity's Transformers property at the new host's ID
            // string.
            if (creatingMissingHost)
            {
                afterPattern.Add(
                    ActivityMappingMutationSemantics.CreatePrivateActivityTransformerHost(
                        command.TransformerHostSettingId,
                        ActivityMappingMutationSemantics.GetWorkflowDocumentVersion(pattern),
                        desiredActions));
                afterActivitySetting["Transformers"] =
                    command.TransformerHostSettingId.ToString();
            }
            else
            {
                ((JObject)afterPattern[hostIndex])["Transformers"] = desiredActions.DeepClone();
            }

            // The after state and, later, the replayed state are both built through
            // WorkflowDocumentState.Create, so they are compared after the same construction.
            var afterState = WorkflowDocumentState.Create(afterDocument, afterEditorState);
            // BuildChangeSet diffs the original document and editor state against their after
            // versions to derive forward and inverse operations.
            var changeSet = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                description,
                null,
                state.Document,
                state.EditorState,
                afterState.Document,
                afterState.EditorState);

            var applyDiagnostic = string.Empty;
            // No-ops were already handled above, so an empty forward list for a real mutation is
            // treated as a failed diff and rejected, just like a failed atomic apply.
            if (changeSet.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    changeSet.ForwardOperations,
                    out var replayedDocument,
                    out var replayedEditorState,
                    out applyDiagnostic))
            {
                return Rejected(
                    definition,
                    "changeSet.invalid",
                    string.IsNullOrWhiteSpace(applyDiagnostic)
                        ? "The " + definition.DisplayName +
                          " mutation did not produce an exact change set."
                        : applyDiagnostic,
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            // Replaying the forward operations on the original state and requiring an exact match
            // proves the change set reproduces the computed result. Applying it later from history
            // therefore yields the same document.
            var replayedState = WorkflowDocumentState.Create(replayedDocument, replayedEditorState);
            if (!JToken.DeepEquals(replayedState.Document, afterState.Document) ||
                !JToken.DeepEquals(replayedState.EditorState, afterState.EditorState))
            {
                return Rejected(
                    definition,
                    "replay.mismatch",
                    "The " + definition.DisplayName +
                    " mutation could not reproduce its requested state exactly.",
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            // The stored payload is rebuilt from the parsed expected actions and the parsed
            // mutation object, not from the raw input strings, so history records compact
            // canonical JSON.
            var payload = CreatePublicPayload(
                command,
                expectedActions,
                mutation.Payload);
            // The final change set keeps the diffed operations and affected IDs and pointers, but
            // carries the caller's command kind and the rebuilt payload.
            var legacyChangeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                payload.ToString(Formatting.None),
                description,
                null,
                changeSet.ForwardOperations,
                changeSet.InverseOperations,
                changeSet.AffectedSettingIds,
                changeSet.AffectedJsonPointers,
                null);

            // A Ready result carries the replayed state, the one the forward operations actually
            // produced.
            return new ActivitySimpleTransformerMutationBuildResult(
                ActivitySimpleTransformerMutationBuildStatus.Ready,
                legacyChangeSet,
                replayedState,
                Diagnostic(
                    definition,
                    "ready",
                    string.Empty,
                    command.ActivitySettingId,
                    activityEntry.JsonPointer));
        }
        catch (System.Exception exception) when (
            exception is JsonException or System.ArgumentException
                or System.InvalidOperationException)
        {
            // JSON, argument and invalid-operation exceptions raised while cloning, creating
            // states or diffing become a 'change.invalid' rejection with the exception message.
            // Other exception types are not caught here.
            return Rejected(
                definition,
                "change.invalid",
                exception.Message,
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }
    }

    /// <summary>
    /// Edits only a deep clone of currentActions. Every index is checked against currentActions,
    /// whose count equals the clone's before any change is made.
    /// </summary>
    private static bool TryMutateActions(
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        JArray currentActions,
        ParsedActivitySimpleTransformerMutation mutation,
        ActivitySimpleTransformerDefinition definition,
        System.Guid activitySettingId,
        out JArray desiredActions,
        out string description,
        out bool noChange,
        out WorkflowDiagnostic diagnostic)
    {
        // All outputs are preset so every return path leaves them assigned. The description
        // depends only on the kind, so it is set even on failure.
        desiredActions = (JArray)currentActions.DeepClone();
        description = GetDescription(definition, mutation.Kind);
        noChange = false;
        diagnostic = Diagnostic(definition, "mutation.valid");

        switch (mutation.Kind)
        {
            case ActivitySimpleTransformerMutationKind.Add:
                // Add takes a gap index from 0 to Count inclusive. With 3 actions, gap 0 inserts
                // before the first row and gap 3 appends after the last.
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "add.gap.invalid",
                        "The " + definition.DisplayName +
                        " insertion gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }
                // This default message survives only when the action is null; otherwise
                // TryValidateNewAction overwrites it through its out parameter.
                var addError = "A " + definition.DisplayName + " add requires one action object.";
                if (mutation.Action == null ||
                    !TryValidateNewAction(
                        mutation.Action,
                        definition,
                        state,
                        activityEntry,
                        out addError))
                {
                    diagnostic = Diagnostic(
                        definition,
                        "add.value.invalid",
                        addError,
                        activitySettingId);
                    return false;
                }
                // A clone is inserted, so the parsed mutation's action object is not itself placed
                // in the result array.
                desiredActions.Insert(mutation.RowIndex, mutation.Action.DeepClone());
                return true;

            case ActivitySimpleTransformerMutationKind.Delete:
                // Delete needs an existing row whose $type belongs to this family. Rows of other
                // transformer types in the same host cannot be removed by this command.
                if (!TryGetActionAt(
                        currentActions,
                        mutation.RowIndex,
                        definition,
                        out _,
                        out var deleteError))
                {
                    diagnostic = Diagnostic(
                        definition,
                        "delete.row.invalid",
                        deleteError,
                        activitySettingId);
                    return false;
                }
                desiredActions.RemoveAt(mutation.RowIndex);
                return true;

            case ActivitySimpleTransformerMutationKind.Move:
                if (!TryGetActionAt(
                        currentActions,
                        mutation.RowIndex,
                        definition,
                        out _,
                        out var moveError))
                {
                    diagnostic = Diagnostic(
                        definition,
                        "move.row.invalid",
                        moveError,
                        activitySettingId);
                    return false;
                }
                // The destination gap refers to the list before removal, so its valid range is 0
                // to Count inclusive, like an add gap.
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "move.gap.invalid",
                        "The " + definition.DisplayName +
                        " destination gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }
                var movedAction = desiredActions[mutation.RowIndex];
                desiredActions.RemoveAt(mutation.RowIndex);
                // Removing the row shifts later gaps down by one. With rows A,B,C,D, moving row 1
                // (B) to gap 3 removes B and inserts at 2, giving A,C,B,D. Gap 0 needs no
                // adjustment and gives B,A,C,D.
                var destinationIndex = mutation.TargetGapIndex > mutation.RowIndex
                    ? mutation.TargetGapIndex - 1
                    : mutation.TargetGapIndex;
                desiredActions.Insert(destinationIndex, movedAction);
                // For row 1, gaps 1 and 2 both land back at index 1, so both are reported as no
                // change.
                noChange = destinationIndex == mutation.RowIndex;
                return true;

            case ActivitySimpleTransformerMutationKind.Edit:
                // Edit needs an existing row of this family. currentAction is the live object from
                // currentActions and is used only for comparison and as the merge base.
                if (!TryGetActionAt(
                        currentActions,
                        mutation.RowIndex,
                        definition,
                        out var currentAction,
                        out var editError) || currentAction == null)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "edit.row.invalid",
                        editError,
                        activitySettingId);
                    return false;
                }
                var replacementError = "A " + definition.DisplayName +
                    " edit requires one replacement action object.";
                // Without a replacement object the default message stays. Otherwise validation
                // checks which properties changed, their values, and ownership of identities.
                if (mutation.Action == null ||
                    !TryValidateEditedAction(
                        currentAction,
                        mutation.Action,
                        definition,
                        state,
                        activityEntry,
                        out replacementError))
                {
                    diagnostic = Diagnostic(
                        definition,
                        "edit.value.invalid",
                        replacementError,
                        activitySettingId);
                    return false;
                }
                // The merge starts from the stored action, so properties the replacement leaves
                // unchanged keep their stored tokens and order.
                var editedAction = MergeEditableProperties(
                    currentAction,
                    mutation.Action,
                    definition.EditableProperties);
                // If the merged object equals the stored one, the row is left as is and Build
                // reports NoChange.
                noChange = JToken.DeepEquals(currentAction, editedAction);
                if (!noChange)
                {
                    desiredActions[mutation.RowIndex] = editedAction;
                }
                return true;

            default:
                // Reached only for a kind value outside the four handled above.
                diagnostic = Diagnostic(
                    definition,
                    "mutation.unsupported",
                    "The " + definition.DisplayName + " mutation kind is unsupported.",
                    activitySettingId);
                return false;
        }
    }

    /// <summary>
    /// Checks a new action in order: family type, exact property set, each property's value,
    /// ownership of source and destination IDs, and for Append Line the destination format. The
    /// first failure sets error and stops.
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
            error = "A " + definition.DisplayName +
                " add must contain its exact built-in type and DravaZoWorkflow assembly.";
            return false;
        }
        // The names must equal RequiredNewProperties exactly, so a missing or extra field fails
        // even when every present value is valid.
        if (!HasExactProperties(action, definition.RequiredNewProperties))
        {
            error = "A new " + definition.DisplayName +
                " action must contain only its canonical WPF fields.";
            return false;
        }
        // IsFamilyAction has already checked $type, so it is skipped. Every other property goes
        // through the per-property value rules.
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
        // Source and destination IDs must belong to this activity; TryValidateOwnedIdentities
        // applies that rule.
        if (!TryValidateOwnedIdentities(action, definition, state, activityEntry, out error))
        {
            return false;
        }
        // Append Line adds also need the activity's fixed destination format to be 1 or 13. If the
        // lookup fails with its own error, that error is kept; otherwise the format message is
        // used.
        if (definition.Family == ActivitySimpleTransformerFamily.AppendLine &&
            (!ActivityMappingMutationSemantics.TryGetFixedActivityTransformerDestination(
                activityEntry,
                out _,
                out _,
                out var appendLineDestinationFormat,
                out error) ||
             appendLineDestinationFormat is not (1 or 13)))
        {
            error = string.IsNullOrWhiteSpace(error)
                ? "Append Segment can be added only for HL7 V2 destinations, and Append Line only for Text destinations."
                : error;
            return false;
        }
        return true;
    }

    private static bool TryValidateEditedAction(
        JObject current,
        JObject replacement,
        ActivitySimpleTransformerDefinition definition,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        // Walks the union of property names in the stored and replacement actions. A name with an
        // identical value on both sides passes. Any other difference must involve an editable
        // property that is still present and valid.
        error = string.Empty;
        if (!IsFamilyAction(replacement, definition))
        {
            error = "A " + definition.DisplayName +
                " edit must retain its exact built-in type and DravaZoWorkflow assembly.";
            return false;
        }
        // Ordinal comparison treats names that differ only by case as different properties.
        var names = new HashSet<string>(
            current.Properties().Select(property => property.Name),
            StringComparer.Ordinal);
        names.UnionWith(replacement.Properties().Select(property => property.Name));
        foreach (var name in names)
        {
            var before = current.Property(name, StringComparison.Ordinal);
            var after = replacement.Property(name, StringComparison.Ordinal);
            // Unchanged properties are skipped even when not editable, so a replacement must echo
            // fields such as $type exactly.
            if (before != null && after != null &&
                JToken.DeepEquals(before.Value, after.Value))
            {
                continue;
            }
            // Adding, removing or changing a non-editable property rejects the edit. On a Comment
            // action, for example, changing anything but Comment fails here.
            if (!definition.EditableProperties.Contains(name))
            {
                error = $"A {definition.DisplayName} edit cannot alter or remove the preserved " +
                    $"property '{name}'.";
                return false;
            }
            // An editable property may change value but not disappear, because the merge only
            // copies properties present in the replacement.
            if (after == null)
            {
                error = $"A {definition.DisplayName} edit cannot remove the editable property '{name}'; " +
                    "set its explicit value instead.";
                return false;
            }
            if (!TryValidateEditableProperty(name, after.Value, definition, out error))
            {
                return false;
            }
        }
        // Ownership checks run on the replacement. The stored action is passed so a direction
        // already stored on that row can still be accepted.
        return TryValidateOwnedIdentities(
            replacement,
            definition,
            state,
            activityEntry,
            out error,
            current);
    }

    /// <summary>
    /// Builds on a clone of the stored action and copies in only the editable properties that the
    /// replacement adds or changes. Non-editable ones are ignored, since validation already
    /// required them to match.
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
            var existing = current.Property(property.Name, StringComparison.Ordinal);
            // Only changed or new values are assigned, so unchanged editable properties keep their
            // stored tokens.
            if (existing == null || !JToken.DeepEquals(existing.Value, property.Value))
            {
                merged[property.Name] = property.Value.DeepClone();
            }
        }
        return merged;
    }

    /// <summary>
    /// Editable property names shared by Append Line and Notification; Notification builds its own
    /// copy with Critical added.
    /// </summary>
    private static readonly HashSet<string> SourceAndDestinationProperties =
        new(StringComparer.Ordinal)
        {
            "FromPath",
            "FromSetting",
            "FromDirection",
            "FromType",
            "FromNamespaces",
            "ToSetting",
            "ToDirection"
        };

    /// <summary>
    /// A new Append Line action must contain exactly $type and the seven source and destination
    /// fields, and those same seven are editable.
    /// </summary>
    private static readonly ActivitySimpleTransformerDefinition AppendLineDefinition = new(
        ActivitySimpleTransformerFamily.AppendLine,
        "DravaZo.Functions.Settings.AppendLineTransformerAction",
        "appendLine",
        "appendLine",
        "Append Line",
        SourceAndDestinationProperties,
        new HashSet<string>(StringComparer.Ordinal)
        {
            "$type",
            "FromPath",
            "FromSetting",
            "FromDirection",
            "FromType",
            "FromNamespaces",
            "ToSetting",
            "ToDirection"
        },
        HasSource: true,
        HasDestination: true);

    /// <summary>
    /// Notification adds the Critical flag to both the editable set and the required set of a new
    /// action; its value must be a Boolean.
    /// </summary>
    private static readonly ActivitySimpleTransformerDefinition NotificationDefinition = new(
        ActivitySimpleTransformerFamily.Notification,
        "DravaZo.Functions.Settings.NotificationTransformerAction",
        "notification",
        "notification",
        "Notification",
        SourceAndDestinationProperties.Append("Critical").ToHashSet(StringComparer.Ordinal),
        new HashSet<string>(StringComparer.Ordinal)
        {
            "$type",
            "FromPath",
            "FromSetting",
            "FromDirection",
            "FromType",
            "FromNamespaces",
            "ToSetting",
            "ToDirection",
            "Critical"
        },
        HasSource: true,
        HasDestination: true);

    /// <summary>
    /// Comment has no source or destination, so only its Comment text is required and editable, and
    /// no identity checks run.
    /// </summary>
    private static readonly ActivitySimpleTransformerDefinition CommentDefinition = new(
        ActivitySimpleTransformerFamily.Comment,
        "DravaZo.Functions.Settings.CommentTransformerAction",
        "comment",
        "comment",
        "Comment",
        new HashSet<string>(StringComparer.Ordinal) { "Comment" },
        new HashSet<string>(StringComparer.Ordinal) { "$type", "Comment" },
        HasSource: false,
        HasDestination: false);

    /// <summary>
    /// A public payload must be an object with exactly the four listed properties: two non-empty
    /// GUID strings, an array of objects, and a mutation object that parses for this definition.
    /// The parsed mutation is discarded here; Build parses it again from the stored text.
    /// </summary>
    private static bool TryReadPublicPayload(
        JToken? payloadToken,
        ActivitySimpleTransformerDefinition definition,
        out ActivitySimpleTransformerMutationCommand? command)
    {
        command = null;
        if (payloadToken is not JObject payload ||
            !HasExactProperties(
                payload,
                new HashSet<string>(
                    new[] { "activitySettingId", "transformerHostSettingId", "expectedActions", "mutation" },
                    StringComparer.Ordinal)) ||
            !TryReadNonEmptyGuid(payload["activitySettingId"], out var activitySettingId) ||
            !TryReadNonEmptyGuid(payload["transformerHostSettingId"], out var transformerHostSettingId) ||
            payload["expectedActions"] is not JArray expectedActions ||
            expectedActions.Any(action => action is not JObject) ||
            payload["mutation"] is not JObject mutationObject ||
            !TryParseMutation(mutationObject, definition, out _))
        {
            return false;
        }

        // Both JSON parts are kept as compact text, the form the shared Build parses.
        command = new ActivitySimpleTransformerMutationCommand(
            activitySettingId,
            transformerHostSettingId,
            expectedActions.ToString(Formatting.None),
            mutationObject.ToString(Formatting.None));
        return true;
    }

    /// <summary>
    /// The reverse of TryReadPublicPayload. It rebuilds the four-property payload with the GUIDs as
    /// strings and cloned JSON parts, so the change set shares no tokens with the parsed inputs.
    /// </summary>
    private static JObject CreatePublicPayload(
        ActivitySimpleTransformerMutationCommand command,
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

    /// <summary>
    /// Null text is parsed as an empty string. A parse error, a non-array result or any non-object
    /// entry returns false and leaves actions as an empty array.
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
        catch (System.Exception exception) when (
            exception is JsonException or System.ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the text and, when the result is an object, hands it to the object overload. Parse
    /// exceptions of the listed types become false.
    /// </summary>
    private static bool TryParseMutation(
        string? mutationJson,
        ActivitySimpleTransformerDefinition definition,
        out ParsedActivitySimpleTransformerMutation? mutation)
    {
        mutation = null;
        try
        {
            return WorkflowJsonSemantics.ParseToken(mutationJson ?? string.Empty) is JObject parsed &&
                TryParseMutation(parsed, definition, out mutation);
        }
        catch (System.Exception exception) when (
            exception is JsonException or System.ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each kind needs an exact property set. Add needs kind, gapIndex and the family's mutation
    /// property; delete needs kind and rowIndex; move needs kind, rowIndex and targetGapIndex; edit
    /// needs kind, rowIndex and the mutation property. The kind match is case-sensitive.
    /// </summary>
    private static bool TryParseMutation(
        JObject value,
        ActivitySimpleTransformerDefinition definition,
        out ParsedActivitySimpleTransformerMutation? mutation)
    {
        mutation = null;
        if (value["kind"]?.Type != JTokenType.String)
        {
            return false;
        }
        var kind = value["kind"]!.Value<string>() ?? string.Empty;

        if (string.Equals(kind, "add", StringComparison.Ordinal) &&
            HasExactProperties(
                value,
                new HashSet<string>(
                    new[] { "kind", "gapIndex", definition.MutationPropertyName },
                    StringComparer.Ordinal)) &&
            TryReadInt32(value["gapIndex"], out var gapIndex) &&
            value[definition.MutationPropertyName] is JObject addAction)
        {
            // For an add, the gap index fills the row index slot and the target gap is -1. Payload
            // keeps a clone of the whole mutation object for the rebuilt public payload.
            mutation = new ParsedActivitySimpleTransformerMutation(
                ActivitySimpleTransformerMutationKind.Add,
                gapIndex,
                -1,
                (JObject)addAction.DeepClone(),
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "delete", StringComparison.Ordinal) &&
            HasExactProperties(
                value,
                new HashSet<string>(new[] { "kind", "rowIndex" }, StringComparer.Ordinal)) &&
            TryReadInt32(value["rowIndex"], out var deleteIndex))
        {
            // Delete carries no action object and no target gap.
            mutation = new ParsedActivitySimpleTransformerMutation(
                ActivitySimpleTransformerMutationKind.Delete,
                deleteIndex,
                -1,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "move", StringComparison.Ordinal) &&
            HasExactProperties(
                value,
                new HashSet<string>(
                    new[] { "kind", "rowIndex", "targetGapIndex" },
                    StringComparer.Ordinal)) &&
            TryReadInt32(value["rowIndex"], out var moveIndex) &&
            TryReadInt32(value["targetGapIndex"], out var targetGapIndex))
        {
            // Move is the only kind that fills the target gap slot.
            mutation = new ParsedActivitySimpleTransformerMutation(
                ActivitySimpleTransformerMutationKind.Move,
                moveIndex,
                targetGapIndex,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "edit", StringComparison.Ordinal) &&
            HasExactProperties(
                value,
                new HashSet<string>(
                    new[] { "kind", "rowIndex", definition.MutationPropertyName },
                    StringComparer.Ordinal)) &&
            TryReadInt32(value["rowIndex"], out var editIndex) &&
            value[definition.MutationPropertyName] is JObject editAction)
        {
            mutation = new ParsedActivitySimpleTransformerMutation(
                ActivitySimpleTransformerMutationKind.Edit,
                editIndex,
                -1,
                (JObject)editAction.DeepClone(),
                (JObject)value.DeepClone());
            return true;
        }

        return false;
    }

    /// <summary>
    /// Fails for an index outside 0 to Count-1, for a row that is not an object, and for an object
    /// of another transformer family. Each case has its own message.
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
            error = "The " + definition.DisplayName +
                " row index is outside the current transformer action list.";
            return false;
        }
        if (actions[index] is not JObject candidate || !IsFamilyAction(candidate, definition))
        {
            error = "The selected transformer action row is not an exact " +
                definition.DisplayName + " action and cannot be changed by this command.";
            return false;
        }
        action = candidate;
        return true;
    }

    /// <summary>
    /// $type must be a JSON string. Any other token type, including a JSON null, means the object
    /// is not a family action.
    /// </summary>
    private static bool IsFamilyAction(
        JObject value,
        ActivitySimpleTransformerDefinition definition)
    {
        return value["$type"]?.Type == JTokenType.String &&
            IsExactWorkflowType(
                value["$type"]!.Value<string>() ?? string.Empty,
                definition.TypeName);
    }

    /// <summary>
    /// Splits at the first comma. The part before must equal the expected type name exactly after
    /// trimming. The rest is parsed as an assembly name whose simple name must match
    /// WorkflowAssembly ignoring case, and its version, culture and key parts are not compared.
    /// </summary>
    private static bool IsExactWorkflowType(string rawTypeName, string expectedTypeName)
    {
        var commaIndex = rawTypeName.IndexOf(',');
        if (commaIndex < 0 ||
            !string.Equals(
                rawTypeName[..commaIndex].Trim(),
                expectedTypeName,
                StringComparison.Ordinal))
        {
            return false;
        }
        var assemblyName = rawTypeName[(commaIndex + 1)..].Trim();
        try
        {
            var parsed = new AssemblyName(assemblyName);
            return string.Equals(parsed.Name, WorkflowAssembly, StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Exception exception) when (
            exception is System.ArgumentException or System.IO.FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// A JObject holds each property name once, so an equal count plus membership of every name
    /// means the names match the set exactly.
    /// </summary>
    private static bool HasExactProperties(
        JObject value,
        IReadOnlySet<string> propertyNames)
    {
        return value.Properties().Count() == propertyNames.Count &&
            value.Properties().All(property => propertyNames.Contains(property.Name));
    }

    private static bool TryReadNonEmptyGuid(JToken? token, out System.Guid value)
    {
        value = System.Guid.Empty;
        return TryReadGuid(token, out value) && value != System.Guid.Empty;
    }

    /// <summary>
    /// Only string tokens are accepted, so a GUID written as any other JSON type fails.
    /// </summary>
    private static bool TryReadGuid(JToken? token, out System.Guid value)
    {
        value = System.Guid.Empty;
        return token is { Type: JTokenType.String } &&
            System.Guid.TryParse(token.Value<string>(), out value);
    }

    /// <summary>
    /// Only JSON integer tokens are read, so a float such as 1.0 fails the type check. An integer
    /// outside Int32 range throws during conversion and returns false with value reset to 0.
    /// </summary>
    private static bool TryReadInt32(JToken? token, out int value)
    {
        value = 0;
        if (token?.Type != JTokenType.Integer)
        {
            return false;
        }
        try
        {
            value = token.Value<int>();
            return true;
        }
        catch (System.Exception exception) when (
            exception is System.FormatException or System.OverflowException or
                System.InvalidCastException)
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Both bounds are inclusive. For FromDirection (0 to 2), a 3 or a 1.5 gets the range message.
    /// </summary>
    private static bool TryValidateIntegerRange(
        JToken? value,
        int minimum,
        int maximum,
        string propertyName,
        ActivitySimpleTransformerDefinition definition,
        out string error)
    {
        error = string.Empty;
        if (!TryReadInt32(value, out var parsed) || parsed < minimum || parsed > maximum)
        {
            error = $"{definition.DisplayName} property '{propertyName}' must be an integer " +
                $"from {minimum} to {maximum}.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Any object qualifies, even an empty one, as long as every property value is a string.
    /// </summary>
    private static bool TryValidateNamespaceObject(JToken? value)
    {
        return value is JObject namespaces &&
            namespaces.Properties().All(property => property.Value.Type == JTokenType.String);
    }

    /// <summary>
    /// Adds its own Boolean rule for Notification's Critical, then falls back to the
    /// editable-property rules for every other name.
    /// </summary>
    private static bool TryValidateNewProperty(
        string propertyName,
        JToken value,
        ActivitySimpleTransformerDefinition definition,
        out string error)
    {
        if (definition.Family == ActivitySimpleTransformerFamily.Notification &&
            propertyName == "Critical")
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
    /// The case guards tie each property to the definition's flags. A property outside its family,
    /// such as FromPath on a Comment, falls to the default and is refused.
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

            // Comment text and FromPath share the string rule; an empty string passes.
            case "Comment" when definition.Family == ActivitySimpleTransformerFamily.Comment:
            case "FromPath" when definition.HasSource:
                if (value.Type != JTokenType.String)
                {
                    error = definition.DisplayName + " property '" + propertyName +
                        "' must be a string.";
                    return false;
                }
                return true;

            // These need only be parsable GUID strings here. Whether the destination GUID is the
            // right one is checked later by TryValidateOwnedIdentities.
            case "FromSetting" when definition.HasSource:
            case "ToSetting" when definition.HasDestination:
                if (!TryReadGuid(value, out _))
                {
                    error = definition.DisplayName + " property '" + propertyName +
                        "' must be a GUID string.";
                    return false;
                }
                return true;

            // FromDirection allows 0 to 2, ToDirection 0 to 1 and FromType 0 to 16, all inclusive.
            case "FromDirection" when definition.HasSource:
                return TryValidateIntegerRange(value, 0, 2, propertyName, definition, out error);
            case "ToDirection" when definition.HasDestination:
                return TryValidateIntegerRange(value, 0, 1, propertyName, definition, out error);
            case "FromType" when definition.HasSource:
                return TryValidateIntegerRange(value, 0, 16, propertyName, definition, out error);
            case "FromNamespaces" when definition.HasSource:
                if (!TryValidateNamespaceObject(value))
                {
                    error = definition.DisplayName +
                        " FromNamespaces must be an object containing only string values.";
                    return false;
                }
                return true;

            default:
                error = definition.DisplayName + " property '" + propertyName +
                    "' is not editable by this command.";
                return false;
        }
    }

    /// <summary>
    /// The source identity is checked by the shared helper, with its message translated. Families
    /// with a destination then need the activity's fixed destination: ToSetting must equal it, and
    /// ToDirection must equal the fixed direction unless the helper accepts it for the stored
    /// action.
    /// </summary>
    private static bool TryValidateOwnedIdentities(
        JObject action,
        ActivitySimpleTransformerDefinition definition,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error,
        JObject? storedAction = null)
    {
        error = string.Empty;
        if (definition.HasSource &&
            !ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                action,
                state,
                activityEntry,
                out error))
        {
            error = TranslateSharedMessage(definition, error);
            return false;
        }
        if (!definition.HasDestination)
        {
            return true;
        }
        if (!ActivityMappingMutationSemantics.TryGetFixedActivityTransformerDestination(
                activityEntry,
                out var fixedDestination,
                out var fixedDirection,
                out _,
                out error))
        {
            return false;
        }
        // A missing ToSetting fails the GUID read, so a destination action must always name the
        // activity's fixed destination.
        if (!TryReadGuid(action["ToSetting"], out var requestedDestination) ||
            requestedDestination != fixedDestination)
        {
            error = definition.DisplayName +
                " ToSetting must be the current activity setting ID.";
            return false;
        }
        // An absent ToDirection counts as 0; a present value must read as an Int32.
        var requestedDirection = 0;
        if (action["ToDirection"] != null &&
            !TryReadInt32(action["ToDirection"], out requestedDirection))
        {
            error = definition.DisplayName + " ToDirection must be a canonical direction integer.";
            return false;
        }
        // For adds storedAction is null; for edits it is the row before the edit. So a direction
        // that differs from the fixed one is judged with that row in view.
        if (requestedDirection != fixedDirection &&
            !ActivityMappingMutationSemantics.IsStoredDestinationDirectionHonoured(
                storedAction,
                requestedDirection,
                activityEntry.Setting))
        {
            error = definition.DisplayName +
                " ToDirection must be the current activity's fixed destination direction.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Replaces each 'mapping' in a shared code, in any casing, with this family's diagnostic name.
    /// </summary>
    private static string TranslateSharedCode(
        ActivitySimpleTransformerDefinition definition,
        string code) =>
        code.Replace(
            "mapping",
            definition.DiagnosticName,
            System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The order matters. The longer phrase goes first, so 'private Mapping list' becomes 'private
    /// transformer list' rather than naming the family. Capitalised Mapping goes next, then any
    /// remaining casing.
    /// </summary>
    private static string TranslateSharedMessage(
        ActivitySimpleTransformerDefinition definition,
        string message) =>
        message.Replace(
                "private Mapping list",
                "private transformer list",
                System.StringComparison.Ordinal)
            .Replace("Mapping", definition.DisplayName, System.StringComparison.Ordinal)
            .Replace("mapping", definition.DisplayName, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, a move of a Notification action is described as 'Move Notification
    /// transformer'.
    /// </summary>
    private static string GetDescription(
        ActivitySimpleTransformerDefinition definition,
        ActivitySimpleTransformerMutationKind kind) =>
        kind switch
        {
            ActivitySimpleTransformerMutationKind.Add =>
                "Add " + definition.DisplayName + " transformer",
            ActivitySimpleTransformerMutationKind.Delete =>
                "Delete " + definition.DisplayName + " transformer",
            ActivitySimpleTransformerMutationKind.Move =>
                "Move " + definition.DisplayName + " transformer",
            ActivitySimpleTransformerMutationKind.Edit =>
                "Edit " + definition.DisplayName + " transformer",
            _ => "Mutate " + definition.DisplayName + " transformer"
        };

    /// <summary>
    /// Wraps a diagnostic in a Rejected result that carries no change set and no state.
    /// </summary>
    private static ActivitySimpleTransformerMutationBuildResult Rejected(
        ActivitySimpleTransformerDefinition definition,
        string code,
        string message,
        System.Guid? settingId = null,
        string? jsonPointer = null,
        bool codeIsComplete = false)
    {
        return new ActivitySimpleTransformerMutationBuildResult(
            ActivitySimpleTransformerMutationBuildStatus.Rejected,
            null,
            null,
            Diagnostic(definition, code, message, settingId, jsonPointer, codeIsComplete));
    }

    /// <summary>
    /// Unless codeIsComplete is set, the code gets a prefix: for Comment, 'mutation.invalid'
    /// becomes 'command.comment.mutation.invalid'. Every diagnostic built here has Error severity,
    /// including 'ready' and 'noChange'.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        ActivitySimpleTransformerDefinition definition,
        string code,
        string message = "",
        System.Guid? settingId = null,
        string? jsonPointer = null,
        bool codeIsComplete = false)
    {
        return new WorkflowDiagnostic(
            codeIsComplete
                ? code
                : "command." + definition.DiagnosticName + "." + code,
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId,
            jsonPointer,
            null,
            "Command");
    }
}
