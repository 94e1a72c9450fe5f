/*
 * Validates one add, edit, delete or move of a paired transformer block inside an activity's
 * private transformer host, then turns it into a replayable change set. The two block families are
 * For Each with its Next closer, and Begin with End Conditional. Public payloads are read into a
 * shared command. Build then checks identities, parses the expected rows and the mutation,
 * resolves the activity and host, rejects stale preimages, and parses the existing nesting. It
 * then applies the mutation to a cloned row list and re-parses the result. The proposed document
 * is diffed into forward and inverse operations, replayed atomically against the original, and
 * accepted only when the replay reproduces it exactly. Conditional opener edits pass through a
 * further transition check that allows one filter gesture per command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class ActivityPairedTransformerMutationSemantics
{
    /// <summary>
    /// Assembly simple name that every recognised type string must carry after its first comma;
    /// IsExactWorkflowType compares it case-insensitively and ignores any other assembly-name
    /// parts.
    /// </summary>
    private const string WorkflowAssembly = "DravaZoWorkflow";
    /// <summary>
    /// Type names of the opener and closer rows of both families. TryGetStructuralMarker classifies
    /// rows only by these, so a row of any other type is ordinary content between or around blocks.
    /// </summary>
    private const string ForEachType = "DravaZo.Functions.Settings.ForEachTransformerAction";
    private const string NextType = "DravaZo.Functions.Settings.NextTransformerAction";
    private const string BeginConditionalType =
        "DravaZo.Functions.Settings.BeginConditionalTransformerAction";
    private const string EndConditionalType =
        "DravaZo.Functions.Settings.EndConditionalTransformerAction";
    /// <summary>
    /// The only two filter row types the Conditional edit rules treat as supported. Any other
    /// object row in Filters is carried through and must keep its exact content and relative order.
    /// </summary>
    private const string StringFilterType = "DravaZo.MessageFilters.StringMessageFilter";
    private const string FilterGroupType = "DravaZo.MessageFilters.FilterGroup";

    /// <summary>
    /// Binds the For Each family to its opener and closer type names, plus the mutation payload
    /// keys, diagnostic code prefix and display text that the shared pipeline reads from the
    /// definition.
    /// </summary>
    private static readonly ActivityPairedTransformerDefinition ForEachDefinition =
        new(
            ActivityPairedTransformerFamily.ForEach,
            ForEachType,
            NextType,
            "forEach",
            "next",
            "forEach",
            "For Each");

    /// <summary>
    /// Conditional counterpart of the For Each definition; each overload of Build and of the public
    /// payload reader picks one of these two so the shared code knows which family it serves.
    /// </summary>
    private static readonly ActivityPairedTransformerDefinition ConditionalDefinition =
        new(
            ActivityPairedTransformerFamily.Conditional,
            BeginConditionalType,
            EndConditionalType,
            "beginConditional",
            "endConditional",
            "conditional",
            "Conditional");

    /// <summary>
    /// Exact key set a new For Each opener must have, no more and no fewer, checked through
    /// HasExactProperties when a pair is added.
    /// </summary>
    private static readonly HashSet<string> CanonicalForEachProperties = new(
        ["$type", "PairId", "FromPath", "FromSetting", "FromDirection", "FromType", "FromNamespaces"],
        StringComparer.Ordinal);

    /// <summary>
    /// Keys an edit may change on an existing For Each opener. Any other key, including $type and
    /// PairId, must be present and deep-equal in both versions or absent from both.
    /// </summary>
    private static readonly HashSet<string> ForEachEditableProperties = new(
        ["FromPath", "FromSetting", "FromDirection", "FromType", "FromNamespaces"],
        StringComparer.Ordinal);

    /// <summary>
    /// A new Conditional opener carries just these three keys, and TryValidateNewConditionalFilters
    /// further requires its Filters array to be empty.
    /// </summary>
    private static readonly HashSet<string> CanonicalConditionalOpenerProperties = new(
        ["$type", "PairId", "Filters"],
        StringComparer.Ordinal);

    /// <summary>
    /// Both closer types share this shape. A new closer with any extra key is rejected, so only the
    /// opener carries settings.
    /// </summary>
    private static readonly HashSet<string> CanonicalCloserProperties = new(
        ["$type", "PairId"],
        StringComparer.Ordinal);

    /// <summary>
    /// Keys every new String Condition must contain. TryValidateCanonicalStringFilterShape requires
    /// this set to be a subset of the row's keys and allows extra keys only from the optional set
    /// below.
    /// </summary>
    private static readonly HashSet<string> CanonicalStringFilterProperties = new(
        [
            "$type",
            "Path",
            "Comparer",
            "Conjunction",
            "Not",
            "NotString",
            "FromSetting",
            "FromType",
            "FromDirection",
            "FromNamespaces",
            "ToSetting",
            "ToType",
            "ToDirection",
            "ToNamespaces",
            "IncludesRepeatFields",
            "IsValid",
        ],
        StringComparer.Ordinal);

    /// <summary>
    /// Extra keys a new String Condition may carry. ToPath and CaseSensitive are further limited by
    /// the row's Comparer value.
    /// </summary>
    private static readonly HashSet<string> CanonicalStringFilterOptionalProperties = new(
        ["ToPath", "CaseSensitive", "FromFormatting", "ToFormatting"],
        StringComparer.Ordinal);

    /// <summary>
    /// Keys an in-place edit of an existing String Condition may change, add or drop. Value and
    /// StringValue are editable here although a newly added row may not contain them.
    /// </summary>
    private static readonly HashSet<string> StringFilterEditableProperties = new(
        [
            "Path",
            "Comparer",
            "Conjunction",
            "Not",
            "NotString",
            "FromSetting",
            "FromType",
            "FromDirection",
            "FromNamespaces",
            "ToPath",
            "ToSetting",
            "ToType",
            "ToDirection",
            "ToNamespaces",
            "CaseSensitive",
            "Value",
            "StringValue",
            "FromFormatting",
            "ToFormatting",
        ],
        StringComparer.Ordinal);

    /// <summary>
    /// A new Group row must have exactly these keys; Conjunction is then limited to 0 or 1 and
    /// IsValid must be true.
    /// </summary>
    private static readonly HashSet<string> CanonicalFilterGroupProperties = new(
        ["$type", "Conjunction", "IsValid"],
        StringComparer.Ordinal);

    /// <summary>
    /// An existing Group row may only have its Conjunction changed; every other key must stay
    /// identical.
    /// </summary>
    private static readonly HashSet<string> FilterGroupEditableProperties = new(
        ["Conjunction"],
        StringComparer.Ordinal);

    /// <summary>
    /// FromType values accepted for a For Each source. Any other integer is rejected before the
    /// shared source-identity check runs.
    /// </summary>
    private static readonly HashSet<int> ForEachSupportedMessageTypes =
        [1, 2, 3, 4, 11];

    /// <summary>
    /// Subset of the supported For Each types whose FromPath may not end with ']'. Type 1 is
    /// supported but not in this set, so its paths may end with a bracket.
    /// </summary>
    private static readonly HashSet<int> IndexedForEachMessageTypes =
        [2, 3, 4, 11];

    /// <summary>
    /// Comparer values for which a String Condition's To-side source is validated. Together with
    /// comparer 8, these are also the only values that let a new row carry ToPath.
    /// </summary>
    private static readonly HashSet<int> StringComparersUsingComparisonSource =
        [0, 1, 2, 3, 4, 5, 12];

    /// <summary>
    /// Reads a public For Each payload into the typed command. The out value is preset with empty
    /// IDs and '[]'/'{}' JSON so the caller gets a defined command even when false is returned. On
    /// success its JSON strings are compact reserializations of the payload's expectedActions and
    /// mutation objects.
    /// </summary>
    internal static bool TryReadForEachPublicPayload(
        JToken payloadToken,
        out MutateActivityForEachV1 command)
    {
        command = new MutateActivityForEachV1(Guid.Empty, Guid.Empty, "[]", "{}");
        if (!TryReadPublicPayload(payloadToken, ForEachDefinition, out ActivityPairedTransformerCommand? read) ||
            read is null)
        {
            return false;
        }

        command = new MutateActivityForEachV1(
            read.ActivitySettingId,
            read.TransformerHostSettingId,
            read.ExpectedActionsJson,
            read.MutationJson);
        return true;
    }

    /// <summary>
    /// Same reader with the Conditional definition, so the mutation must use the conditional opener
    /// and closer payload keys.
    /// </summary>
    internal static bool TryReadConditionalPublicPayload(
        JToken payloadToken,
        out MutateActivityConditionalV1 command)
    {
        command = new MutateActivityConditionalV1(Guid.Empty, Guid.Empty, "[]", "{}");
        if (!TryReadPublicPayload(payloadToken, ConditionalDefinition, out ActivityPairedTransformerCommand? read) ||
            read is null)
        {
            return false;
        }

        command = new MutateActivityConditionalV1(
            read.ActivitySettingId,
            read.TransformerHostSettingId,
            read.ExpectedActionsJson,
            read.MutationJson);
        return true;
    }

    /// <summary>
    /// Adapts the For Each command to the shared command record and runs the common pipeline with
    /// the For Each definition. The Conditional overload below does the same with its own
    /// definition.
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
    /// Returns Rejected with a diagnostic, NoChange when the rows would stay identical, or Ready
    /// with a change set and the replayed state. Checks run in order: history group, identities,
    /// JSON parsing, activity, host, preimage, existing structure, then the mutation. Only the
    /// final stage clones the document, so every earlier rejection leaves state untouched.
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
        // Each mutation of this kind is its own history entry, so any group ID is refused before
        // anything else is inspected.
        if (historyGroupId is not null)
        {
            return Rejected(
                definition,
                "group.invalid",
                $"A {definition.DisplayName} mutation is one discrete history item and cannot join a history group.",
                command.ActivitySettingId);
        }

        // Both IDs must be non-empty and different. This also keeps the activity from being named
        // as its own transformer host.
        if (command.ActivitySettingId == Guid.Empty ||
            command.TransformerHostSettingId == Guid.Empty ||
            command.ActivitySettingId == command.TransformerHostSettingId)
        {
            return Rejected(
                definition,
                "identity.invalid",
                "The activity and transformer host must have distinct, non-empty setting IDs.",
                command.ActivitySettingId);
        }

        // Diagnostics from here on point at the host ID, because these failures concern the host's
        // action list rather than the activity.
        if (!TryParseActions(command.ExpectedActionsJson, out JArray expectedActions))
        {
            return Rejected(
                definition,
                "preimage.invalid",
                "ExpectedActionsJson must contain one JSON array whose entries are all objects.",
                command.TransformerHostSettingId);
        }

        // Parsing fixes the mutation kind and copies the opener and closer, so later steps never
        // read the raw MutationJson again.
        if (!TryParseMutation(command.MutationJson, definition, out ParsedActivityPairedTransformerMutation? mutation) ||
            mutation is null)
        {
            return Rejected(
                definition,
                "mutation.invalid",
                $"MutationJson must contain exactly one supported {definition.DisplayName} add, edit, delete, or move operation.",
                command.TransformerHostSettingId);
        }

        // Read-only projections are not accepted. The resolver's own diagnostic is returned
        // unchanged on failure instead of being wrapped in a family-specific code.
        if (!state.Projection.TryResolveLogicalActivity(
                command.ActivitySettingId,
                allowReadOnlyProjection: false,
                out WorkflowSettingEntry activityEntry,
                out WorkflowDiagnostic diagnostic) ||
            activityEntry is null)
        {
            return new ActivityPairedTransformerMutationBuildResult(
                ActivityPairedTransformerMutationBuildStatus.Rejected,
                null,
                null,
                diagnostic);
        }

        if (state.Document["WorkflowPattern"] is not JArray workflowPattern)
        {
            return Rejected(
                definition,
                "document.invalid",
                "WorkflowPattern must be an array.",
                command.ActivitySettingId,
                "/WorkflowPattern");
        }

        // The shared resolver either finds the existing host row and its pattern index, or reports
        // that a host with the given ID must be created.
        if (!ActivityMappingMutationSemantics.TryResolvePrivateActivityTransformerHost(
                workflowPattern,
                activityEntry,
                command.TransformerHostSettingId,
                out ActivityTransformerHostMutationContext? host,
                out WorkflowDiagnostic hostDiagnostic) ||
            host is null)
        {
            return new ActivityPairedTransformerMutationBuildResult(
                ActivityPairedTransformerMutationBuildStatus.Rejected,
                null,
                null,
                hostDiagnostic);
        }

        int hostIndex = host.HostIndex;
        JObject patternSetting = host.Host;
        bool createHost = host.CreateHost;
        // A new host can only come into being with a first block, so an edit, delete or move
        // against a missing host is refused.
        if (createHost && mutation.Kind != ActivityPairedTransformerMutationKind.Add)
        {
            return Rejected(
                definition,
                "host.create.invalid",
                $"A missing transformer host can be created only by adding one {definition.DisplayName} pair.",
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }

        // With no host yet, the current list is empty, so only an expectedActions of [] passes the
        // preimage comparison. Otherwise the null-forgiving cast relies on the host's Transformers
        // value being an array.
        JArray currentActions = createHost ? [] : (JArray)patternSetting["Transformers"]!;
        // Preimage check: the caller's snapshot must deep-equal the current rows. A mismatch means
        // the list changed after the command was prepared, and it is rejected as stale rather than
        // merged.
        if (!JToken.DeepEquals(currentActions, expectedActions))
        {
            return Rejected(
                definition,
                "preimage.stale",
                $"The transformer actions changed after this {definition.DisplayName} mutation was prepared.",
                command.TransformerHostSettingId,
                createHost
                    ? activityEntry.JsonPointer
                    : $"/WorkflowPattern/{hostIndex}/Transformers");
        }

        // Existing rows must already form valid nesting. A malformed saved list blocks every
        // mutation here, and the parsed layout supplies the block ranges used by the mutation.
        if (!TryParseStructuralLayout(
                currentActions,
                out ActivityStructuralLayout? currentLayout,
                out string structuralError) ||
            currentLayout is null)
        {
            return Rejected(
                definition,
                "structure.invalid",
                structuralError,
                command.TransformerHostSettingId,
                createHost
                    ? activityEntry.JsonPointer
                    : $"/WorkflowPattern/{hostIndex}/Transformers");
        }

        // Works on a cloned row list only. On success the proposed rows, a history description and
        // the no-change flag come back together.
        if (!TryApplyMutation(
                state,
                activityEntry,
                currentActions,
                currentLayout,
                mutation,
                definition,
                command.ActivitySettingId,
                out JArray? proposedActions,
                out string description,
                out bool noChange,
                out WorkflowDiagnostic mutationDiagnostic) ||
            proposedActions is null)
        {
            return new ActivityPairedTransformerMutationBuildResult(
                ActivityPairedTransformerMutationBuildStatus.Rejected,
                null,
                null,
                mutationDiagnostic);
        }

        // No change set is built for an identical result, so nothing enters history. The pointer
        // names the activity when the host would have been new, otherwise the host's Transformers
        // array.
        if (noChange)
        {
            return new ActivityPairedTransformerMutationBuildResult(
                ActivityPairedTransformerMutationBuildStatus.NoChange,
                null,
                null,
                Diagnostic(
                    definition,
                    "noChange",
                    string.Empty,
                    command.ActivitySettingId,
                    createHost
                        ? activityEntry.JsonPointer
                        : $"/WorkflowPattern/{hostIndex}/Transformers"));
        }

        // All edits below are made on deep clones. ArgumentException, InvalidOperationException
        // and JsonException raised while building or replaying become a change.invalid rejection.
        try
        {
            var proposedDocument = (JObject)state.Document.DeepClone();
            var proposedEditorState = (JObject)state.EditorState.DeepClone();
            var proposedWorkflowPattern = (JArray)proposedDocument["WorkflowPattern"]!;
            JObject proposedActivity = WorkflowTemplateTextSemantics.GetPatternSetting(
                proposedDocument,
                activityEntry.PatternIndex);
            // A new host row is appended to the cloned pattern, using the document version read
            // from the current pattern and the proposed rows. The activity's Transformers value is
            // set to the host ID string to link it. An existing host instead gets a copy of the
            // proposed rows in place.
            if (createHost)
            {
                proposedWorkflowPattern.Add(ActivityMappingMutationSemantics.CreatePrivateActivityTransformerHost(
                    command.TransformerHostSettingId,
                    ActivityMappingMutationSemantics.GetWorkflowDocumentVersion(workflowPattern),
                    proposedActions));
                proposedActivity["Transformers"] = command.TransformerHostSettingId.ToString();
            }
            else
            {
                ((JObject)proposedWorkflowPattern[hostIndex])["Transformers"] =
                    proposedActions.DeepClone();
            }

            // Editor state is cloned unchanged, so any editor-state operation in the diff comes
            // from normalisation inside these helpers rather than from the mutation itself.
            var proposedState = WorkflowDocumentState.Create(proposedDocument, proposedEditorState);
            // Diffs original against proposed to obtain forward and inverse operations. No
            // expected revision is attached at this stage.
            WorkflowChangeSet changeSet = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                description,
                expectedRevisionId: null,
                state.Document,
                state.EditorState,
                proposedState.Document,
                proposedState.EditorState);
            string error = string.Empty;
            // An empty forward list means the diff captured nothing, which is refused. A list that
            // fails atomic replay on the original is refused with the applier's error when one is
            // given.
            if (changeSet.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    changeSet.ForwardOperations,
                    out JObject replayDocument,
                    out JObject replayEditorState,
                    out error))
            {
                return Rejected(
                    definition,
                    "changeSet.invalid",
                    string.IsNullOrWhiteSpace(error)
                        ? $"The {definition.DisplayName} mutation did not produce an exact change set."
                        : error,
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            // Round-trip check: the replayed document and editor state must deep-equal the
            // proposed ones. The stored operations alone must therefore reproduce the requested
            // result.
            var replayState = WorkflowDocumentState.Create(replayDocument, replayEditorState);
            if (!JToken.DeepEquals(replayState.Document, proposedState.Document) ||
                !JToken.DeepEquals(replayState.EditorState, proposedState.EditorState))
            {
                return Rejected(
                    definition,
                    "replay.mismatch",
                    $"The {definition.DisplayName} mutation could not reproduce its requested state exactly.",
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            // The stored payload is rebuilt from the parsed expected rows and the parsed mutation
            // object, so history keeps a normalized form rather than the caller's raw strings.
            JObject publicPayload = CreatePublicPayload(
                command,
                expectedActions,
                mutation.Payload);
            // Copies the diff's operations and affected IDs and pointers into a change set that
            // also records the command kind and the public payload.
            var changeSetForState = new WorkflowChangeSet(
                commandId,
                commandKind,
                publicPayload.ToString(Formatting.None),
                description,
                expectedRevisionId: null,
                changeSet.ForwardOperations,
                changeSet.InverseOperations,
                changeSet.AffectedSettingIds,
                changeSet.AffectedJsonPointers);
            // Ready carries the state rebuilt from the replayed operations, not the directly
            // edited clone. The two were proven equal above.
            return new ActivityPairedTransformerMutationBuildResult(
                ActivityPairedTransformerMutationBuildStatus.Ready,
                changeSetForState,
                replayState,
                Diagnostic(
                    definition,
                    "ready",
                    string.Empty,
                    command.ActivitySettingId,
                    activityEntry.JsonPointer));
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or JsonException)
        {
            return Rejected(
                definition,
                "change.invalid",
                exception.Message,
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }
    }

    /// <summary>
    /// Applies one parsed mutation to a deep clone of the current rows. Bounds, family and value
    /// checks happen before any clone edit. A final re-parse guards the result's nesting. On false,
    /// the diagnostic names the failed step and the desired rows must not be used.
    /// </summary>
    private static bool TryApplyMutation(
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        JArray currentActions,
        ActivityStructuralLayout layout,
        ParsedActivityPairedTransformerMutation mutation,
        ActivityPairedTransformerDefinition definition,
        Guid activitySettingId,
        out JArray? desiredActions,
        out string description,
        out bool noChange,
        out WorkflowDiagnostic diagnostic)
    {
        desiredActions = (JArray)currentActions.DeepClone();
        description = GetDescription(definition, mutation.Kind);
        noChange = false;
        diagnostic = Diagnostic(definition, "mutation.valid", string.Empty);
        switch (mutation.Kind)
        {
            case ActivityPairedTransformerMutationKind.Add:
                // Gaps run from 0 to Count inclusive. With three rows, gaps 0 to 3 are valid, and
                // 3 appends after the last row.
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "add.gap.invalid",
                        $"The {definition.DisplayName} insertion gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }

                // This default message stays in place when the opener or closer is missing,
                // because TryValidateNewPair is then never called to set one.
                string valueError = $"A {definition.DisplayName} add requires one exact opener and closer.";
                if (mutation.Opener is null ||
                    mutation.Closer is null ||
                    !TryValidateNewPair(
                        mutation.Opener,
                        mutation.Closer,
                        definition,
                        layout,
                        state,
                        activityEntry,
                        out valueError))
                {
                    diagnostic = Diagnostic(
                        definition,
                        "add.value.invalid",
                        valueError,
                        activitySettingId);
                    return false;
                }

                // The closer goes directly after the opener, so every added pair starts empty. Gap
                // 1 on rows [A, B] gives [A, opener, closer, B].
                desiredActions.Insert(mutation.RowIndex, mutation.Opener.DeepClone());
                desiredActions.Insert(mutation.RowIndex + 1, mutation.Closer.DeepClone());
                break;

            case ActivityPairedTransformerMutationKind.Edit:
                // Edits must name the opener row itself. The Openers map holds only opener
                // indexes, unlike delete and move, which accept either endpoint through Endpoints.
                if (!layout.Openers.TryGetValue(mutation.RowIndex, out ActivityStructuralBlock? editedBlock) ||
                    editedBlock.Family != definition.Family)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "edit.row.invalid",
                        $"A {definition.DisplayName} edit must target the exact opening row of one complete matching pair.",
                        activitySettingId);
                    return false;
                }

                string editValueError = $"A {definition.DisplayName} edit requires one replacement opener.";
                // The layout parse already rejected non-object rows; the pattern here binds the
                // saved opener for comparison with its replacement.
                if (mutation.Opener is null ||
                    currentActions[editedBlock.StartIndex] is not JObject currentOpener ||
                    !TryValidateEditedOpener(
                        currentOpener,
                        mutation.Opener,
                        definition,
                        state,
                        activityEntry,
                        out editValueError))
                {
                    diagnostic = Diagnostic(
                        definition,
                        "edit.value.invalid",
                        editValueError,
                        activitySettingId);
                    return false;
                }

                // An identical replacement is reported as no change and leaves the cloned rows
                // untouched.
                noChange = JToken.DeepEquals(currentOpener, mutation.Opener);
                if (!noChange)
                {
                    desiredActions[editedBlock.StartIndex] = mutation.Opener.DeepClone();
                }
                break;

            case ActivityPairedTransformerMutationKind.Delete:
                // Either endpoint row of a complete block of this family selects the whole block,
                // including any nested rows.
                if (!TryResolveTargetBlock(
                        layout,
                        mutation.RowIndex,
                        definition,
                        out ActivityStructuralBlock? deletedBlock,
                        out string deleteError) ||
                    deletedBlock is null)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "delete.row.invalid",
                        deleteError,
                        activitySettingId);
                    return false;
                }

                // Rows are removed from the end backwards so earlier indexes stay valid. A block
                // spanning rows 2 to 5 removes 5, 4, 3, then 2.
                for (int index = deletedBlock.EndIndex; index >= deletedBlock.StartIndex; index--)
                {
                    desiredActions.RemoveAt(index);
                }
                break;

            case ActivityPairedTransformerMutationKind.Move:
                if (!TryResolveTargetBlock(
                        layout,
                        mutation.RowIndex,
                        definition,
                        out ActivityStructuralBlock? movedBlock,
                        out string moveError) ||
                    movedBlock is null)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "move.row.invalid",
                        moveError,
                        activitySettingId);
                    return false;
                }

                // The destination gap is measured against the original list, so it is checked
                // against the current count before any rows are removed.
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "move.gap.invalid",
                        $"The {definition.DisplayName} destination gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }

                // Gaps strictly after the opener and up to the closer row lie inside the block.
                // For a block at rows 2 to 4, gaps 3 and 4 are refused, while gaps 2 and 5 are
                // allowed.
                if (mutation.TargetGapIndex > movedBlock.StartIndex &&
                    mutation.TargetGapIndex <= movedBlock.EndIndex)
                {
                    diagnostic = Diagnostic(
                        definition,
                        "move.gap.self",
                        $"A {definition.DisplayName} block cannot move into a gap inside its own complete source range.",
                        activitySettingId);
                    return false;
                }

                // The block's rows, nested content included, are copied before removal so they can
                // be reinserted as one unit.
                int movedCount = movedBlock.EndIndex - movedBlock.StartIndex + 1;
                List<JToken> movedActions = currentActions
                    .Skip(movedBlock.StartIndex)
                    .Take(movedCount)
                    .Select(token => token.DeepClone())
                    .ToList();

                for (int index = movedBlock.EndIndex; index >= movedBlock.StartIndex; index--)
                {
                    desiredActions.RemoveAt(index);
                }

                // Gaps past the block shift left by the removed count. For a block at rows 2 to 4
                // (count 3), gap 7 becomes insertion index 4, gap 5 becomes 2 and gap 1 stays 1.
                int insertionIndex = mutation.TargetGapIndex > movedBlock.EndIndex
                    ? mutation.TargetGapIndex - movedCount
                    : mutation.TargetGapIndex;
                for (int offset = 0; offset < movedActions.Count; offset++)
                {
                    desiredActions.Insert(insertionIndex + offset, movedActions[offset]);
                }

                // Landing back at the original start index, as with gaps 2 or 5 in the example,
                // leaves the rows identical and is reported as no change.
                noChange = insertionIndex == movedBlock.StartIndex;
                break;

            default:
                diagnostic = Diagnostic(
                    definition,
                    "mutation.unsupported",
                    $"The {definition.DisplayName} mutation kind is unsupported.",
                    activitySettingId);
                return false;
        }

        // Re-parses the proposed rows and refuses a result whose nesting or PairIds no longer form
        // a valid layout. This is skipped for no change, because the rows then equal the
        // already-parsed current list.
        if (!noChange &&
            !TryParseStructuralLayout(desiredActions, out _, out string resultLayoutError))
        {
            diagnostic = Diagnostic(
                definition,
                "structure.result.invalid",
                $"The requested mutation would leave an invalid transformer block structure: {resultLayoutError}",
                activitySettingId);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks run in order: exact types, one shared positive PairId, no clash with saved pairs, a
    /// canonical closer, then the family-specific opener shape. For Each ends with a full source
    /// check; Conditional requires empty Filters.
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
        if (!IsExactWorkflowType(opener["$type"], definition.OpenerType) ||
            !IsExactWorkflowType(closer["$type"], definition.CloserType))
        {
            error =
                $"A new {definition.DisplayName} pair must use its exact built-in opener and closer types in the DravaZoWorkflow assembly.";
            return false;
        }

        if (!TryReadInt32(opener["PairId"], out int openerPairId) ||
            !TryReadInt32(closer["PairId"], out int closerPairId) ||
            openerPairId <= 0 ||
            openerPairId != closerPairId)
        {
            error =
                $"A new {definition.DisplayName} pair must have one shared positive PairId.";
            return false;
        }

        // The layout's PairIds set holds every opener PairId. Matched closers carry the same
        // values, so this covers every saved pair row.
        if (layout.PairIds.Contains(openerPairId))
        {
            error =
                $"A new {definition.DisplayName} PairId must not collide with any saved structural pair row.";
            return false;
        }

        if (!HasExactProperties(closer, CanonicalCloserProperties))
        {
            error = $"A new {definition.DisplayName} closer must contain only its canonical WPF fields.";
            return false;
        }

        if (definition.Family == ActivityPairedTransformerFamily.ForEach)
        {
            if (!HasExactProperties(opener, CanonicalForEachProperties))
            {
                error = "A new For Each opener must contain only its canonical direct-source fields.";
                return false;
            }

            return TryValidateForEachSource(opener, state, activityEntry, out error);
        }

        if (!HasExactProperties(opener, CanonicalConditionalOpenerProperties) ||
            opener["Filters"] is not JArray newFilters)
        {
            error = "A new Conditional opener must contain only its canonical PairId and Filters fields.";
            return false;
        }

        return TryValidateNewConditionalFilters(newFilters, out error);
    }

    /// <summary>
    /// Both the saved and the replacement opener must have this family's exact type. Only editable
    /// keys may differ between them, and the replacement is then checked in full for its family.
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
        if (!IsExactWorkflowType(current["$type"], definition.OpenerType) ||
            !IsExactWorkflowType(replacement["$type"], definition.OpenerType))
        {
            error =
                $"A {definition.DisplayName} edit must retain its exact built-in opener type and DravaZoWorkflow assembly.";
            return false;
        }

        // Conditional openers allow only Filters to change, so PairId and $type are always
        // preserved.
        IReadOnlySet<string> allowedEditableProperties = definition.Family ==
            ActivityPairedTransformerFamily.ForEach
            ? ForEachEditableProperties
            : new HashSet<string>(["Filters"], StringComparer.Ordinal);
        // Works over the union of key names. A key outside the editable set must exist in both
        // objects with deep-equal values. Adding an extra key to a For Each opener fails, while
        // changing FromPath passes this loop.
        var propertyNames = current.Properties().Select(property => property.Name)
            .Concat(replacement.Properties().Select(property => property.Name))
            .ToHashSet(StringComparer.Ordinal);
        foreach (string propertyName in propertyNames)
        {
            JProperty? currentProperty = current.Property(propertyName, StringComparison.Ordinal);
            JProperty? replacementProperty = replacement.Property(propertyName, StringComparison.Ordinal);
            if (!(currentProperty is not null &&
                  replacementProperty is not null &&
                  JToken.DeepEquals(currentProperty.Value, replacementProperty.Value)) &&
                !allowedEditableProperties.Contains(propertyName))
            {
                error =
                    $"A {definition.DisplayName} edit cannot alter, add, or remove the preserved property '{propertyName}'.";
                return false;
            }
        }

        // For Each validates the replacement's whole source, not just the changed keys, so an
        // unchanged but invalid source still blocks the edit.
        if (definition.Family == ActivityPairedTransformerFamily.ForEach)
        {
            return TryValidateForEachSource(replacement, state, activityEntry, out error);
        }

        // A saved opener without Filters is treated as having an empty array. A Filters value of
        // any other type is refused, since there is nothing safe to compare it with.
        var currentFilters = current["Filters"] is null
            ? new JArray()
            : current["Filters"] as JArray;
        if (currentFilters is null)
        {
            error = "The saved Conditional Filters value is malformed and cannot be edited by this command.";
            return false;
        }

        if (replacement["Filters"] is not JArray replacementFilters)
        {
            error = "A Conditional edit must contain one Filters array.";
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
    /// A For Each source needs a string FromPath, a non-empty FromSetting GUID, direction 0 or 1, a
    /// supported FromType and a string-valued namespace map. It then goes through the shared
    /// source-identity check.
    /// </summary>
    private static bool TryValidateForEachSource(
        JObject opener,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        if (opener["FromPath"]?.Type is null or not JTokenType.String ||
            !TryReadGuid(opener["FromSetting"], out Guid fromSettingId) ||
            fromSettingId == Guid.Empty ||
            !TryReadInt32(opener["FromDirection"], out int fromDirection) ||
            fromDirection is not 0 and not 1 ||
            !TryReadInt32(opener["FromType"], out int fromType) ||
            !ForEachSupportedMessageTypes.Contains(fromType) ||
            !TryValidateNamespaceObject(opener["FromNamespaces"]))
        {
            error =
                "For Each requires a direct supported message source, string path, and string-valued namespace map.";
            return false;
        }

        // Example: FromPath "Root/Item[1]" with FromType 2 is refused, and the same path with
        // FromType 1 passes this step.
        string fromPath = opener["FromPath"]!.Value<string>() ?? string.Empty;
        if (IndexedForEachMessageTypes.Contains(fromType) &&
            fromPath.EndsWith("]", StringComparison.Ordinal))
        {
            error =
                "For Each XML, HL7 V3, FHIR, and JSON paths cannot end with an explicit array instance ']'.";
            return false;
        }

        if (!ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                opener,
                state,
                activityEntry,
                out error))
        {
            // The shared check's message is written for mappings, so its family word is replaced
            // for display here.
            error = error.Replace("Mapping", "For Each", StringComparison.Ordinal);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Conditions and groups are added by later Conditional edits, so a new pair must start with an
    /// empty Filters array.
    /// </summary>
    private static bool TryValidateNewConditionalFilters(JArray filters, out string error)
    {
        error = string.Empty;
        if (filters.Count != 0)
        {
            error =
                "A new Conditional pair must start with an empty Filters array; adding conditions and groups is a separate atomic edit gesture.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Limits an edit of Filters to exactly one gesture. The allowed gestures are an in-place
    /// change of one supported row, a move of one supported row, deleting one supported row,
    /// inserting one String Condition, or inserting a Group immediately followed by a String
    /// Condition. Unsupported rows must survive untouched and in order.
    /// </summary>
    private static bool TryValidateConditionalFilterTransition(
        JArray currentFilters,
        JArray replacementFilters,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        bool unchanged = JToken.DeepEquals(currentFilters, replacementFilters);
        // A saved list with an invalid group layout stays read-only. It passes only when the
        // replacement is identical, and any rewrite of it is refused.
        if (!TryValidateGroupLayout(currentFilters, out string currentError))
        {
            if (!unchanged)
            {
                error =
                    "Malformed saved Conditional group ordering is read-only and cannot be repaired or rewritten by this command.";
                return false;
            }

            return true;
        }

        if (unchanged)
        {
            return true;
        }

        if (!TryValidateGroupLayout(replacementFilters, out error))
        {
            return false;
        }

        // Non-object rows make the supported and unsupported split unreliable, so any such row on
        // either side blocks the edit.
        if (currentFilters.Any(filter => filter is not JObject) ||
            replacementFilters.Any(filter => filter is not JObject))
        {
            error =
                "Every Conditional filter row must be an object before the filter list can be edited.";
            return false;
        }

        if (!HaveEqualUnsupportedFilterSequence(currentFilters, replacementFilters))
        {
            error =
                "Unsupported Conditional filter rows and their relative order must remain token-for-token unchanged.";
            return false;
        }

        // The count difference selects the gesture: 0 is an edit or move, -1 a delete, 1 a
        // condition insert, 2 a new group, and any other difference is refused.
        int countDelta = replacementFilters.Count - currentFilters.Count;
        switch (countDelta)
        {
            case 0:
            {
                // Identical lists returned earlier, so at least one index differs here. Exactly
                // one differing index means an in-place edit; more mean a possible move.
                List<int> changedIndexes = Enumerable.Range(0, currentFilters.Count)
                    .Where(index => !JToken.DeepEquals(currentFilters[index], replacementFilters[index]))
                    .ToList();
                if (changedIndexes.Count == 1)
                {
                    int changedIndex = changedIndexes[0];
                    var currentFilter = (JObject)currentFilters[changedIndex];
                    var replacementFilter = (JObject)replacementFilters[changedIndex];
                    // The row must stay the same supported kind. A String Condition cannot become
                    // a Group or the reverse, and an unsupported row cannot be edited in place.
                    if (!TryGetSupportedFilterKind(currentFilter, out bool currentIsString, out bool currentIsGroup) ||
                        !TryGetSupportedFilterKind(replacementFilter, out bool replacementIsString, out bool replacementIsGroup) ||
                        currentIsString != replacementIsString ||
                        currentIsGroup != replacementIsGroup)
                    {
                        error =
                            "A Conditional filter edit must retain the exact built-in String Condition or Group type and DravaZoWorkflow assembly.";
                        return false;
                    }

                    // Only the kind's editable keys may differ. $type must also match character
                    // for character through HaveEqualPreservedProperties.
                    IReadOnlySet<string> editableProperties = currentIsString
                        ? StringFilterEditableProperties
                        : FilterGroupEditableProperties;
                    if (!HaveEqualPreservedProperties(
                            currentFilter,
                            replacementFilter,
                            editableProperties))
                    {
                        error =
                            "A Conditional filter edit cannot alter, add, remove, or normalize preserved fields.";
                        return false;
                    }

                    // Edited rows need not keep the canonical new-row shape, but their values and
                    // sources are still fully checked.
                    return TryValidateSupportedFilter(
                        replacementFilter,
                        currentIsString,
                        currentIsGroup,
                        requireCanonicalShape: false,
                        state,
                        activityEntry,
                        out error);
                }

                // Same count with several differing indexes passes only if a single supported row
                // was moved and nothing else changed.
                if (TryMatchSingleSupportedFilterMove(
                        currentFilters,
                        replacementFilters))
                {
                    return true;
                }

                error =
                    "One Conditional edit may move only one exact supported filter row and cannot combine movement with another filter change.";
                return false;
            }

            case -1:
            {
                // Tries each supported row as the removed one. The first that leaves exactly the
                // replacement list accepts the delete; no value checks are needed for a removed
                // row.
                for (int removedIndex = 0; removedIndex < currentFilters.Count; removedIndex++)
                {
                    if (currentFilters[removedIndex] is not JObject removedFilter ||
                        !TryGetSupportedFilterKind(removedFilter, out _, out _) ||
                        !MatchesAfterRemovingRange(currentFilters, removedIndex, 1, replacementFilters))
                    {
                        continue;
                    }

                    return true;
                }

                error =
                    "One Conditional edit may delete only one exact supported String Condition or Group row.";
                return false;
            }

            case 1:
            {
                // Only a String Condition may be inserted singly. A Group on its own would break
                // the group layout rule or lack its following condition.
                for (int insertedIndex = 0; insertedIndex < replacementFilters.Count; insertedIndex++)
                {
                    if (replacementFilters[insertedIndex] is not JObject insertedFilter ||
                        !TryGetSupportedFilterKind(insertedFilter, out bool insertedIsString, out bool insertedIsGroup) ||
                        !insertedIsString ||
                        insertedIsGroup ||
                        !MatchesAfterRemovingRange(replacementFilters, insertedIndex, 1, currentFilters))
                    {
                        continue;
                    }

                    return TryValidateSupportedFilter(
                        insertedFilter,
                        insertedIsString,
                        insertedIsGroup,
                        requireCanonicalShape: true,
                        state,
                        activityEntry,
                        out error);
                }

                error =
                    "One Conditional edit may add only one canonical String Condition row.";
                return false;
            }

            case 2:
            {
                // Scans adjacent pairs for a Group followed by a String Condition. Removing that
                // pair must leave exactly the current list, and both rows must have the canonical
                // new-row shape.
                for (int insertedIndex = 0; insertedIndex + 1 < replacementFilters.Count; insertedIndex++)
                {
                    if (replacementFilters[insertedIndex] is not JObject groupFilter ||
                        replacementFilters[insertedIndex + 1] is not JObject conditionFilter ||
                        !TryGetSupportedFilterKind(groupFilter, out bool groupIsString, out bool groupIsGroup) ||
                        groupIsString ||
                        !groupIsGroup ||
                        !TryGetSupportedFilterKind(conditionFilter, out bool conditionIsString, out bool conditionIsGroup) ||
                        !conditionIsString ||
                        conditionIsGroup ||
                        !MatchesAfterRemovingRange(replacementFilters, insertedIndex, 2, currentFilters))
                    {
                        continue;
                    }

                    if (!TryValidateSupportedFilter(
                            groupFilter,
                            groupIsString,
                            groupIsGroup,
                            requireCanonicalShape: true,
                            state,
                            activityEntry,
                            out error))
                    {
                        return false;
                    }

                    return TryValidateSupportedFilter(
                        conditionFilter,
                        conditionIsString,
                        conditionIsGroup,
                        requireCanonicalShape: true,
                        state,
                        activityEntry,
                        out error);
                }

                error =
                    "New Group is the only two-row Conditional gesture and must add one canonical Group immediately followed by one canonical String Condition.";
                return false;
            }

            default:
                error =
                    "One Conditional edit must represent exactly one filter gesture; bulk additions or deletions are not permitted.";
                return false;
        }
    }

    /// <summary>
    /// Compares the object rows that are neither String Condition nor Group, in order and by deep
    /// equality, between both lists. Their positions may shift around supported rows, but their
    /// content and relative order may not change.
    /// </summary>
    private static bool HaveEqualUnsupportedFilterSequence(
        JArray currentFilters,
        JArray replacementFilters)
    {
        List<JObject> currentUnsupported = currentFilters
            .OfType<JObject>()
            .Where(filter => !TryGetSupportedFilterKind(filter, out _, out _))
            .ToList();
        List<JObject> replacementUnsupported = replacementFilters
            .OfType<JObject>()
            .Where(filter => !TryGetSupportedFilterKind(filter, out _, out _))
            .ToList();
        if (currentUnsupported.Count != replacementUnsupported.Count)
        {
            return false;
        }

        for (int index = 0; index < currentUnsupported.Count; index++)
        {
            if (!JToken.DeepEquals(currentUnsupported[index], replacementUnsupported[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Brute force: every supported row is tried at every other index on a fresh clone. Example:
    /// [A, B, C] matches [B, C, A] by moving index 0 to index 2. The cost is quadratic in clones,
    /// which is acceptable for short filter lists.
    /// </summary>
    private static bool TryMatchSingleSupportedFilterMove(
        JArray currentFilters,
        JArray replacementFilters)
    {
        for (int movedIndex = 0; movedIndex < currentFilters.Count; movedIndex++)
        {
            if (currentFilters[movedIndex] is not JObject movedFilter ||
                !TryGetSupportedFilterKind(movedFilter, out _, out _))
            {
                continue;
            }

            for (int targetIndex = 0; targetIndex < currentFilters.Count; targetIndex++)
            {
                if (targetIndex == movedIndex)
                {
                    continue;
                }

                var sourceArray = (JArray)currentFilters.DeepClone();
                JToken movedToken = sourceArray[movedIndex];
                sourceArray.RemoveAt(movedIndex);
                sourceArray.Insert(targetIndex, movedToken);
                if (JToken.DeepEquals(sourceArray, replacementFilters))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True when source with count rows removed from startIndex equals expected element by element.
    /// Example: [A, X, B] with start 1 and count 1 matches [A, B]. Bad ranges or a wrong resulting
    /// length return false at once.
    /// </summary>
    private static bool MatchesAfterRemovingRange(
        JArray source,
        int startIndex,
        int count,
        JArray expected)
    {
        if (startIndex < 0 ||
            count <= 0 ||
            startIndex + count > source.Count ||
            source.Count - count != expected.Count)
        {
            return false;
        }

        int expectedIndex = 0;
        for (int sourceIndex = 0; sourceIndex < source.Count; sourceIndex++)
        {
            if (sourceIndex >= startIndex && sourceIndex < startIndex + count)
            {
                continue;
            }

            if (!JToken.DeepEquals(source[sourceIndex], expected[expectedIndex]))
            {
                return false;
            }

            expectedIndex++;
        }

        return true;
    }

    /// <summary>
    /// $type must be a string in both objects and match ordinally, so even assembly-name spelling
    /// cannot change. Every key outside the editable set must be present in both with deep-equal
    /// values.
    /// </summary>
    private static bool HaveEqualPreservedProperties(
        JObject current,
        JObject replacement,
        IReadOnlySet<string> editableProperties)
    {
        if (current["$type"]?.Type is not JTokenType.String ||
            replacement["$type"]?.Type is not JTokenType.String ||
            !string.Equals(
                current["$type"]!.Value<string>(),
                replacement["$type"]!.Value<string>(),
                StringComparison.Ordinal))
        {
            return false;
        }

        var propertyNames = current.Properties().Select(property => property.Name)
            .Concat(replacement.Properties().Select(property => property.Name))
            .ToHashSet(StringComparer.Ordinal);
        foreach (string propertyName in propertyNames)
        {
            if (editableProperties.Contains(propertyName))
            {
                continue;
            }

            JProperty? currentProperty = current.Property(propertyName, StringComparison.Ordinal);
            JProperty? replacementProperty = replacement.Property(propertyName, StringComparison.Ordinal);
            if (currentProperty is null ||
                replacementProperty is null ||
                !JToken.DeepEquals(currentProperty.Value, replacementProperty.Value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// String Conditions get the canonical-shape check only when newly added, then full value and
    /// source checks. Groups get the canonical-shape and IsValid-true checks only when new, while
    /// Conjunction and IsValid types are checked always.
    /// </summary>
    private static bool TryValidateSupportedFilter(
        JObject filter,
        bool isString,
        bool isGroup,
        bool requireCanonicalShape,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        if (isString)
        {
            if (requireCanonicalShape &&
                !TryValidateCanonicalStringFilterShape(filter, out error))
            {
                return false;
            }

            return TryValidateStringFilter(filter, state, activityEntry, out error);
        }

        if (!isGroup)
        {
            error = "Only exact built-in String Condition and Group filters are editable.";
            return false;
        }

        if (requireCanonicalShape &&
            !HasExactProperties(filter, CanonicalFilterGroupProperties))
        {
            error = "A new Group must contain only its exact built-in type and Conjunction.";
            return false;
        }

        if (filter["Conjunction"] is not null &&
            (!TryReadInt32(filter["Conjunction"], out int groupConjunction) ||
             groupConjunction is not 0 and not 1))
        {
            error =
                "A Conditional Group Conjunction must be the runtime And/Or integer 0 or 1.";
            return false;
        }

        if (filter["IsValid"] is not null && filter["IsValid"]!.Type != JTokenType.Boolean)
        {
            error = "A Conditional Group IsValid value must be Boolean when present.";
            return false;
        }

        // A missing IsValid reads as false here, so a new Group without a true IsValid fails,
        // although the exact-key check above already requires the key.
        if (requireCanonicalShape &&
            !(filter["IsValid"]?.Value<bool>() ?? false))
        {
            error = "A new Conditional Group must use the WPF default IsValid value true.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every required key must be present, and any extra key must come from the optional set.
    /// Comparer must be a JSON integer, and it then limits which optional keys may appear.
    /// </summary>
    private static bool TryValidateCanonicalStringFilterShape(JObject filter, out string error)
    {
        error = string.Empty;
        var properties = filter.Properties().Select(property => property.Name).ToHashSet(StringComparer.Ordinal);
        if (!CanonicalStringFilterProperties.IsSubsetOf(properties) ||
            properties.Any(property =>
                !CanonicalStringFilterProperties.Contains(property) &&
                !CanonicalStringFilterOptionalProperties.Contains(property)))
        {
            error =
                "A new String Condition must contain the exact WPF default fields and only comparer-dependent optional ToPath/CaseSensitive fields.";
            return false;
        }

        if (!TryReadInt32(filter["Comparer"], out int comparer))
        {
            error = "A new String Condition Comparer must be one runtime integer.";
            return false;
        }

        // ToPath is allowed for the comparison-source comparers and for comparer 8; any other
        // comparer with ToPath is refused.
        if (filter["ToPath"] is not null &&
            !StringComparersUsingComparisonSource.Contains(comparer) &&
            comparer != 8)
        {
            error = "A new String Condition ToPath is allowed only for value or Data Table comparers.";
            return false;
        }

        // CaseSensitive is allowed only for comparers 0 to 3 and 12.
        if (filter["CaseSensitive"] is not null &&
            comparer is not (0 or 1 or 2 or 3 or 12))
        {
            error =
                "A new String Condition CaseSensitive field is allowed only for string comparers that use it.";
            return false;
        }

        // Both flags must be present, of Boolean type and true.
        if (filter["IncludesRepeatFields"]?.Type != JTokenType.Boolean ||
            !filter["IncludesRepeatFields"]!.Value<bool>() ||
            filter["IsValid"]?.Type != JTokenType.Boolean ||
            !filter["IsValid"]!.Value<bool>())
        {
            error =
                "A new String Condition must use the WPF default IncludesRepeatFields=true and IsValid=true values.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks types and ranges of every known key, then the consistency of the legacy Value and
    /// StringValue and of Not and NotString. It then validates the From source always, and the To
    /// source when the comparer uses it.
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
            error =
                "A String Condition must use its exact built-in type and DravaZoWorkflow assembly.";
            return false;
        }

        // Each key may be missing. When present, it must have the listed JSON type, and integers
        // must lie in the given inclusive range, such as 0 to 12 for Comparer.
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
            error =
                "A String Condition contains an unsafe path, identity, enum, Boolean, or namespace field shape.";
            return false;
        }

        // Value is compared by its text form. Integer 5 and StringValue "5" agree, while integer 5
        // and "05" do not.
        if (filter["Value"] is not null &&
            filter["StringValue"] is not null &&
            !string.Equals(
                GetScalarText(filter["Value"]!),
                filter["StringValue"]!.Value<string>(),
                StringComparison.Ordinal))
        {
            error =
                "A String Condition Value and StringValue must agree when both legacy runtime fields are present.";
            return false;
        }

        // NotString must read "not" when Not is true and "is" when Not is false or missing.
        bool negativeComparison = filter["Not"]?.Value<bool>() ?? false;
        if (filter["NotString"] is not null &&
            !string.Equals(
                filter["NotString"]!.Value<string>(),
                negativeComparison ? "not" : "is",
                StringComparison.Ordinal))
        {
            error =
                "A String Condition NotString must agree with its Not Boolean ('is' or 'not').";
            return false;
        }

        if (!TryValidateFilterSource(
                filter,
                pathProperty: "Path",
                settingProperty: "FromSetting",
                directionProperty: "FromDirection",
                typeProperty: "FromType",
                namespacesProperty: "FromNamespaces",
                state,
                activityEntry,
                out error))
        {
            return false;
        }

        // A missing Comparer counts as 0, which is in the comparison-source set, so the To side is
        // then validated too.
        int comparer = filter["Comparer"] is null ? 0 : filter["Comparer"]!.Value<int>();
        if (StringComparersUsingComparisonSource.Contains(comparer) &&
            !TryValidateFilterSource(
                filter,
                pathProperty: "ToPath",
                settingProperty: "ToSetting",
                directionProperty: "ToDirection",
                typeProperty: "ToType",
                namespacesProperty: "ToNamespaces",
                state,
                activityEntry,
                out error))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a source object in the For Each key shape from the filter's From- or To-side keys and
    /// runs the shared source-identity check on it. Missing keys take defaults: empty path,
    /// direction 2, type 7 and an empty namespace map.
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
        string path = filter[pathProperty]?.Value<string>() ?? string.Empty;
        Guid settingId = Guid.Empty;
        if (filter[settingProperty] is not null)
        {
            // The read result is not checked; shape validation earlier already required any
            // present setting to parse as a GUID.
            TryReadGuid(filter[settingProperty], out settingId);
        }

        int direction = filter[directionProperty] is null
            ? 2
            : filter[directionProperty]!.Value<int>();
        int messageType = filter[typeProperty] is null
            ? 7
            : filter[typeProperty]!.Value<int>();
        // Namespaces are cloned so the temporary source object never shares tokens with the filter
        // row.
        JObject namespaces = filter[namespacesProperty] as JObject is { } namespaceObject
            ? (JObject)namespaceObject.DeepClone()
            : [];
        var syntheticSource = new JObject
        {
            ["FromPath"] = path,
            ["FromSetting"] = settingId.ToString(),
            ["FromDirection"] = direction,
            ["FromType"] = messageType,
            ["FromNamespaces"] = namespaces,
        };
        if (!ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                syntheticSource,
                state,
                activityEntry,
                out error))
        {
            // The shared message is rewritten so it names String Condition instead of Mapping.
            error = error.Replace("Mapping", "String Condition", StringComparison.Ordinal);
            return false;
        }

        return true;
    }

    /// <summary>
    /// A Group row needs a condition on both sides. Example: [S, G, S] passes, [G, S] fails as
    /// first, and [S, G, G, S] fails as adjacent. Rows that are not exact Group types are skipped.
    /// </summary>
    private static bool TryValidateGroupLayout(JArray filters, out string error)
    {
        error = string.Empty;
        for (int index = 0; index < filters.Count; index++)
        {
            if (filters[index] is not JObject current ||
                !IsExactWorkflowType(current["$type"], FilterGroupType))
            {
                continue;
            }

            if (index == 0 || index == filters.Count - 1)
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
    /// Accepts either endpoint row of a parsed block, but only if that block belongs to the
    /// requested family, so a For Each command cannot delete or move a Conditional block.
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
        if (!layout.Endpoints.TryGetValue(rowIndex, out ActivityStructuralBlock? endpointBlock) ||
            endpointBlock.Family != definition.Family)
        {
            error =
                $"The selected row is not an opener or closer of one complete exact {definition.DisplayName} pair.";
            return false;
        }

        block = endpointBlock;
        return true;
    }

    /// <summary>
    /// Matches openers and closers with a stack, the way brackets nest, regardless of the ordinary
    /// rows between them. Each completed block is indexed by both endpoints and by its opener, and
    /// opener PairIds are gathered for collision checks.
    /// </summary>
    private static bool TryParseStructuralLayout(
        JArray actions,
        out ActivityStructuralLayout? layout,
        out string error)
    {
        layout = null;
        error = string.Empty;
        var openerStack = new Stack<(ActivityPairedTransformerFamily Family, int RowIndex, int PairId)>();
        var allBlocks = new List<ActivityStructuralBlock>();
        var endpoints = new Dictionary<int, ActivityStructuralBlock>();
        var openers = new Dictionary<int, ActivityStructuralBlock>();
        var pairIds = new HashSet<int>();
        for (int rowIndex = 0; rowIndex < actions.Count; rowIndex++)
        {
            // Any non-object row invalidates the whole list, so later steps can cast rows to
            // objects.
            if (actions[rowIndex] is not JObject action)
            {
                error = $"Transformer action row {rowIndex} is not an object.";
                return false;
            }

            if (!TryGetStructuralMarker(
                    action,
                    out bool isStructural,
                    out ActivityPairedTransformerFamily family,
                    out bool isOpener,
                    out int pairId,
                    out error))
            {
                error = $"Transformer action row {rowIndex} is malformed: {error}";
                return false;
            }

            if (!isStructural)
            {
                continue;
            }

            if (isOpener)
            {
                if (pairId <= 0)
                {
                    error = $"Transformer action row {rowIndex} has a non-positive structural PairId.";
                    return false;
                }

                // PairIds are unique across all blocks of both families; a second opener reusing
                // one is refused even if the earlier block has already closed.
                if (!pairIds.Add(pairId))
                {
                    error =
                        $"Transformer action row {rowIndex} reuses PairId {pairId} for a different structural block.";
                    return false;
                }

                openerStack.Push((family, rowIndex, pairId));
                continue;
            }

            if (pairId <= 0)
            {
                error = $"Transformer action row {rowIndex} has a non-positive structural PairId.";
                return false;
            }

            // A closer with no open block before it is orphaned.
            if (openerStack.Count == 0)
            {
                error = $"Transformer action row {rowIndex} is an orphaned structural closer.";
                return false;
            }

            (ActivityPairedTransformerFamily openerFamily, int openerRowIndex, int openerPairId) =
                openerStack.Pop();
            // The innermost open block must be closed first. For Each 1, Begin Conditional 2, Next
            // 1 fails here because Next meets an open Conditional.
            if (openerFamily != family)
            {
                error = $"Transformer action row {rowIndex} crosses a different structural block family.";
                return false;
            }

            // The closer must carry the same PairId as the opener it closes, not merely share its
            // family.
            if (openerPairId != pairId)
            {
                error =
                    $"Transformer action rows {openerRowIndex} and {rowIndex} are structurally matched but have different PairId values.";
                return false;
            }

            // Opener and closer row indexes are distinct, so both Add calls on endpoints cannot
            // clash within one valid parse.
            var block = new ActivityStructuralBlock(
                family,
                openerRowIndex,
                rowIndex,
                pairId);
            allBlocks.Add(block);
            endpoints.Add(openerRowIndex, block);
            endpoints.Add(rowIndex, block);
            openers.Add(openerRowIndex, block);
        }

        // Any opener left on the stack was never closed; the innermost one is reported.
        if (openerStack.Count > 0)
        {
            int unclosedRow = openerStack.Peek().RowIndex;
            error = $"Transformer action row {unclosedRow} is an orphaned structural opener.";
            return false;
        }

        layout = new ActivityStructuralLayout(allBlocks, endpoints, openers, pairIds);
        return true;
    }

    /// <summary>
    /// Classifies a row by exact type as structural or not, and for structural rows gives the
    /// family, opener or closer role and PairId. Non-structural rows return true without any PairId
    /// check.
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
        JToken? typeToken = action["$type"];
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

        if (!isStructural)
        {
            return true;
        }

        // A structural row whose PairId is missing, non-integer or outside int range makes the row
        // malformed.
        if (!TryReadInt32(action["PairId"], out pairId))
        {
            error = "An exact structural opener or closer must contain one integer PairId.";
            return false;
        }

        return true;
    }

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
    /// The payload must have exactly these four keys, non-empty GUID strings, an array of objects
    /// and a mutation object that parses for this family. The parsed mutation is discarded; Build
    /// parses it again from the compact JSON.
    /// </summary>
    private static bool TryReadPublicPayload(
        JToken payloadToken,
        ActivityPairedTransformerDefinition definition,
        out ActivityPairedTransformerCommand? command)
    {
        command = null;
        if (payloadToken is not JObject payload ||
            !HasExactProperties(
                payload,
                new HashSet<string>(
                    ["activitySettingId", "transformerHostSettingId", "expectedActions", "mutation"],
                    StringComparer.Ordinal)) ||
            !TryReadNonEmptyGuid(payload["activitySettingId"], out Guid activityId) ||
            !TryReadNonEmptyGuid(payload["transformerHostSettingId"], out Guid hostId) ||
            payload["expectedActions"] is not JArray expectedActions ||
            expectedActions.Any(action => action is not JObject) ||
            payload["mutation"] is not JObject mutationPayload ||
            !TryParseMutation(mutationPayload, definition, out _))
        {
            return false;
        }

        command = new ActivityPairedTransformerCommand(
            activityId,
            hostId,
            expectedActions.ToString(Formatting.None),
            mutationPayload.ToString(Formatting.None));
        return true;
    }

    /// <summary>
    /// Builds the payload stored with the change set in the same four-key shape the reader accepts,
    /// so a stored payload can be read back with TryReadPublicPayload.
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
    /// Null input is parsed as an empty string. Parse errors of the two caught kinds, a non-array
    /// root or any non-object entry all return false with an empty array.
    /// </summary>
    private static bool TryParseActions(string actionsJson, out JArray actions)
    {
        actions = [];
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
    /// Null input is parsed as an empty string. A root that is not an object, or a parse exception
    /// of the caught kinds, returns false.
    /// </summary>
    private static bool TryParseMutation(
        string mutationJson,
        ActivityPairedTransformerDefinition definition,
        out ParsedActivityPairedTransformerMutation? mutation)
    {
        mutation = null;
        try
        {
            return WorkflowJsonSemantics.ParseToken(mutationJson ?? string.Empty) is JObject value &&
                   TryParseMutation(value, definition, out mutation);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each kind needs its exact key set. Add needs gapIndex and both payload objects, edit needs
    /// rowIndex and the opener, delete needs rowIndex, and move needs rowIndex and targetGapIndex.
    /// Example: {"kind":"delete","rowIndex":3} parses as a delete of row 3. Unused index slots hold
    /// -1.
    /// </summary>
    private static bool TryParseMutation(
        JObject value,
        ActivityPairedTransformerDefinition definition,
        out ParsedActivityPairedTransformerMutation? mutation)
    {
        mutation = null;
        if (value["kind"]?.Type != JTokenType.String)
        {
            return false;
        }

        string kind = value["kind"]!.Value<string>() ?? string.Empty;
        if (string.Equals(kind, "add", StringComparison.Ordinal) &&
            HasExactProperties(
                value,
                new HashSet<string>(
                    ["kind", "gapIndex", definition.OpenerPayloadProperty, definition.CloserPayloadProperty],
                    StringComparer.Ordinal)) &&
            TryReadInt32(value["gapIndex"], out int gapIndex) &&
            value[definition.OpenerPayloadProperty] is JObject addedOpener &&
            value[definition.CloserPayloadProperty] is JObject addedCloser)
        {
            mutation = new ParsedActivityPairedTransformerMutation(
                ActivityPairedTransformerMutationKind.Add,
                gapIndex,
                -1,
                (JObject)addedOpener.DeepClone(),
                (JObject)addedCloser.DeepClone(),
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "edit", StringComparison.Ordinal) &&
            HasExactProperties(
                value,
                new HashSet<string>(["kind", "rowIndex", definition.OpenerPayloadProperty], StringComparer.Ordinal)) &&
            TryReadInt32(value["rowIndex"], out int editedRowIndex) &&
            value[definition.OpenerPayloadProperty] is JObject editedOpener)
        {
            mutation = new ParsedActivityPairedTransformerMutation(
                ActivityPairedTransformerMutationKind.Edit,
                editedRowIndex,
                -1,
                (JObject)editedOpener.DeepClone(),
                null,
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "delete", StringComparison.Ordinal) &&
            HasExactProperties(
                value,
                new HashSet<string>(["kind", "rowIndex"], StringComparer.Ordinal)) &&
            TryReadInt32(value["rowIndex"], out int deletedRowIndex))
        {
            mutation = new ParsedActivityPairedTransformerMutation(
                ActivityPairedTransformerMutationKind.Delete,
                deletedRowIndex,
                -1,
                null,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "move", StringComparison.Ordinal) &&
            HasExactProperties(
                value,
                new HashSet<string>(["kind", "rowIndex", "targetGapIndex"], StringComparer.Ordinal)) &&
            TryReadInt32(value["rowIndex"], out int movedRowIndex) &&
            TryReadInt32(value["targetGapIndex"], out int targetGapIndex))
        {
            mutation = new ParsedActivityPairedTransformerMutation(
                ActivityPairedTransformerMutationKind.Move,
                movedRowIndex,
                targetGapIndex,
                null,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        return false;
    }

    /// <summary>
    /// The string is split at its first comma. The trimmed type name must match exactly, and the
    /// rest must parse as an assembly name whose simple name matches WorkflowAssembly ignoring
    /// case. A value without a comma, or with an unparseable assembly part, is not a match.
    /// </summary>
    private static bool IsExactWorkflowType(JToken? typeToken, string expectedTypeName)
    {
        if (typeToken is null || typeToken.Type != JTokenType.String)
        {
            return false;
        }

        string value = typeToken.Value<string>() ?? string.Empty;
        int comma = value.IndexOf(',');
        if (comma < 0 ||
            !string.Equals(value[..comma].Trim(), expectedTypeName, StringComparison.Ordinal))
        {
            return false;
        }

        string assemblyName = value[(comma + 1)..].Trim();
        try
        {
            var parsed = new System.Reflection.AssemblyName(assemblyName);
            return string.Equals(parsed.Name, WorkflowAssembly, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or System.IO.FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// Key names within one JObject are unique, so an equal count with every key in the set means
    /// the object has exactly that set.
    /// </summary>
    private static bool HasExactProperties(JObject value, IReadOnlySet<string> propertyNames)
    {
        return value.Properties().Count() == propertyNames.Count &&
               value.Properties().All(property => propertyNames.Contains(property.Name));
    }

    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return TryReadGuid(token, out value) && value != Guid.Empty;
    }

    /// <summary>
    /// Only string tokens are read; Guid.TryParse accepts its usual text forms.
    /// </summary>
    private static bool TryReadGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return token is not null &&
               token.Type == JTokenType.String &&
               Guid.TryParse(token.Value<string>(), out value);
    }

    /// <summary>
    /// Only JSON integer tokens qualify, so 1.0 or "1" fail, and integers outside the int range
    /// fail through the caught exceptions.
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

    private static bool TryValidateOptionalInteger(JToken? value, int minimum, int maximum)
    {
        return value is null ||
               TryReadInt32(value, out int integer) &&
               integer >= minimum &&
               integer <= maximum;
    }

    private static bool TryValidateOptionalBoolean(JToken? value)
    {
        return value is null || value.Type == JTokenType.Boolean;
    }

    /// <summary>
    /// An explicit JSON null counts as a present scalar, while objects and arrays are refused.
    /// </summary>
    private static bool TryValidateOptionalScalar(JToken? value)
    {
        return value is null ||
               value.Type is JTokenType.String or JTokenType.Integer or JTokenType.Float or JTokenType.Boolean or JTokenType.Null;
    }

    /// <summary>
    /// Strings give their raw text; other scalars give compact JSON, such as "5", "true" or "null".
    /// </summary>
    private static string GetScalarText(JToken value)
    {
        return value.Type == JTokenType.String
            ? value.Value<string>() ?? string.Empty
            : value.ToString(Formatting.None);
    }

    private static bool TryValidateOptionalNamespaceObject(JToken? value)
    {
        return value is null || TryValidateNamespaceObject(value);
    }

    /// <summary>
    /// An empty object passes. Any value that is not an object, or any non-string namespace value,
    /// fails.
    /// </summary>
    private static bool TryValidateNamespaceObject(JToken value)
    {
        return value is JObject namespaces &&
               namespaces.Properties().All(property => property.Value.Type == JTokenType.String);
    }

    /// <summary>
    /// History description for the change set, chosen by mutation kind; for example, a Conditional
    /// move reads "Move Conditional block".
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
            _ => $"Mutate {definition.DisplayName} block",
        };
    }

    /// <summary>
    /// Rejections never carry a change set or state; only the diagnostic explains the failure.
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
    /// Codes are prefixed with the family's diagnostic name, giving codes such as
    /// "command.{name}.preimage.stale". Error severity is used for every code built here, including
    /// ready and noChange.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        ActivityPairedTransformerDefinition definition,
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
    {
        return new WorkflowDiagnostic(
            $"command.{definition.DiagnosticName}.{code}",
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId: settingId,
            jsonPointer: jsonPointer,
            source: "Command");
    }
}
