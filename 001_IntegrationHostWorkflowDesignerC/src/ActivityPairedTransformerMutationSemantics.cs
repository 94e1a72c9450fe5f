/*
 * Validates and builds document changes that add, edit, delete or move paired structural rows in
 * one activity's private transformer action list: a For Each opener with its Next closer, or a
 * Begin/End Conditional pair. A public JSON payload is first read into a command. Build then
 * checks the IDs, compares the caller's expected action list with the saved one, parses how the
 * structural rows nest, applies the single requested operation to a copy and checks the resulting
 * structure again. The finished document is diffed into a change set and replayed against the
 * original state, and it is accepted only if the replay reproduces the desired document and editor
 * state exactly. Conditional opener edits are further limited to one filter-list gesture per
 * command.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;

namespace IntegrationHost.WorkflowDesigner.Core;

#nullable enable

/// <summary>
/// Every member is static, and the sets below are only ever read, so calls share no changing state
/// between them.
/// </summary>
internal static class ActivityPairedTransformerMutationSemantics
{
    /// <summary>
    /// The simple assembly name that IsExactWorkflowType requires after the first comma of a
    /// "$type" value. It is compared ignoring case, and any version, culture or key parts of the
    /// assembly name are not compared.
    /// </summary>
    private const string WorkflowAssembly = "DravaZoWorkflow";
    /// <summary>
    /// Full type names without an assembly part: four structural row types and two filter types.
    /// Each is compared ordinally with the trimmed text before the first comma of a "$type" string.
    /// </summary>
    private const string ForEachType = "DravaZo.Functions.Settings.ForEachTransformerAction";
    private const string NextType = "DravaZo.Functions.Settings.NextTransformerAction";
    private const string BeginConditionalType = "DravaZo.Functions.Settings.BeginConditionalTransformerAction";
    private const string EndConditionalType = "DravaZo.Functions.Settings.EndConditionalTransformerAction";
    private const string StringFilterType = "DravaZo.MessageFilters.StringMessageFilter";
    private const string FilterGroupType = "DravaZo.MessageFilters.FilterGroup";

    /// <summary>
    /// Each definition bundles the family with its opener and closer type names, the payload
    /// property names for opener and closer, the diagnostic name and the display name. The shared
    /// code reads all family-specific text and types from the definition it is given.
    /// </summary>
    private static readonly ActivityPairedTransformerDefinition ForEachDefinition = new(
        ActivityPairedTransformerFamily.ForEach,
        "DravaZo.Functions.Settings.ForEachTransformerAction",
        "DravaZo.Functions.Settings.NextTransformerAction",
        "forEach",
        "next",
        "forEach",
        "For Each");

    private static readonly ActivityPairedTransformerDefinition ConditionalDefinition = new(
        ActivityPairedTransformerFamily.Conditional,
        "DravaZo.Functions.Settings.BeginConditionalTransformerAction",
        "DravaZo.Functions.Settings.EndConditionalTransformerAction",
        "beginConditional",
        "endConditional",
        "conditional",
        "Conditional");

    /// <summary>
    /// Exact property set for a new For Each opener, checked by HasExactProperties: each name must
    /// be present and nothing else may appear.
    /// </summary>
    private static readonly HashSet<string> CanonicalForEachProperties = new(StringComparer.Ordinal)
    {
        "$type", "PairId", "FromPath", "FromSetting", "FromDirection", "FromType", "FromNamespaces"
    };

    /// <summary>
    /// Properties a For Each edit may change. "$type" and "PairId" are not listed, so an edit must
    /// leave them token-identical.
    /// </summary>
    private static readonly HashSet<string> ForEachEditableProperties = new(StringComparer.Ordinal)
    {
        "FromPath", "FromSetting", "FromDirection", "FromType", "FromNamespaces"
    };

    /// <summary>
    /// A new Conditional opener has exactly these three properties, and its Filters value must also
    /// be an empty array.
    /// </summary>
    private static readonly HashSet<string> CanonicalConditionalOpenerProperties = new(StringComparer.Ordinal)
    {
        "$type", "PairId", "Filters"
    };

    /// <summary>
    /// Both closer kinds must carry only their type and the PairId they share with the opener.
    /// </summary>
    private static readonly HashSet<string> CanonicalCloserProperties = new(StringComparer.Ordinal)
    {
        "$type", "PairId"
    };

    /// <summary>
    /// Every name here is required on a new String Condition, and the optional set below lists the
    /// only extras allowed. Value and StringValue are in neither set, so a newly added condition
    /// cannot carry them, although an in-place edit may change them.
    /// </summary>
    private static readonly HashSet<string> CanonicalStringFilterProperties = new(StringComparer.Ordinal)
    {
        "$type", "Path", "Comparer", "Conjunction", "Not", "NotString", "FromSetting",
        "FromType", "FromDirection", "FromNamespaces", "ToSetting", "ToType",
        "ToDirection", "ToNamespaces", "IncludesRepeatFields", "IsValid"
    };

    /// <summary>
    /// Extras a new String Condition may include; TryValidateCanonicalStringFilterShape further
    /// limits ToPath and CaseSensitive by comparer code.
    /// </summary>
    private static readonly HashSet<string> CanonicalStringFilterOptionalProperties = new(StringComparer.Ordinal)
    {
        "ToPath", "CaseSensitive", "FromFormatting", "ToFormatting"
    };

    /// <summary>
    /// Fields an in-place String Condition edit may change. Every other field must either be absent
    /// from both versions or be present in both with deep-equal values.
    /// </summary>
    private static readonly HashSet<string> StringFilterEditableProperties = new(StringComparer.Ordinal)
    {
        "Path", "Comparer", "Conjunction", "Not", "NotString", "FromSetting", "FromType",
        "FromDirection", "FromNamespaces", "ToPath", "ToSetting", "ToType", "ToDirection",
        "ToNamespaces", "CaseSensitive", "Value", "StringValue", "FromFormatting", "ToFormatting"
    };

    /// <summary>
    /// A new Group must have all three of these properties and no others.
    /// </summary>
    private static readonly HashSet<string> CanonicalFilterGroupProperties = new(StringComparer.Ordinal)
    {
        "$type", "Conjunction", "IsValid"
    };

    /// <summary>
    /// Conjunction is the only field that may change when a Group row is edited in place.
    /// </summary>
    private static readonly HashSet<string> FilterGroupEditableProperties = new(StringComparer.Ordinal)
    {
        "Conjunction"
    };

    /// <summary>
    /// FromType codes a For Each source may use. The subset below additionally forbids a source
    /// path that ends in "]".
    /// </summary>
    private static readonly HashSet<int> ForEachSupportedMessageTypes = new()
    {
        1, 2, 3, 4, 11
    };

    /// <summary>
    /// Codes whose For Each path may not end in an explicit "]" instance; code 1 is supported but
    /// not in this subset.
    /// </summary>
    private static readonly HashSet<int> IndexedForEachMessageTypes = new()
    {
        2, 3, 4, 11
    };

    /// <summary>
    /// Comparer codes for which a String Condition's To-side source is validated, and for which a
    /// new condition may carry ToPath.
    /// </summary>
    private static readonly HashSet<int> StringComparersUsingComparisonSource = new()
    {
        0, 1, 2, 3, 4, 5, 12
    };

    /// <summary>
    /// Turns a public For Each payload into a command. On failure the out value is a placeholder
    /// with empty IDs, "[]" and "{}", so callers never see null; only the return value says whether
    /// the command is usable.
    /// </summary>
    internal static bool TryReadForEachPublicPayload(
        JToken? payloadToken,
        out MutateActivityForEachV1 command)
    {
        command = new MutateActivityForEachV1(Guid.Empty, Guid.Empty, "[]", "{}");
        // The null test only satisfies nullable flow analysis, because TryReadPublicPayload
        // assigns a command whenever it returns true.
        if (!TryReadPublicPayload(payloadToken, ForEachDefinition, out var parsed) ||
            parsed is null)
            return false;

        command = new MutateActivityForEachV1(
            parsed.ActivitySettingId,
            parsed.TransformerHostSettingId,
            parsed.ExpectedActionsJson,
            parsed.MutationJson);
        return true;
    }

    /// <summary>
    /// Same as the For Each reader, but it parses with the Conditional definition, so payload
    /// property names must be the Conditional ones.
    /// </summary>
    internal static bool TryReadConditionalPublicPayload(
        JToken? payloadToken,
        out MutateActivityConditionalV1 command)
    {
        command = new MutateActivityConditionalV1(Guid.Empty, Guid.Empty, "[]", "{}");
        if (!TryReadPublicPayload(payloadToken, ConditionalDefinition, out var parsed) ||
            parsed is null)
            return false;

        command = new MutateActivityConditionalV1(
            parsed.ActivitySettingId,
            parsed.TransformerHostSettingId,
            parsed.ExpectedActionsJson,
            parsed.MutationJson);
        return true;
    }

    /// <summary>
    /// Each public overload copies its family-specific command into the shared command shape and
    /// passes the matching definition; all the work happens in the private Build.
    /// </summary>
    internal static ActivityPairedTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityForEachV1 command)
    {
        return Build(
            state,
            commandId,
            commandKind,
            historyGroupId,
            new ActivityPairedTransformerCommand(
                command.ActivitySettingId,
                command.TransformerHostSettingId,
                command.ExpectedActionsJson,
                command.MutationJson),
            ForEachDefinition);
    }

    internal static ActivityPairedTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityConditionalV1 command)
    {
        return Build(
            state,
            commandId,
            commandKind,
            historyGroupId,
            new ActivityPairedTransformerCommand(
                command.ActivitySettingId,
                command.TransformerHostSettingId,
                command.ExpectedActionsJson,
                command.MutationJson),
            ConditionalDefinition);
    }

    /// <summary>
    /// Checks run in a set order. Cheap shape checks come before document lookups. The
    /// stale-preimage check comes before layout parsing, so structure is judged on exactly the list
    /// the caller saw. No document is cloned until the mutation has been applied and checked on a
    /// detached copy of the action list. Failed checks return a Rejected result with a diagnostic
    /// instead of throwing.
    /// </summary>
    private static ActivityPairedTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        ActivityPairedTransformerCommand command,
        ActivityPairedTransformerDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);

        // Each mutation must be its own undo step, so any history group ID rejects the command
        // outright.
        if (historyGroupId.HasValue)
            return Rejected(
                definition,
                "group.invalid",
                $"A {definition.DisplayName} mutation is one discrete history item and cannot join a history group.",
                command.ActivitySettingId);

        // Both IDs must be non-empty and different. For example, passing the activity's own ID as
        // the host ID is rejected here, before any lookup.
        if (command.ActivitySettingId == Guid.Empty ||
            command.TransformerHostSettingId == Guid.Empty ||
            command.ActivitySettingId == command.TransformerHostSettingId)
            return Rejected(
                definition,
                "identity.invalid",
                "The activity and transformer host must have distinct, non-empty setting IDs.",
                command.ActivitySettingId);

        // The expected actions are the caller's snapshot of the host's list. They are compared
        // with the saved list below and are not used as its content.
        if (!TryParseActions(command.ExpectedActionsJson, out var currentActions))
            return Rejected(
                definition,
                "preimage.invalid",
                "ExpectedActionsJson must contain one JSON array whose entries are all objects.",
                command.TransformerHostSettingId);

        // Parsing uses the definition, so a payload that uses the other family's opener or closer
        // property names fails here.
        if (!TryParseMutation(command.MutationJson, definition, out var mutation) || mutation is null)
            return Rejected(
                definition,
                "mutation.invalid",
                $"MutationJson must contain exactly one supported {definition.DisplayName} add, edit, delete, or move operation.",
                command.TransformerHostSettingId);

        // A failed activity lookup returns its own diagnostic unchanged instead of wrapping it
        // through Rejected.
        if (!state.Projection.TryResolveLogicalActivity(
                command.ActivitySettingId,
                requireChild: false,
                out var activityEntry,
                out var activityDiagnostic) ||
            activityEntry is null)
        {
            return new ActivityPairedTransformerMutationBuildResult(
                ActivityPairedTransformerMutationBuildStatus.Rejected,
                null,
                null,
                activityDiagnostic);
        }

        // The pointer names the pattern array itself, because no host index is known yet.
        if (state.Document["WorkflowPattern"] is not JArray workflowPattern)
            return Rejected(
                definition,
                "document.invalid",
                "WorkflowPattern must be an array.",
                command.ActivitySettingId,
                "/WorkflowPattern");

        // Host resolution either finds the activity's existing private host, giving its index and
        // object, or reports that one must be created. Its diagnostic is also passed through
        // unchanged.
        if (!ActivityMappingMutationSemantics.TryResolvePrivateActivityTransformerHost(
                workflowPattern,
                activityEntry,
                command.TransformerHostSettingId,
                out var hostContext,
                out var hostDiagnostic) ||
            hostContext is null)
        {
            return new ActivityPairedTransformerMutationBuildResult(
                ActivityPairedTransformerMutationBuildStatus.Rejected,
                null,
                null,
                hostDiagnostic);
        }

        // These three values drive every later branch: the pointer text, which list is compared,
        // and whether the host is appended or updated in place.
        var hostIndex = hostContext.HostIndex;
        var host = hostContext.Host;
        var createHost = hostContext.CreateHost;

        // Only an Add can run against a host that does not exist yet. Edit, delete and move need
        // saved rows to target.
        if (createHost && mutation.Kind != ActivityPairedTransformerMutationKind.Add)
            return Rejected(
                definition,
                "host.create.invalid",
                $"A missing transformer host can be created only by adding one {definition.DisplayName} pair.",
                command.ActivitySettingId,
                activityEntry.JsonPointer);

        // A host that still has to be created counts as having an empty action list, so the caller
        // must have sent "[]" as the expected actions for the stale check to pass.
        var currentHostActions = createHost ? new JArray() : (JArray)host["Transformers"]!;
        // Any difference between the saved list and the caller's snapshot, including row order or
        // a single property value, rejects the command, so it is never applied to a list the
        // caller did not see.
        if (!JToken.DeepEquals(currentHostActions, currentActions))
            return Rejected(
                definition,
                "preimage.stale",
                $"The transformer actions changed after this {definition.DisplayName} mutation was prepared.",
                command.TransformerHostSettingId,
                createHost
                    ? activityEntry.JsonPointer
                    : $"/WorkflowPattern/{hostIndex}/Transformers");

        // The saved structure must already nest correctly; a list with crossed or unmatched pairs
        // cannot be changed by this command.
        if (!TryParseStructuralLayout(currentHostActions, out var layout, out var layoutError) ||
            layout is null)
            return Rejected(
                definition,
                "structure.invalid",
                layoutError,
                command.TransformerHostSettingId,
                createHost
                    ? activityEntry.JsonPointer
                    : $"/WorkflowPattern/{hostIndex}/Transformers");

        // The mutation works on a copy of the action list. The document itself stays untouched
        // until the clone below.
        if (!TryApplyMutation(
                state,
                activityEntry,
                currentHostActions,
                layout,
                mutation,
                definition,
                command.ActivitySettingId,
                out var desiredActions,
                out var changeDescription,
                out var noChange,
                out var mutationDiagnostic))
        {
            // TryApplyMutation already built a complete diagnostic, so it is returned as is.
            return new ActivityPairedTransformerMutationBuildResult(
                ActivityPairedTransformerMutationBuildStatus.Rejected,
                null,
                null,
                mutationDiagnostic);
        }

        // NoChange is its own status, not a rejection. It covers an edit whose opener is identical
        // and a move back to the block's own position, and it carries no change set.
        if (noChange)
        {
            return new ActivityPairedTransformerMutationBuildResult(
                ActivityPairedTransformerMutationBuildStatus.NoChange,
                null,
                null,
                Diagnostic(
                    definition,
                    "noChange",
                    settingId: command.ActivitySettingId,
                    jsonPointer: createHost
                        ? activityEntry.JsonPointer
                        : $"/WorkflowPattern/{hostIndex}/Transformers"));
        }

        try
        {
            // Both document and editor state are cloned, so the originals in state stay unchanged
            // and can serve as the "before" side of the diff.
            var desiredDocument = (JObject)state.Document.DeepClone();
            var desiredEditorState = (JObject)state.EditorState.DeepClone();
            var desiredWorkflowPattern = (JArray)desiredDocument["WorkflowPattern"]!;
            var desiredActivitySetting = WorkflowTemplateTextSemantics.GetPatternSetting(
                desiredDocument,
                activityEntry.PatternIndex);

            // A new host is appended at the end of WorkflowPattern, tagged with the pattern's
            // document version, and the activity's Transformers property is set to the host ID as
            // a string.
            if (createHost)
            {
                desiredWorkflowPattern.Add(
                    ActivityMappingMutationSemantics.CreatePrivateActivityTransformerHost(
                        command.TransformerHostSettingId,
                        ActivityMappingMutationSemantics.GetWorkflowDocumentVersion(workflowPattern),
                        desiredActions));
                // Only the created-host branch touches the activity setting. An existing host
                // keeps its link, and only its Transformers array is replaced with a clone of the
                // result.
                desiredActivitySetting["Transformers"] =
                    command.TransformerHostSettingId.ToString();
            }
            else
            {
                ((JObject)desiredWorkflowPattern[hostIndex])["Transformers"] =
                    ((JArray)desiredActions).DeepClone();
            }

            // The desired state is rebuilt through Create, and the change set is a diff between it
            // and the untouched original.
            var desiredState = WorkflowDocumentState.Create(desiredDocument, desiredEditorState);
            var changeSet = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                changeDescription,
                historyGroupId,
                state.Document,
                state.EditorState,
                desiredState.Document,
                desiredState.EditorState);

            var applyError = string.Empty;
            // Requests that change nothing already returned NoChange, so an empty forward list
            // here means the diff lost a real change. A failed atomic apply is also rejected,
            // using the applier's message when it supplied one.
            if (changeSet.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    changeSet.ForwardOperations,
                    out var replayedDocument,
                    out var replayedEditorState,
                    out applyError))
            {
                return Rejected(
                    definition,
                    "changeSet.invalid",
                    string.IsNullOrWhiteSpace(applyError)
                        ? $"The {definition.DisplayName} mutation did not produce an exact change set."
                        : applyError,
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            // Replaying the forward operations on the original state must reproduce both the
            // desired document and the desired editor state exactly. The replayed state is
            // returned rather than the desired one, so callers adopt what the recorded operations
            // actually produce.
            var replayedState = WorkflowDocumentState.Create(replayedDocument, replayedEditorState);
            if (!JToken.DeepEquals(replayedState.Document, desiredState.Document) ||
                !JToken.DeepEquals(replayedState.EditorState, desiredState.EditorState))
            {
                return Rejected(
                    definition,
                    "replay.mismatch",
                    $"The {definition.DisplayName} mutation could not reproduce its requested state exactly.",
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            // The stored payload is rebuilt from the parsed preimage and the parsed mutation
            // object, so the recorded command holds only the accepted property set.
            var payload = CreatePublicPayload(
                command,
                currentActions,
                mutation.Payload);
            // The public change set keeps the diff's operations and affected IDs and pointers, and
            // supplies the caller's command ID, kind and serialized payload.
            var publicChangeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                payload.ToString(Newtonsoft.Json.Formatting.None),
                changeDescription,
                null,
                changeSet.ForwardOperations,
                changeSet.InverseOperations,
                changeSet.AffectedSettingIds,
                changeSet.AffectedJsonPointers);

            // A Ready result is the only one carrying both a change set and a resulting state.
            return new ActivityPairedTransformerMutationBuildResult(
                ActivityPairedTransformerMutationBuildStatus.Ready,
                publicChangeSet,
                replayedState,
                Diagnostic(
                    definition,
                    "ready",
                    settingId: command.ActivitySettingId,
                    jsonPointer: activityEntry.JsonPointer));
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException)
        {
            // JSON, argument and invalid-operation failures raised while cloning, creating the
            // host, diffing or replaying become a Rejected result with the exception's message.
            // Exceptions of other types propagate to the caller.
            return Rejected(
                definition,
                "change.invalid",
                exception.Message,
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }
    }

    /// <summary>
    /// Applies one mutation to a clone of currentActions and uses the layout of the current list to
    /// find target blocks. Row and gap indexes always refer to the current list, before any
    /// insertion or removal. The description and a default diagnostic are preset, so success paths
    /// only need to fill desiredActions and noChange.
    /// </summary>
    private static bool TryApplyMutation(
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        JArray currentActions,
        ActivityStructuralLayout layout,
        ParsedActivityPairedTransformerMutation mutation,
        ActivityPairedTransformerDefinition definition,
        Guid activitySettingId,
        out JArray desiredActions,
        out string description,
        out bool noChange,
        out WorkflowDiagnostic diagnostic)
    {
        // The clone keeps currentActions intact, because later checks and index lookups still read
        // the original rows.
        desiredActions = (JArray)currentActions.DeepClone();
        description = GetDescription(definition, mutation.Kind);
        noChange = false;
        // The preset diagnostic is replaced on every failure path; callers ignore it when the
        // method returns true.
        diagnostic = Diagnostic(definition, "mutation.valid");

        switch (mutation.Kind)
        {
            case ActivityPairedTransformerMutationKind.Add:
                // Gaps run from 0 to Count. Gap 0 is before the first row and gap Count is after
                // the last, so a list of three rows accepts gaps 0 to 3.
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "add.gap.invalid",
                        $"The {definition.DisplayName} insertion gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }

                // This default message remains when the opener or closer is missing. When both are
                // present, TryValidateNewPair overwrites it with its own result.
                var pairError = $"A {definition.DisplayName} add requires one exact opener and closer.";
                if (mutation.Opener is null ||
                    mutation.Closer is null ||
                    !TryValidateNewPair(
                        mutation.Opener,
                        mutation.Closer,
                        definition,
                        layout,
                        state,
                        activityEntry,
                        out pairError))
                {
                    diagnostic = Diagnostic(
                        definition,
                        "add.value.invalid",
                        pairError,
                        activitySettingId);
                    return false;
                }

                // Opener and closer are inserted next to each other, so a new block always starts
                // empty. For example, gap 2 in [A,B,C] gives [A,B,Open,Close,C].
                desiredActions.Insert(mutation.RowIndex, mutation.Opener.DeepClone());
                desiredActions.Insert(mutation.RowIndex + 1, mutation.Closer.DeepClone());
                break;

            case ActivityPairedTransformerMutationKind.Edit:
                // Only the opening row of a completed block of this family is accepted. Pointing
                // at the closer, or at a row of the other family, fails.
                if (!layout.Openers.TryGetValue(mutation.RowIndex, out var editBlock) ||
                    editBlock.Family != definition.Family)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "edit.row.invalid",
                        $"A {definition.DisplayName} edit must target the exact opening row of one complete matching pair.",
                        activitySettingId);
                    return false;
                }

                // As with Add, the default message is overwritten only when
                // TryValidateEditedOpener actually runs.
                var editError = $"A {definition.DisplayName} edit requires one replacement opener.";
                if (mutation.Opener is null ||
                    currentActions[editBlock.StartIndex] is not JObject currentOpener ||
                    !TryValidateEditedOpener(
                        currentOpener,
                        mutation.Opener,
                        definition,
                        state,
                        activityEntry,
                        out editError))
                {
                    diagnostic = Diagnostic(
                        definition,
                        "edit.value.invalid",
                        editError,
                        activitySettingId);
                    return false;
                }

                // An identical replacement yields NoChange. Otherwise only the opener row is
                // replaced, leaving the closer and every inner row as they are.
                noChange = JToken.DeepEquals(currentOpener, mutation.Opener);
                if (!noChange)
                    desiredActions[editBlock.StartIndex] = mutation.Opener.DeepClone();
                break;

            case ActivityPairedTransformerMutationKind.Delete:
                // Delete and move may target either the opener or the closer row of a complete
                // block of this family.
                if (!TryResolveTargetBlock(layout, mutation.RowIndex, definition, out var deleteBlock, out var targetError) ||
                    deleteBlock is null)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "delete.row.invalid",
                        targetError,
                        activitySettingId);
                    return false;
                }

                // Removal runs from the end back to the start, so lower indexes stay valid. The
                // whole range goes, including any rows and nested blocks between opener and
                // closer: a block at rows 1..3 in [A,O,X,C,B] leaves [A,B].
                for (var rowIndex = deleteBlock.EndIndex; rowIndex >= deleteBlock.StartIndex; rowIndex--)
                    desiredActions.RemoveAt(rowIndex);
                break;

            case ActivityPairedTransformerMutationKind.Move:
                if (!TryResolveTargetBlock(layout, mutation.RowIndex, definition, out var moveBlock, out var moveTargetError) ||
                    moveBlock is null)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "move.row.invalid",
                        moveTargetError,
                        activitySettingId);
                    return false;
                }

                // The destination uses the same 0..Count gap numbering as Add, counted on the list
                // before the block is removed.
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "move.gap.invalid",
                        $"The {definition.DisplayName} destination gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }

                // Gaps strictly inside the block, StartIndex+1 through EndIndex, would place the
                // block inside itself. Gap StartIndex and gap EndIndex+1 are still allowed, and
                // both leave the list unchanged.
                if (mutation.TargetGapIndex > moveBlock.StartIndex &&
                    mutation.TargetGapIndex <= moveBlock.EndIndex)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "move.gap.self",
                        $"A {definition.DisplayName} block cannot move into a gap inside its own complete source range.",
                        activitySettingId);
                    return false;
                }

                // The rows are copied out before removal, so the block's inner rows move together
                // with its endpoints.
                var blockCount = moveBlock.EndIndex - moveBlock.StartIndex + 1;
                var movedBlock = desiredActions
                    .Skip(moveBlock.StartIndex)
                    .Take(blockCount)
                    .Select(token => token.DeepClone())
                    .ToList();

                // Again removed from the end first, so the indexes of earlier rows stay put.
                for (var rowIndex = moveBlock.EndIndex; rowIndex >= moveBlock.StartIndex; rowIndex--)
                    desiredActions.RemoveAt(rowIndex);

                // Gaps after the block shift left by blockCount once the block is removed. For a
                // block at rows 2..5 (count 4), gap 8 gives insertIndex 4, gap 6 gives 2, and gap
                // 0 stays 0.
                var insertIndex = mutation.TargetGapIndex > moveBlock.EndIndex
                    ? mutation.TargetGapIndex - blockCount
                    : mutation.TargetGapIndex;
                for (var rowOffset = 0; rowOffset < movedBlock.Count; rowOffset++)
                    desiredActions.Insert(insertIndex + rowOffset, movedBlock[rowOffset]);

                // The list is unchanged exactly when the block lands where it started; in the
                // example above, gaps 2 and 6 both give insertIndex 2.
                noChange = insertIndex == moveBlock.StartIndex;
                break;

            default:
                diagnostic = Diagnostic(
                    definition,
                    "mutation.unsupported",
                    $"The {definition.DisplayName} mutation kind is unsupported.",
                    activitySettingId);
                return false;
        }

        // The result is parsed again, so a change commits only if the list still has fully matched
        // nesting. NoChange skips this because the list then equals the current one, which was
        // already parsed.
        if (!noChange &&
            !TryParseStructuralLayout(desiredActions, out _, out var resultError))
        {
            diagnostic = Diagnostic(
                definition,
                "structure.result.invalid",
                $"The requested mutation would leave an invalid transformer block structure: {resultError}",
                activitySettingId);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks run in this order: exact types, one shared positive PairId not already used by any
    /// saved structural pair of either family, the closer's exact shape, then the opener's
    /// family-specific shape and content. For example, opener and closer both with PairId 3 fail if
    /// a saved block already uses 3.
    /// </summary>
    private static bool TryValidateNewPair(
        JObject opener,
        JObject closer,
        ActivityPairedTransformerDefinition definition,
        ActivityStructuralLayout layout,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        // Types are checked with IsExactWorkflowType, so the assembly must be the workflow
        // assembly, while its version or key parts are not compared.
        if (!IsExactWorkflowType(opener["$type"], definition.OpenerType) ||
            !IsExactWorkflowType(closer["$type"], definition.CloserType))
        {
            error = $"A new {definition.DisplayName} pair must use its exact built-in opener and closer types in the {WorkflowAssembly} assembly.";
            return false;
        }

        // Both PairIds must be JSON integers. A value of 0, a negative value, or two different
        // values all fail with the same message.
        if (!TryReadInt32(opener["PairId"], out var pairId) ||
            !TryReadInt32(closer["PairId"], out var closerPairId) ||
            pairId <= 0 ||
            pairId != closerPairId)
        {
            error = $"A new {definition.DisplayName} pair must have one shared positive PairId.";
            return false;
        }
        // layout.PairIds holds the IDs of every saved opener, so the new pair cannot collide with
        // a block of either family.
        if (layout.PairIds.Contains(pairId))
        {
            error = $"A new {definition.DisplayName} PairId must not collide with any saved structural pair row.";
            return false;
        }

        // Closers are checked before openers, so a malformed closer is reported even when the
        // opener is also wrong.
        if (!HasExactProperties(closer, CanonicalCloserProperties))
        {
            error = $"A new {definition.DisplayName} closer must contain only its canonical WPF fields.";
            return false;
        }

        // A For Each opener must have exactly the canonical property set and also name a valid
        // direct source.
        if (definition.Family == ActivityPairedTransformerFamily.ForEach)
        {
            if (!HasExactProperties(opener, CanonicalForEachProperties))
            {
                error = "A new For Each opener must contain only its canonical direct-source fields.";
                return false;
            }
            return TryValidateForEachSource(opener, state, activityEntry, out error);
        }

        // A new Conditional opener needs exactly its three properties, with Filters as an array
        // that is then required to be empty.
        if (!HasExactProperties(opener, CanonicalConditionalOpenerProperties) ||
            opener["Filters"] is not JArray filters)
        {
            error = "A new Conditional opener must contain only its canonical PairId and Filters fields.";
            return false;
        }
        return TryValidateNewConditionalFilters(filters, out error);
    }

    /// <summary>
    /// Every property name that appears in either version is checked. A property passes if it is
    /// editable, or if it is present in both versions with deep-equal values, so adding, removing
    /// or changing PairId or "$type" fails. The replacement's family-specific content is validated
    /// afterwards.
    /// </summary>
    private static bool TryValidateEditedOpener(
        JObject current,
        JObject replacement,
        ActivityPairedTransformerDefinition definition,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        // Both the saved opener and its replacement must be the exact opener type for this family.
        if (!IsExactWorkflowType(current["$type"], definition.OpenerType) ||
            !IsExactWorkflowType(replacement["$type"], definition.OpenerType))
        {
            error = $"A {definition.DisplayName} edit must retain its exact built-in opener type and {WorkflowAssembly} assembly.";
            return false;
        }

        // Conditional openers may change only Filters.
        var editableProperties = definition.Family == ActivityPairedTransformerFamily.ForEach
            ? ForEachEditableProperties
            : new HashSet<string>(new[] { "Filters" }, StringComparer.Ordinal);
        var propertyNames = new HashSet<string>(
            current.Properties().Select(property => property.Name),
            StringComparer.Ordinal);
        propertyNames.UnionWith(
            replacement.Properties().Select(property => property.Name));
        // Ordinal lookups keep a name that differs only in letter case a separate property, which
        // then has to pass the check on its own.
        foreach (var propertyName in propertyNames)
        {
            var currentProperty = current.Property(propertyName, StringComparison.Ordinal);
            var replacementProperty = replacement.Property(propertyName, StringComparison.Ordinal);
            var unchanged = currentProperty is not null &&
                replacementProperty is not null &&
                JToken.DeepEquals(currentProperty.Value, replacementProperty.Value);
            if (unchanged || editableProperties.Contains(propertyName))
                continue;
            error = $"A {definition.DisplayName} edit cannot alter, add, or remove the preserved property '{propertyName}'.";
            return false;
        }

        if (definition.Family == ActivityPairedTransformerFamily.ForEach)
            return TryValidateForEachSource(replacement, state, activityEntry, out error);

        // A saved Conditional opener without Filters counts as having an empty list, so the first
        // edit may add a condition. A Filters value that exists but is not an array cannot be
        // edited.
        var currentFilters = current["Filters"] is null
            ? new JArray()
            : current["Filters"] as JArray;
        if (currentFilters is null ||
            replacement["Filters"] is not JArray replacementFilters)
        {
            // The message separates a malformed saved value from a replacement that lacks a
            // Filters array.
            error = currentFilters is null
                ? "The saved Conditional Filters value is malformed and cannot be edited by this command."
                : "A Conditional edit must contain one Filters array.";
            return false;
        }
        return TryValidateConditionalFilterTransition(
            currentFilters,
            replacementFilters,
            state,
            activityEntry,
            out error);
    }

    /// <summary>
    /// Requires FromPath to be a string (empty is allowed), FromSetting a non-empty GUID string,
    /// FromDirection 0 or 1, FromType a supported code, and FromNamespaces an object whose values
    /// are all strings. Unlike the filter checks, a missing namespace map fails here.
    /// </summary>
    private static bool TryValidateForEachSource(
        JObject opener,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        if (opener["FromPath"] is not JToken pathToken ||
            pathToken.Type != JTokenType.String ||
            !TryReadGuid(opener["FromSetting"], out var sourceSettingId) ||
            sourceSettingId == Guid.Empty ||
            !TryReadInt32(opener["FromDirection"], out var direction) ||
            direction is not (0 or 1) ||
            !TryReadInt32(opener["FromType"], out var messageType) ||
            !ForEachSupportedMessageTypes.Contains(messageType) ||
            !TryValidateNamespaceObject(opener["FromNamespaces"]))
        {
            error = "For Each requires a direct supported message source, string path, and string-valued namespace map.";
            return false;
        }

        var path = pathToken.Value<string>() ?? string.Empty;
        // For example, a path ending in "]" is rejected with FromType 2 but accepted with FromType
        // 1, which is outside the indexed subset.
        if (IndexedForEachMessageTypes.Contains(messageType) && path.EndsWith("]", StringComparison.Ordinal))
        {
            error = "For Each XML, HL7 V3, FHIR, and JSON paths cannot end with an explicit array instance ']'.";
            return false;
        }

        // The identity check is shared with the mapping logic; its messages are reused with the
        // word "Mapping" replaced.
        if (!ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                opener,
                state,
                activityEntry,
                out error))
        {
            error = error.Replace("Mapping", "For Each", StringComparison.Ordinal);
            return false;
        }
        return true;
    }

    private static bool TryValidateNewConditionalFilters(JArray filters, out string error)
    {
        error = string.Empty;
        // New pairs always start with an empty filter list. Conditions are added later by separate
        // edits, one gesture per command.
        if (filters.Count != 0)
        {
            error = "A new Conditional pair must start with an empty Filters array; adding conditions and groups is a separate atomic edit gesture.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Classifies the change from the current to the replacement filter list by the difference in
    /// row count. A difference of 0 means one row edited in place or one row moved; -1 means one
    /// supported row deleted; +1 means one canonical String Condition added; +2 means a Group
    /// followed by a String Condition added. Any other difference is rejected. Unsupported rows
    /// must keep their content and relative order in every case.
    /// </summary>
    private static bool TryValidateConditionalFilterTransition(
        JArray currentFilters,
        JArray replacementFilters,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        var filtersUnchanged = JToken.DeepEquals(currentFilters, replacementFilters);
        // If the saved Group ordering is invalid, the filters may only be resubmitted unchanged.
        // That case returns success without further checks.
        if (!TryValidateGroupLayout(currentFilters, out _))
        {
            if (!filtersUnchanged)
            {
                error = "Malformed saved Conditional group ordering is read-only and cannot be repaired or rewritten by this command.";
                return false;
            }
            return true;
        }
        // Identical lists succeed here, so every branch below handles a real difference.
        if (filtersUnchanged) return true;

        // The replacement must also satisfy the Group ordering rules; its error message is
        // returned as is.
        if (!TryValidateGroupLayout(replacementFilters, out error))
            return false;

        // This object check has to come before the JObject casts below.
        if (currentFilters.Any(filter => filter is not JObject) ||
            replacementFilters.Any(filter => filter is not JObject))
        {
            error = "Every Conditional filter row must be an object before the filter list can be edited.";
            return false;
        }

        // Ignoring supported rows, both lists must contain the same unsupported objects in the
        // same order. Unsupported rows therefore cannot be edited, added, removed or reordered
        // relative to each other.
        if (!HaveEqualUnsupportedFilterSequence(currentFilters, replacementFilters))
        {
            error = "Unsupported Conditional filter rows and their relative order must remain token-for-token unchanged.";
            return false;
        }

        var rowDelta = replacementFilters.Count - currentFilters.Count;
        if (rowDelta == 0)
        {
            // This list is never empty, because identical lists returned earlier. Exactly one
            // changed index means an in-place edit; more than one can only be explained by a move.
            var changedIndexes = Enumerable.Range(0, currentFilters.Count)
                .Where(index => !JToken.DeepEquals(currentFilters[index], replacementFilters[index]))
                .ToList();
            if (changedIndexes.Count == 1)
            {
                var filterIndex = changedIndexes[0];
                var currentFilter = (JObject)currentFilters[filterIndex];
                var replacementFilter = (JObject)replacementFilters[filterIndex];
                // The row must be supported in both versions and keep its kind, so a String
                // Condition cannot turn into a Group in place.
                if (!TryGetSupportedFilterKind(currentFilter, out var isString, out var isGroup) ||
                    !TryGetSupportedFilterKind(replacementFilter, out var replacementIsString, out var replacementIsGroup) ||
                    isString != replacementIsString ||
                    isGroup != replacementIsGroup)
                {
                    error = "A Conditional filter edit must retain the exact built-in String Condition or Group type and DravaZoWorkflow assembly.";
                    return false;
                }

                var editableProperties = isString
                    ? StringFilterEditableProperties
                    : FilterGroupEditableProperties;
                if (!HaveEqualPreservedProperties(
                        currentFilter,
                        replacementFilter,
                        editableProperties))
                {
                    error = "A Conditional filter edit cannot alter, add, remove, or normalize preserved fields.";
                    return false;
                }
                // In-place edits need no canonical shape, only valid field types and valid
                // sources.
                return TryValidateSupportedFilter(
                    replacementFilter,
                    isString,
                    isGroup,
                    requireCanonicalShape: false,
                    state,
                    activityEntry,
                    out error);
            }

            // For example, [A,B,C] to [B,C,A] changes three indexes, yet it is one move of A.
            if (!TryMatchSingleSupportedFilterMove(currentFilters, replacementFilters))
            {
                error = "One Conditional edit may move only one exact supported filter row and cannot combine movement with another filter change.";
                return false;
            }
            return true;
        }

        if (rowDelta == -1)
        {
            // Each supported row is tried as the removed one, and any match is accepted.
            // Unsupported rows are skipped, so they can never be deleted.
            for (var deleteIndex = 0; deleteIndex < currentFilters.Count; deleteIndex++)
            {
                if (currentFilters[deleteIndex] is not JObject removedFilter ||
                    !TryGetSupportedFilterKind(removedFilter, out _, out _))
                    continue;
                if (MatchesAfterRemovingRange(currentFilters, deleteIndex, 1, replacementFilters))
                    return true;
            }
            error = "One Conditional edit may delete only one exact supported String Condition or Group row.";
            return false;
        }

        if (rowDelta == 1)
        {
            // Only a String Condition can be added on its own. A lone Group is skipped, because
            // Groups can only arrive through the two-row gesture.
            for (var insertIndex = 0; insertIndex < replacementFilters.Count; insertIndex++)
            {
                if (replacementFilters[insertIndex] is not JObject addedFilter ||
                    !TryGetSupportedFilterKind(addedFilter, out var isString, out var isGroup) ||
                    !isString ||
                    isGroup)
                    continue;
                if (!MatchesAfterRemovingRange(replacementFilters, insertIndex, 1, currentFilters))
                    continue;
                // The first matching insert position decides the outcome: its canonical-shape and
                // source validation result is returned directly, without trying later positions.
                return TryValidateSupportedFilter(
                    addedFilter,
                    isString,
                    isGroup,
                    requireCanonicalShape: true,
                    state,
                    activityEntry,
                    out error);
            }
            error = "One Conditional edit may add only one canonical String Condition row.";
            return false;
        }

        if (rowDelta == 2)
        {
            // Looks for an adjacent Group and String Condition whose removal restores the current
            // list. For example, [S1,S2] to [S1,G,S3,S2] matches at index 1.
            for (var groupIndex = 0; groupIndex + 1 < replacementFilters.Count; groupIndex++)
            {
                if (replacementFilters[groupIndex] is not JObject group ||
                    replacementFilters[groupIndex + 1] is not JObject stringFilter ||
                    !TryGetSupportedFilterKind(group, out var groupIsString, out var groupIsGroup) ||
                    groupIsString ||
                    !groupIsGroup ||
                    !TryGetSupportedFilterKind(stringFilter, out var stringIsString, out var stringIsGroup) ||
                    !stringIsString ||
                    stringIsGroup ||
                    !MatchesAfterRemovingRange(replacementFilters, groupIndex, 2, currentFilters))
                    continue;

                // Both new rows must be canonical; the Group is checked first, and its error stops
                // the search.
                if (!TryValidateSupportedFilter(
                        group,
                        false,
                        true,
                        requireCanonicalShape: true,
                        state,
                        activityEntry,
                        out error))
                    return false;
                return TryValidateSupportedFilter(
                    stringFilter,
                    true,
                    false,
                    requireCanonicalShape: true,
                    state,
                    activityEntry,
                    out error);
            }
            error = "New Group is the only two-row Conditional gesture and must add one canonical Group immediately followed by one canonical String Condition.";
            return false;
        }

        // Reached for row-count differences other than 0, -1, +1 and +2, such as deleting two rows
        // at once.
        error = "One Conditional edit must represent exactly one filter gesture; bulk additions or deletions are not permitted.";
        return false;
    }

    /// <summary>
    /// Compares, in order, only the object rows that are neither a String Condition nor a Group.
    /// The only caller has already made sure every row is an object.
    /// </summary>
    private static bool HaveEqualUnsupportedFilterSequence(JArray currentFilters, JArray replacementFilters)
    {
        var currentUnsupported = currentFilters
            .OfType<JObject>()
            .Where(filter => !TryGetSupportedFilterKind(filter, out _, out _))
            .ToList();
        var replacementUnsupported = replacementFilters
            .OfType<JObject>()
            .Where(filter => !TryGetSupportedFilterKind(filter, out _, out _))
            .ToList();
        // A count mismatch means an unsupported row was added or removed.
        if (currentUnsupported.Count != replacementUnsupported.Count) return false;

        for (var index = 0; index < currentUnsupported.Count; index++)
        {
            if (!JToken.DeepEquals(currentUnsupported[index], replacementUnsupported[index]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Brute force: for each supported row, every other destination is tried on a cloned list and
    /// compared with the replacement. Target indexes 0..Count-1 refer to positions after removal,
    /// so they cover every final position; for example, source 0 and target 2 turn [A,B,C] into
    /// [B,C,A]. The number of clones grows with the square of the list length.
    /// </summary>
    private static bool TryMatchSingleSupportedFilterMove(JArray currentFilters, JArray replacementFilters)
    {
        for (var sourceIndex = 0; sourceIndex < currentFilters.Count; sourceIndex++)
        {
            if (currentFilters[sourceIndex] is not JObject movedFilter ||
                !TryGetSupportedFilterKind(movedFilter, out _, out _))
                continue;

            for (var targetIndex = 0; targetIndex < currentFilters.Count; targetIndex++)
            {
                if (targetIndex == sourceIndex) continue;
                var candidate = (JArray)currentFilters.DeepClone();
                var token = candidate[sourceIndex];
                candidate.RemoveAt(sourceIndex);
                candidate.Insert(targetIndex, token);
                if (JToken.DeepEquals(candidate, replacementFilters))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tells whether source, with the window [startIndex, startIndex+count) removed, deep-equals
    /// expected. For example, [A,X,B] with start 1 and count 1 matches [A,B].
    /// </summary>
    private static bool MatchesAfterRemovingRange(
        JArray source,
        int startIndex,
        int count,
        JArray expected)
    {
        // Out-of-range windows and length mismatches are rejected before comparing, so the
        // expected index never runs past the end.
        if (startIndex < 0 ||
            count <= 0 ||
            startIndex + count > source.Count ||
            source.Count - count != expected.Count)
            return false;

        var expectedIndex = 0;
        // Rows outside the window are compared in order against expected, which advances only for
        // those rows.
        for (var sourceIndex = 0; sourceIndex < source.Count; sourceIndex++)
        {
            if (sourceIndex >= startIndex && sourceIndex < startIndex + count)
                continue;
            if (!JToken.DeepEquals(source[sourceIndex], expected[expectedIndex]))
                return false;
            expectedIndex++;
        }
        return true;
    }

    /// <summary>
    /// Both "$type" values must be identical strings. Every other property that is not editable
    /// must then be present in both objects with deep-equal values; a property missing from both
    /// never comes up because it is absent from the name union.
    /// </summary>
    private static bool HaveEqualPreservedProperties(
        JObject current,
        JObject replacement,
        IReadOnlySet<string> editableProperties)
    {
        // A "$type" that is missing or not a string fails even if it is the same in both objects.
        if (current["$type"] is not { Type: JTokenType.String } ||
            replacement["$type"] is not { Type: JTokenType.String } ||
            !string.Equals(current["$type"]!.Value<string>(), replacement["$type"]!.Value<string>(), StringComparison.Ordinal))
            return false;

        var propertyNames = new HashSet<string>(
            current.Properties().Select(property => property.Name),
            StringComparer.Ordinal);
        propertyNames.UnionWith(replacement.Properties().Select(property => property.Name));
        foreach (var propertyName in propertyNames)
        {
            // Editable properties may be added, removed or changed freely here; their content is
            // validated separately.
            if (editableProperties.Contains(propertyName)) continue;
            var currentProperty = current.Property(propertyName, StringComparison.Ordinal);
            var replacementProperty = replacement.Property(propertyName, StringComparison.Ordinal);
            if (currentProperty is null ||
                replacementProperty is null ||
                !JToken.DeepEquals(currentProperty.Value, replacementProperty.Value))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Dispatches on the kind flags. String Conditions get an optional canonical-shape check
    /// followed by full field and source validation. Groups get an optional exact-shape check plus
    /// Conjunction and IsValid type checks. A row that is neither kind is rejected.
    /// </summary>
    internal static bool TryValidateSupportedFilter(
        JObject filter,
        bool isString,
        bool isGroup,
        bool requireCanonicalShape,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        // The canonical shape is checked only for rows being added, but the type, field and source
        // checks always run.
        if (isString)
        {
            if (requireCanonicalShape &&
                !TryValidateCanonicalStringFilterShape(filter, out error))
                return false;
            return TryValidateStringFilter(filter, state, activityEntry, out error);
        }

        if (!isGroup)
        {
            error = "Only exact built-in String Condition and Group filters are editable.";
            return false;
        }

        // A new Group needs exactly "$type", Conjunction and IsValid, so all three must be
        // present.
        if (requireCanonicalShape &&
            !HasExactProperties(filter, CanonicalFilterGroupProperties))
        {
            error = "A new Group must contain only its exact built-in type and Conjunction.";
            return false;
        }

        // Conjunction is optional on an edited Group, but when present it must be the integer 0 or
        // 1.
        if (filter["Conjunction"] is not null &&
            (!TryReadInt32(filter["Conjunction"], out var conjunction) ||
             conjunction is not (0 or 1)))
        {
            error = "A Conditional Group Conjunction must be the runtime And/Or integer 0 or 1.";
            return false;
        }
        // IsValid may be absent on an edited Group, but it cannot be a string or a number.
        if (filter["IsValid"] is not null && filter["IsValid"]!.Type != JTokenType.Boolean)
        {
            error = "A Conditional Group IsValid value must be Boolean when present.";
            return false;
        }
        // A new Group needs IsValid set to true, while an edited Group may keep the value false.
        if (requireCanonicalShape &&
            (filter["IsValid"] is null ||
             !filter["IsValid"]!.Value<bool>()))
        {
            error = "A new Conditional Group must use the WPF default IsValid value true.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// The required names must all be present, and any other name must be one of the optional ones.
    /// Comparer only has to be an integer here; its 0..12 range is checked later by
    /// TryValidateStringFilter.
    /// </summary>
    private static bool TryValidateCanonicalStringFilterShape(JObject filter, out string error)
    {
        error = string.Empty;
        var propertyNames = new HashSet<string>(filter.Properties().Select(property => property.Name), StringComparer.Ordinal);
        if (!CanonicalStringFilterProperties.IsSubsetOf(propertyNames) ||
            propertyNames.Any(property =>
                !CanonicalStringFilterProperties.Contains(property) &&
                !CanonicalStringFilterOptionalProperties.Contains(property)))
        {
            error = "A new String Condition must contain the exact WPF default fields and only comparer-dependent optional ToPath/CaseSensitive fields.";
            return false;
        }

        // Comparer is required by the canonical set, but it must also be a JSON integer before the
        // comparer-dependent rules below can use it.
        if (!TryReadInt32(filter["Comparer"], out var comparer))
        {
            error = "A new String Condition Comparer must be one runtime integer.";
            return false;
        }
        // ToPath is allowed for comparer codes in the comparison-source set and for code 8.
        if (filter["ToPath"] is not null && !StringComparersUsingComparisonSource.Contains(comparer) && comparer != 8)
        {
            error = "A new String Condition ToPath is allowed only for value or Data Table comparers.";
            return false;
        }
        // CaseSensitive is allowed only for comparer codes 0 through 3 and 12.
        if (filter["CaseSensitive"] is not null &&
            comparer is not ((>= 0 and <= 3) or 12))
        {
            error = "A new String Condition CaseSensitive field is allowed only for string comparers that use it.";
            return false;
        }
        // Both flags must be the Boolean true; a missing value, false or a non-Boolean value
        // fails.
        if (filter["IncludesRepeatFields"] is not { Type: JTokenType.Boolean } ||
            !filter["IncludesRepeatFields"]!.Value<bool>() ||
            filter["IsValid"] is not { Type: JTokenType.Boolean } ||
            !filter["IsValid"]!.Value<bool>())
        {
            error = "A new String Condition must use the WPF default IncludesRepeatFields=true and IsValid=true values.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks the exact type, then the JSON shape and range of each field when present, then that
    /// Value agrees with StringValue and Not with NotString. The From-side source is always
    /// validated; the To-side source only for comparers in the comparison-source set.
    /// </summary>
    private static bool TryValidateStringFilter(
        JObject filter,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        if (!IsExactWorkflowType(filter["$type"], StringFilterType))
        {
            error = $"A String Condition must use its exact built-in type and {WorkflowAssembly} assembly.";
            return false;
        }
        // Every field is optional, but a field that is present must have the listed JSON type.
        // Integer fields must also fall inside the stated inclusive ranges; for example, FromType
        // 17 fails.
        if (!TryValidateOptionalString(filter["Path"]) ||
            !TryValidateOptionalString(filter["ToPath"]) ||
            !TryValidateOptionalString(filter["NotString"]) ||
            !TryValidateOptionalString(filter["StringValue"]) ||
            !TryValidateOptionalScalar(filter["Value"]) ||
            !TryValidateOptionalGuid(filter["FromSetting"]) ||
            !TryValidateOptionalGuid(filter["ToSetting"]) ||
            !TryValidateOptionalInteger(filter["FromDirection"], 0, 2) ||
            !TryValidateOptionalInteger(filter["ToDirection"], 0, 2) ||
            !TryValidateOptionalInteger(filter["FromType"], 0, 16) ||
            !TryValidateOptionalInteger(filter["ToType"], 0, 16) ||
            !TryValidateOptionalInteger(filter["Conjunction"], 0, 1) ||
            !TryValidateOptionalInteger(filter["Comparer"], 0, 12) ||
            !TryValidateOptionalBoolean(filter["Not"]) ||
            !TryValidateOptionalBoolean(filter["CaseSensitive"]) ||
            !TryValidateOptionalBoolean(filter["IncludesRepeatFields"]) ||
            !TryValidateOptionalBoolean(filter["IsValid"]) ||
            !TryValidateOptionalNamespaceObject(filter["FromNamespaces"]) ||
            !TryValidateOptionalNamespaceObject(filter["ToNamespaces"]) ||
            !ActivityFilterCriteriaMutationSemantics.TryValidateValueFormatting(filter["FromFormatting"]) ||
            !ActivityFilterCriteriaMutationSemantics.TryValidateValueFormatting(filter["ToFormatting"]))
        {
            error = "A String Condition contains an unsafe path, identity, enum, Boolean, or namespace field shape.";
            return false;
        }
        // For example, Value 5 and StringValue "5" agree, but Value true and StringValue "True" do
        // not, because a Boolean is written as "true".
        if (filter["Value"] is not null &&
            filter["StringValue"] is not null &&
            !string.Equals(
                GetScalarText(filter["Value"]!),
                filter["StringValue"]!.Value<string>(),
                StringComparison.Ordinal))
        {
            error = "A String Condition Value and StringValue must agree when both legacy runtime fields are present.";
            return false;
        }

        // A missing Not counts as false, so NotString must then be "is".
        var notCondition = filter["Not"] is not null && filter["Not"]!.Value<bool>();
        if (filter["NotString"] is not null &&
            !string.Equals(
                filter["NotString"]!.Value<string>(),
                notCondition ? "not" : "is",
                StringComparison.Ordinal))
        {
            error = "A String Condition NotString must agree with its Not Boolean ('is' or 'not').";
            return false;
        }

        // The From side is validated even when its fields are absent, using the defaults that
        // TryValidateFilterSource fills in.
        if (!TryValidateFilterSource(
                filter,
                "Path",
                "FromSetting",
                "FromDirection",
                "FromType",
                "FromNamespaces",
                state,
                activityEntry,
                out error))
            return false;

        // A missing Comparer defaults to 0, which is in the set, so the To-side source is
        // validated as well.
        var comparer = filter["Comparer"] is null ? 0 : filter["Comparer"]!.Value<int>();
        if (StringComparersUsingComparisonSource.Contains(comparer) &&
            !TryValidateFilterSource(
                filter,
                "ToPath",
                "ToSetting",
                "ToDirection",
                "ToType",
                "ToNamespaces",
                state,
                activityEntry,
                out error))
            return false;
        return true;
    }

    /// <summary>
    /// Copies one side of a filter into the From* shape that the shared identity check expects.
    /// Absent fields get defaults: an empty path, the empty GUID, direction 2, type 7 and an empty
    /// namespace map. The only caller has already checked the field types, so these reads match the
    /// JSON types present.
    /// </summary>
    private static bool TryValidateFilterSource(
        JObject filter,
        string pathProperty,
        string settingProperty,
        string directionProperty,
        string typeProperty,
        string namespacesProperty,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        var pathText = filter[pathProperty]?.Value<string>() ?? string.Empty;
        var sourceSetting = Guid.Empty;
        // A setting value that does not parse leaves sourceSetting as the empty GUID.
        if (filter[settingProperty] is not null)
            TryReadGuid(filter[settingProperty], out sourceSetting);
        var direction = filter[directionProperty] is null
            ? 2
            : filter[directionProperty]!.Value<int>();
        var sourceType = filter[typeProperty] is null
            ? 7
            : filter[typeProperty]!.Value<int>();
        // The namespace map is cloned, because a token that already has a parent is copied when
        // added to the new object; cloning makes that copy explicit.
        var namespaces = filter[namespacesProperty] is JObject sourceNamespaces
            ? (JObject)sourceNamespaces.DeepClone()
            : new JObject();

        if (!ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                new JObject
                {
                    ["FromPath"] = pathText,
                    ["FromSetting"] = sourceSetting.ToString(),
                    ["FromDirection"] = direction,
                    ["FromType"] = sourceType,
                    ["FromNamespaces"] = namespaces
                },
                state,
                activityEntry,
                out error))
        {
            // The shared validator's wording is adapted, as in the For Each check, by replacing
            // "Mapping" in its message.
            error = error.Replace("Mapping", "String Condition", StringComparison.Ordinal);
            return false;
        }
        return true;
    }

    /// <summary>
    /// A Group row cannot be first or last, and two Group rows cannot be adjacent. Only the
    /// previous row is checked, because every adjacent pair is seen from its second row. Non-group
    /// and non-object rows pass. For example, [S,G,S] is accepted, [G,S] fails, and [S,G,G,S] fails
    /// at index 2.
    /// </summary>
    internal static bool TryValidateGroupLayout(JArray filters, out string error)
    {
        error = string.Empty;
        for (var index = 0; index < filters.Count; index++)
        {
            // Only exact Group types take part; String Conditions and unsupported rows are never
            // restricted here.
            if (filters[index] is not JObject group ||
                !IsExactWorkflowType(group["$type"], FilterGroupType))
                continue;
            var isFirst = index == 0;
            var isLast = index == filters.Count - 1;
            if (isFirst || isLast)
            {
                error = "A Conditional Group cannot be the first or last filter row.";
                return false;
            }
            if (filters[index - 1] is JObject previous &&
                IsExactWorkflowType(previous["$type"], FilterGroupType))
            {
                error = "Two Conditional Group rows cannot be adjacent.";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Endpoints is looked up by row, and the block found must belong to this family, so a row of
    /// the other family's pair or a non-structural row fails.
    /// </summary>
    private static bool TryResolveTargetBlock(
        ActivityStructuralLayout layout,
        int rowIndex,
        ActivityPairedTransformerDefinition definition,
        out ActivityStructuralBlock? block,
        out string error)
    {
        block = null;
        error = string.Empty;
        if (!layout.Endpoints.TryGetValue(rowIndex, out var candidate) ||
            candidate.Family != definition.Family)
        {
            error = $"The selected row is not an opener or closer of one complete exact {definition.DisplayName} pair.";
            return false;
        }
        block = candidate;
        return true;
    }

    /// <summary>
    /// Makes a single pass with a stack. Each opener is pushed; each closer pops the most recent
    /// open pair and must match its family and PairId. Completed blocks are recorded by both
    /// endpoint rows and by opener row. Opener PairIds must be unique across both families.
    /// Non-structural rows are skipped, but every row must be an object.
    /// </summary>
    internal static bool TryParseStructuralLayout(
        JArray actions,
        out ActivityStructuralLayout layout,
        out string error)
    {
        layout = null!;
        error = string.Empty;
        // The stack holds only openers that are still open, so its top is always the innermost
        // open block.
        var stack = new Stack<(ActivityPairedTransformerFamily Family, int StartIndex, int PairId)>();
        var blocks = new List<ActivityStructuralBlock>();
        var byRow = new Dictionary<int, ActivityStructuralBlock>();
        var byOpener = new Dictionary<int, ActivityStructuralBlock>();
        var pairIds = new HashSet<int>();

        for (var rowIndex = 0; rowIndex < actions.Count; rowIndex++)
        {
            // A non-object row fails the whole layout even if it is not structural.
            if (actions[rowIndex] is not JObject action)
            {
                error = $"Transformer action row {rowIndex} is not an object.";
                return false;
            }

            if (!TryGetStructuralMarker(
                    action,
                    out var isStructural,
                    out var family,
                    out var isOpener,
                    out var pairId,
                    out error))
            {
                error = $"Transformer action row {rowIndex} is malformed: {error}";
                return false;
            }
            // Ordinary transformer rows sit freely between pairs and do not affect nesting.
            if (!isStructural) continue;

            if (isOpener)
            {
                if (pairId <= 0)
                {
                    error = $"Transformer action row {rowIndex} has a non-positive structural PairId.";
                    return false;
                }
                // PairIds must be unique across the whole list and both families; reusing one
                // fails even if the earlier block has already closed.
                if (!pairIds.Add(pairId))
                {
                    error = $"Transformer action row {rowIndex} reuses PairId {pairId} for a different structural block.";
                    return false;
                }
                stack.Push((family, rowIndex, pairId));
                continue;
            }

            if (pairId <= 0)
            {
                error = $"Transformer action row {rowIndex} has a non-positive structural PairId.";
                return false;
            }
            if (stack.Count == 0)
            {
                error = $"Transformer action row {rowIndex} is an orphaned structural closer.";
                return false;
            }
            // For example, with [ForEach#1, BeginCond#2, Next#1, EndCond#2], the Next at row 2
            // pops the Conditional opener; the families differ, so the layout is rejected as
            // crossing.
            var (openerFamily, startIndex, openerPairId) = stack.Pop();
            if (openerFamily != family)
            {
                error = $"Transformer action row {rowIndex} crosses a different structural block family.";
                return false;
            }
            if (openerPairId != pairId)
            {
                error = $"Transformer action rows {startIndex} and {rowIndex} are structurally matched but have different PairId values.";
                return false;
            }

            // Each block is added once to the list and the opener map, and twice to the row map,
            // once for each endpoint.
            var block = new ActivityStructuralBlock(family, startIndex, rowIndex, pairId);
            blocks.Add(block);
            byRow.Add(startIndex, block);
            byRow.Add(rowIndex, block);
            byOpener.Add(startIndex, block);
        }

        // Any opener left on the stack was never closed; the reported row is the innermost such
        // opener.
        if (stack.Count > 0)
        {
            var openerIndex = stack.Peek().StartIndex;
            error = $"Transformer action row {openerIndex} is an orphaned structural opener.";
            return false;
        }

        layout = new ActivityStructuralLayout(blocks, byRow, byOpener, pairIds);
        return true;
    }

    /// <summary>
    /// Non-structural rows succeed with isStructural false. Structural rows must carry an integer
    /// PairId, and the caller checks its sign.
    /// </summary>
    private static bool TryGetStructuralMarker(
        JObject action,
        out bool isStructural,
        out ActivityPairedTransformerFamily family,
        out bool isOpener,
        out int pairId,
        out string error)
    {
        isStructural = false;
        family = ActivityPairedTransformerFamily.ForEach;
        isOpener = false;
        pairId = 0;
        error = string.Empty;

        // Type matching uses the exact type and assembly rule, so a type with the right name but a
        // different assembly counts as an ordinary row.
        var typeToken = action["$type"];
        if (IsExactWorkflowType(typeToken, ForEachType))
        {
            isStructural = true;
            family = ActivityPairedTransformerFamily.ForEach;
            isOpener = true;
        }
        else if (IsExactWorkflowType(typeToken, NextType))
        {
            isStructural = true;
            family = ActivityPairedTransformerFamily.ForEach;
        }
        else if (IsExactWorkflowType(typeToken, BeginConditionalType))
        {
            isStructural = true;
            family = ActivityPairedTransformerFamily.Conditional;
            isOpener = true;
        }
        else if (IsExactWorkflowType(typeToken, EndConditionalType))
        {
            isStructural = true;
            family = ActivityPairedTransformerFamily.Conditional;
        }

        if (!isStructural) return true;
        if (!TryReadInt32(action["PairId"], out pairId))
        {
            error = "An exact structural opener or closer must contain one integer PairId.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only an exact type and assembly match counts. The two type names differ, so both flags can
    /// never be true at once.
    /// </summary>
    private static bool TryGetSupportedFilterKind(
        JObject filter,
        out bool isString,
        out bool isGroup)
    {
        isString = IsExactWorkflowType(filter["$type"], StringFilterType);
        isGroup = IsExactWorkflowType(filter["$type"], FilterGroupType);
        return isString || isGroup;
    }

    /// <summary>
    /// Requires exactly the four camelCase properties, non-empty GUID strings, expectedActions as
    /// an array of objects, and a mutation that parses under this definition. The parsed mutation
    /// is discarded here; both parts are stored as compact JSON text, which Build parses again.
    /// </summary>
    private static bool TryReadPublicPayload(
        JToken? payloadToken,
        ActivityPairedTransformerDefinition definition,
        out ActivityPairedTransformerCommand? command)
    {
        command = null;
        if (payloadToken is not JObject payload ||
            !HasExactProperties(payload, new HashSet<string>(StringComparer.Ordinal)
            {
                "activitySettingId", "transformerHostSettingId", "expectedActions", "mutation"
            }) ||
            !TryReadNonEmptyGuid(payload["activitySettingId"], out var activityId) ||
            !TryReadNonEmptyGuid(payload["transformerHostSettingId"], out var hostId) ||
            payload["expectedActions"] is not JArray expectedActions ||
            expectedActions.Any(action => action is not JObject) ||
            payload["mutation"] is not JObject mutationToken ||
            !TryParseMutation(mutationToken, definition, out _))
        {
            return false;
        }

        // Re-serializing without formatting means the stored text does not depend on the incoming
        // whitespace.
        command = new ActivityPairedTransformerCommand(
            activityId,
            hostId,
            expectedActions.ToString(Newtonsoft.Json.Formatting.None),
            mutationToken.ToString(Newtonsoft.Json.Formatting.None));
        return true;
    }

    /// <summary>
    /// Property names mirror TryReadPublicPayload, so a payload recorded in a change set has the
    /// same shape that the reader accepts.
    /// </summary>
    private static JObject CreatePublicPayload(
        ActivityPairedTransformerCommand command,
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
    /// A null text is parsed as an empty string. The result must be an array whose entries are all
    /// objects, and a deep clone of it is returned.
    /// </summary>
    private static bool TryParseActions(string actionsJson, out JArray actions)
    {
        actions = new JArray();
        try
        {
            if (WorkflowJsonSemantics.ParseToken(actionsJson ?? string.Empty) is not JArray parsed ||
                parsed.Any(action => action is not JObject))
                return false;
            actions = (JArray)parsed.DeepClone();
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the text and hands any JSON object to the object overload; JSON or argument
    /// exceptions from parsing count as a failed parse.
    /// </summary>
    private static bool TryParseMutation(
        string mutationJson,
        ActivityPairedTransformerDefinition definition,
        out ParsedActivityPairedTransformerMutation? mutation)
    {
        mutation = null;
        try
        {
            return WorkflowJsonSemantics.ParseToken(
                       mutationJson ?? string.Empty) is JObject value &&
                   TryParseMutation(value, definition, out mutation);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// "kind" must be a string, and each kind requires an exact property set. Indexes only have to
    /// be integers here; their ranges are checked in TryApplyMutation. TargetGapIndex is -1 for
    /// every kind except move, and the payload keeps a clone of the whole mutation object.
    /// </summary>
    private static bool TryParseMutation(
        JObject value,
        ActivityPairedTransformerDefinition definition,
        out ParsedActivityPairedTransformerMutation? mutation)
    {
        mutation = null;
        if (value["kind"] is not { Type: JTokenType.String })
            return false;
        var kind = value["kind"]!.Value<string>() ?? string.Empty;

        // Add uses "gapIndex" together with the definition's opener and closer property names.
        if (string.Equals(kind, "add", StringComparison.Ordinal) &&
            HasExactProperties(value, new HashSet<string>(StringComparer.Ordinal)
            {
                "kind", "gapIndex", definition.OpenerPayloadProperty, definition.CloserPayloadProperty
            }) &&
            TryReadInt32(value["gapIndex"], out var insertIndex) &&
            value[definition.OpenerPayloadProperty] is JObject opener &&
            value[definition.CloserPayloadProperty] is JObject closer)
        {
            mutation = new ParsedActivityPairedTransformerMutation(
                ActivityPairedTransformerMutationKind.Add,
                insertIndex,
                -1,
                (JObject)opener.DeepClone(),
                (JObject)closer.DeepClone(),
                (JObject)value.DeepClone());
            return true;
        }

        // Edit carries only the opener; the closer is never supplied or changed.
        if (string.Equals(kind, "edit", StringComparison.Ordinal) &&
            HasExactProperties(value, new HashSet<string>(StringComparer.Ordinal)
            {
                "kind", "rowIndex", definition.OpenerPayloadProperty
            }) &&
            TryReadInt32(value["rowIndex"], out var rowIndex) &&
            value[definition.OpenerPayloadProperty] is JObject replacement)
        {
            mutation = new ParsedActivityPairedTransformerMutation(
                ActivityPairedTransformerMutationKind.Edit,
                rowIndex,
                -1,
                (JObject)replacement.DeepClone(),
                null,
                (JObject)value.DeepClone());
            return true;
        }

        // Delete needs only the row of either endpoint.
        if (string.Equals(kind, "delete", StringComparison.Ordinal) &&
            HasExactProperties(value, new HashSet<string>(StringComparer.Ordinal)
            {
                "kind", "rowIndex"
            }) &&
            TryReadInt32(value["rowIndex"], out var deleteRowIndex))
        {
            mutation = new ParsedActivityPairedTransformerMutation(
                ActivityPairedTransformerMutationKind.Delete,
                deleteRowIndex,
                -1,
                null,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        // Move needs the endpoint row and a destination gap measured on the list before removal.
        if (string.Equals(kind, "move", StringComparison.Ordinal) &&
            HasExactProperties(value, new HashSet<string>(StringComparer.Ordinal)
            {
                "kind", "rowIndex", "targetGapIndex"
            }) &&
            TryReadInt32(value["rowIndex"], out var moveRowIndex) &&
            TryReadInt32(value["targetGapIndex"], out var targetGapIndex))
        {
            mutation = new ParsedActivityPairedTransformerMutation(
                ActivityPairedTransformerMutationKind.Move,
                moveRowIndex,
                targetGapIndex,
                null,
                null,
                (JObject)value.DeepClone());
            return true;
        }
        return false;
    }

    /// <summary>
    /// Splits the text at the first comma. The trimmed part before it must equal the expected type
    /// name exactly, and the rest is parsed as an assembly name. A bare type name without a comma
    /// never matches.
    /// </summary>
    private static bool IsExactWorkflowType(JToken? typeToken, string expectedTypeName)
    {
        if (typeToken is not { Type: JTokenType.String }) return false;
        var typeText = typeToken.Value<string>() ?? string.Empty;
        var commaIndex = typeText.IndexOf(',');
        if (commaIndex < 0 ||
            !string.Equals(
                typeText[..commaIndex].Trim(),
                expectedTypeName,
                StringComparison.Ordinal))
            return false;

        var assemblyName = typeText[(commaIndex + 1)..].Trim();
        try
        {
            var parsedName = new AssemblyName(assemblyName);
            // Only the simple assembly name is compared, ignoring case; version, culture and key
            // parts are not compared.
            return string.Equals(parsedName.Name, WorkflowAssembly, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or System.IO.FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// JObject property names are unique, so an equal count plus membership of every name means the
    /// two name sets are equal, compared with the set's own ordinal comparer.
    /// </summary>
    private static bool HasExactProperties(
        JObject value,
        IReadOnlySet<string> propertyNames)
    {
        return value.Properties().Count() == propertyNames.Count &&
               value.Properties().All(property => propertyNames.Contains(property.Name));
    }

    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        // Only a GUID string that parses and is not all zeros passes.
        return TryReadGuid(token, out value) && value != Guid.Empty;
    }

    private static bool TryReadGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        // GUIDs must be JSON strings; any format that Guid.TryParse accepts is allowed.
        return token is not null &&
               token.Type == JTokenType.String &&
               Guid.TryParse(token.Value<string>(), out value);
    }

    /// <summary>
    /// Only JSON integer tokens are read, so 1.0 and "1" are rejected. An out-of-range value such
    /// as 3000000000 is caught and reported as false.
    /// </summary>
    private static bool TryReadInt32(JToken? token, out int value)
    {
        value = 0;
        if (token is not { Type: JTokenType.Integer }) return false;
        try
        {
            value = token.Value<int>();
            return true;
        }
        catch (Exception exception) when (
            exception is FormatException or OverflowException or InvalidCastException)
        {
            value = 0;
            return false;
        }
    }

    private static bool TryValidateOptionalString(JToken? value)
    {
        return value is null || value.Type == JTokenType.String;
    }

    private static bool TryValidateOptionalGuid(JToken? value)
    {
        return value is null || TryReadGuid(value, out _);
    }

    /// <summary>
    /// The bounds are inclusive; an absent value passes.
    /// </summary>
    private static bool TryValidateOptionalInteger(JToken? value, int minimum, int maximum)
    {
        return value is null ||
               (TryReadInt32(value, out var integer) &&
                integer >= minimum &&
                integer <= maximum);
    }

    private static bool TryValidateOptionalBoolean(JToken? value)
    {
        return value is null || value.Type == JTokenType.Boolean;
    }

    private static bool TryValidateOptionalScalar(JToken? value)
    {
        // A JSON null counts as an acceptable scalar, while arrays and objects do not.
        return value is null or JValue
               { Type: JTokenType.String or JTokenType.Integer or JTokenType.Float or JTokenType.Boolean or JTokenType.Null };
    }

    /// <summary>
    /// Strings are returned unquoted, and other scalars in their compact JSON form, so 5 becomes
    /// "5" and true becomes "true".
    /// </summary>
    private static string GetScalarText(JToken value)
    {
        return value.Type == JTokenType.String
            ? value.Value<string>() ?? string.Empty
            : value.ToString(Newtonsoft.Json.Formatting.None);
    }

    private static bool TryValidateOptionalNamespaceObject(JToken? value)
    {
        return value is null || TryValidateNamespaceObject(value);
    }

    /// <summary>
    /// An empty object is accepted; each value that is present must be a JSON string.
    /// </summary>
    private static bool TryValidateNamespaceObject(JToken? value)
    {
        return value is JObject namespaces &&
               namespaces.Properties().All(property => property.Value.Type == JTokenType.String);
    }

    /// <summary>
    /// Produces the change description used as the history text; for example, moving a For Each
    /// block gives "Move For Each block".
    /// </summary>
    private static string GetDescription(
        ActivityPairedTransformerDefinition definition,
        ActivityPairedTransformerMutationKind kind)
    {
        return kind switch
        {
            ActivityPairedTransformerMutationKind.Add => $"Add {definition.DisplayName} block",
            ActivityPairedTransformerMutationKind.Edit => $"Edit {definition.DisplayName} opener",
            ActivityPairedTransformerMutationKind.Delete => $"Delete {definition.DisplayName} block",
            ActivityPairedTransformerMutationKind.Move => $"Move {definition.DisplayName} block",
            _ => $"Mutate {definition.DisplayName} block"
        };
    }

    /// <summary>
    /// Wraps a diagnostic in a Rejected result, with no change set and no state.
    /// </summary>
    private static ActivityPairedTransformerMutationBuildResult Rejected(
        ActivityPairedTransformerDefinition definition,
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
    {
        return new ActivityPairedTransformerMutationBuildResult(
            ActivityPairedTransformerMutationBuildStatus.Rejected,
            null,
            null,
            Diagnostic(definition, code, message, settingId, jsonPointer));
    }

    /// <summary>
    /// Codes take the form "command.", then the definition's diagnostic name, a dot and the given
    /// code. Every diagnostic has Error severity and the category "Command", including those
    /// attached to Ready and NoChange results.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        ActivityPairedTransformerDefinition definition,
        string code,
        string message = "",
        Guid? settingId = null,
        string? jsonPointer = null)
    {
        return new WorkflowDiagnostic(
            $"command.{definition.DiagnosticName}." + code,
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId,
            jsonPointer,
            null,
            "Command");
    }
}
