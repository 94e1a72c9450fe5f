/*
 * Validates and applies one edit to the list of transformer actions that a logical workflow
 * activity keeps in its private transformer host: add a Custom Transformer, delete or move one, or
 * edit one of its parameters. TryReadPublicPayload checks the shape of an incoming JSON payload
 * and packs it into a command. Build parses the command's expected actions and mutation, resolves
 * the activity and its host, and rejects the command if the saved list no longer equals the
 * expected list. TryApplyMutation then computes the new list on a clone, and Build writes that
 * list into a cloned document, creating the host if needed. Build then diffs the result into a
 * change set, replays that change set atomically and accepts it only if the replay reproduces the
 * expected state exactly. New actions and parameters must have exact canonical shapes and, unless
 * historical replay is allowed, must equal the matching entry in the approved catalog.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IntegrationHost.WorkflowDesigner.Core.Commands;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Builds one exact, top-level Custom Transformer mutation for a logical activity.
/// Historical document values are preserved; typed command/catalog values are added.
/// </summary>
internal static class ActivityCustomTransformerMutationSemantics
{
    /// <summary>
    /// Type name, the part of a "$type" value before its first comma, that marks a row as a Custom
    /// Transformer action; IsExactWorkflowType compares it ordinally after trimming.
    /// </summary>
    private const string CustomTransformerType =
        "DravaZo.Functions.Settings.CustomTransformerAction";
    /// <summary>
    /// Type name that every parameter object checked by IsExactParameterTransformer must carry
    /// before the comma of its "$type" value.
    /// </summary>
    private const string ParameterTransformerType =
        "DravaZo.Functions.Settings.CreateParameterTransformerAction";
    /// <summary>
    /// Simple assembly name required after the comma of both "$type" values; it is compared
    /// ignoring case, so version, culture or key suffixes after it do not matter.
    /// </summary>
    private const string WorkflowAssembly = "DravaZoWorkflow";

    // Parameter properties that a parameter edit may change.
    private static readonly HashSet<string> EditableParameterProperties =
        new(new[] { "FromPath", "FromSetting", "FromDirection", "FromType", "FromNamespaces" }, StringComparer.Ordinal);

    /// <summary>
    /// Exact property set of a newly added parameter and of a declared missing default;
    /// HasExactProperties rejects both a missing name and any extra name.
    /// </summary>
    private static readonly string[] RequiredNewParameterProperties =
    {
        "$type",
        "ParameterName",
        "ParameterDescription",
        "IsRequired",
        "FromPath",
        "FromSetting",
        "FromDirection",
        "FromType",
        "FromNamespaces"
    };

    /// <summary>
    /// Exact top-level property set of an added action wrapper; TryValidateNewCustomTransformer
    /// also requires "Parameters" to be an object rather than an array.
    /// </summary>
    private static readonly string[] RequiredNewWrapperProperties =
    {
        "$type",
        "CustomTransformerTypeName",
        "CustomTransformerName",
        "Parameters"
    };

    /// <summary>
    /// Accepts a payload only when it has exactly these four properties, two non-empty GUID
    /// strings, an array made only of objects, and a mutation object that TryParseMutation accepts.
    /// It then re-serializes the array and the mutation compactly into a command. It does not check
    /// that the two GUIDs differ, or any index range; Build does that later.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken? payloadToken,
        out MutateActivityCustomTransformerV1 command)
    {
        // Placeholder so the out value is always assigned; on a false return it holds empty GUIDs
        // with "[]" and "{}", so callers must test the return value before using it.
        command = new MutateActivityCustomTransformerV1(Guid.Empty, Guid.Empty, "[]", "{}");
        if (payloadToken is not JObject payload
            || !HasExactProperties(
                payload,
                "activitySettingId",
                "transformerHostSettingId",
                "expectedActions",
                "mutation")
            || !TryReadNonEmptyGuid(payload["activitySettingId"], out var activityId)
            || !TryReadNonEmptyGuid(payload["transformerHostSettingId"], out var hostId)
            || payload["expectedActions"] is not JArray expectedActions
            || expectedActions.Any(action => action is not JObject)
            || payload["mutation"] is not JObject mutation
            || !TryParseMutation(mutation, out _))
        {
            return false;
        }

        // Formatting.None yields compact JSON strings, which Build parses again through
        // TryParseActions and TryParseMutation.
        command = new MutateActivityCustomTransformerV1(
            activityId,
            hostId,
            expectedActions.ToString(Formatting.None),
            mutation.ToString(Formatting.None));
        return true;
    }

    /// <summary>
    /// Runs the cheap checks on the command first, then the document lookups, then the
    /// stale-preimage check, then the mutation, and last an exact replay of the built change set.
    /// The result status is Rejected with a diagnostic, NoChange, or Ready with the change set and
    /// the replayed state. Build itself writes only to deep clones of the document and editor
    /// state.
    /// </summary>
    internal static ActivityCustomTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityCustomTransformerV1 command,
        IReadOnlyDictionary<string, string> approvedCatalogActions,
        bool allowHistoricalCatalogReplay = false)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(approvedCatalogActions);

        // Each mutation is its own history item, so any group ID is refused; from here on
        // historyGroupId is always null, including when it is stored in the change set.
        if (historyGroupId is not null)
        {
            return Rejected(
                "command.customTransformer.group.invalid",
                "A Custom Transformer mutation is one discrete history item and cannot join a history group.",
                command.ActivitySettingId);
        }

        // The activity and its transformer host are separate settings; a shared or empty ID could
        // not locate both of them.
        if (command.ActivitySettingId == Guid.Empty
            || command.TransformerHostSettingId == Guid.Empty
            || command.ActivitySettingId == command.TransformerHostSettingId)
        {
            return Rejected(
                "command.customTransformer.identity.invalid",
                "The activity and transformer host must have distinct, non-empty setting IDs.",
                command.ActivitySettingId);
        }

        // The parsed array becomes the preimage that is compared below with the host's live
        // Transformers array.
        if (!TryParseActions(command.ExpectedActionsJson, out var currentActions))
        {
            return Rejected(
                "command.customTransformer.preimage.invalid",
                "ExpectedActionsJson must contain one JSON array whose entries are all objects.",
                command.TransformerHostSettingId);
        }

        // The null test repeats the parser's guarantee, since TryParseMutation sets mutation
        // whenever it returns true.
        if (!TryParseMutation(command.MutationJson, out var mutation) || mutation is null)
        {
            return Rejected(
                "command.customTransformer.mutation.invalid",
                "MutationJson must contain exactly one supported Custom Transformer add, editParameter, delete, or move operation.",
                command.TransformerHostSettingId);
        }

        // Activity templates are excluded, so only a concrete logical activity can own the host;
        // the resolver's own diagnostic is passed on unchanged.
        var activity = state.Projection.TryResolveLogicalActivity(
            command.ActivitySettingId,
            includeActivityTemplates: false,
            out var activityEntry,
            out var activityDiagnostic);
        if (!activity || activityEntry is null)
        {
            return new ActivityCustomTransformerMutationBuildResult(
                ActivityCustomTransformerMutationBuildStatus.Rejected,
                diagnostic: activityDiagnostic);
        }

        if (state.Document["WorkflowPattern"] is not JArray pattern)
        {
            return Rejected(
                "command.customTransformer.document.invalid",
                "WorkflowPattern must be an array.",
                command.ActivitySettingId,
                "/WorkflowPattern");
        }

        // Host lookup is shared with the mapping mutation code; it reports the host's pattern
        // index, the host object, its kind, and whether the host still has to be created.
        var hostResolved = ActivityMappingMutationSemantics
            .TryResolvePrivateActivityTransformerHost(
                pattern,
                activityEntry,
                command.TransformerHostSettingId,
                out var hostContext,
                out var hostDiagnostic);
        if (!hostResolved || hostContext is null)
        {
            // Shared diagnostics mention mappings, so their code and message are rewritten into
            // Custom Transformer wording before they reach the caller.
            return Rejected(
                TranslateSharedCode(hostDiagnostic.Code),
                TranslateSharedMessage(hostDiagnostic.Message),
                hostDiagnostic.SettingId,
                hostDiagnostic.JsonPointer);
        }

        // Hosts of the ReceiverWorkflowVariables kind accept delete, move and parameter edits on
        // existing rows but no adds.
        if (hostContext.Kind == ActivityTransformerHostKind.ReceiverWorkflowVariables
            && mutation.Kind == ActivityCustomTransformerMutationKind.Add)
        {
            return Rejected(
                "command.customTransformer.receiverWorkflowVariables.add.unavailable",
                "Goal 6 preserves existing Custom Transformer rows but does not create them in Receiver Workflow Variables.",
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }

        var hostIndex = hostContext.HostIndex;
        var host = hostContext.Host;
        var createHost = hostContext.CreateHost;

        // With no host there is no row to delete, move or edit, so only an add may create the
        // host.
        if (createHost && mutation.Kind != ActivityCustomTransformerMutationKind.Add)
        {
            return Rejected(
                "command.customTransformer.host.create.invalid",
                "A missing transformer host can be created only by adding one Custom Transformer action.",
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }

        // When the host is to be created, the current list is empty, which means the command's
        // expected actions must be "[]" to pass the next check.
        var currentTransformers = createHost
            ? new JArray()
            : (JArray)host["Transformers"]!;
        // Optimistic concurrency: any difference between the live list and the list the client
        // prepared against rejects the command, with a pointer to the activity when no host exists
        // yet and to the host's Transformers array otherwise.
        if (!JToken.DeepEquals(currentTransformers, currentActions))
        {
            return Rejected(
                "command.customTransformer.preimage.stale",
                "The transformer actions changed after this Custom Transformer mutation was prepared.",
                command.TransformerHostSettingId,
                createHost
                    ? activityEntry.JsonPointer
                    : $"/WorkflowPattern/{hostIndex}/Transformers");
        }

        // TryApplyMutation validates against currentTransformers and writes only into its own
        // clone, returned as desiredTransformers.
        if (!TryApplyMutation(
                currentTransformers,
                mutation,
                command.ActivitySettingId,
                state,
                activityEntry,
                approvedCatalogActions,
                allowHistoricalCatalogReplay,
                out var desiredTransformers,
                out var description,
                out var noChange,
                out var mutationDiagnostic))
        {
            return new ActivityCustomTransformerMutationBuildResult(
                ActivityCustomTransformerMutationBuildStatus.Rejected,
                diagnostic: mutationDiagnostic);
        }

        // NoChange arises only from a move to the row's own position or from an edit whose merged
        // parameter equals the saved one; no change set is built then.
        if (noChange)
        {
            return new ActivityCustomTransformerMutationBuildResult(
                ActivityCustomTransformerMutationBuildStatus.NoChange,
                diagnostic: Diagnostic(
                    "command.customTransformer.noChange",
                    string.Empty,
                    command.ActivitySettingId,
                    createHost
                        ? activityEntry.JsonPointer
                        : $"/WorkflowPattern/{hostIndex}/Transformers"));
        }

        // Cloning, diffing and applying can throw JSON, argument or invalid-operation exceptions;
        // the catch below turns these into a Rejected result.
        try
        {
            // Both trees are cloned so that the expected state is built without touching the state
            // that was passed in.
            var nextDocument = (JObject)state.Document.DeepClone();
            var nextEditorState = (JObject)state.EditorState.DeepClone();
            var nextPattern = (JArray)nextDocument["WorkflowPattern"]!;
            // The activity's own setting in the cloned document; it is written only when a host is
            // created.
            var setting = WorkflowTemplateTextSemantics.GetPatternSetting(
                nextDocument,
                activityEntry.PatternIndex);

            if (createHost)
            {
                // The new host is appended to the end of the pattern, stamped with the document
                // version read from the original pattern, and filled with the desired list.
                nextPattern.Add(
                    ActivityMappingMutationSemantics.CreatePrivateActivityTransformerHost(
                        command.TransformerHostSettingId,
                        ActivityMappingMutationSemantics.GetWorkflowDocumentVersion(pattern),
                        desiredTransformers));
                // Links the activity to its new host by storing the host's setting ID as a string
                // in the activity's Transformers property.
                setting["Transformers"] = command.TransformerHostSettingId.ToString();
            }
            else
            {
                ((JObject)nextPattern[hostIndex]!)["Transformers"] =
                    desiredTransformers.DeepClone();
            }

            // The expected state is built through Create, the same path the replayed state takes
            // below, so the two states can be compared on equal terms.
            var expected = WorkflowDocumentState.Create(nextDocument, nextEditorState);
            // Diffs the original state against the expected state to get forward operations,
            // inverse operations, and the affected IDs and pointers.
            var update = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                description,
                document: state.Document,
                editorState: state.EditorState,
                nextDocument: expected.Document,
                nextEditorState: expected.EditorState);

            var applyFailure = string.Empty;
            JObject? replayDocument = null;
            JObject? replayEditorState = null;
            // An empty forward list fails here, because every no-change case already returned
            // above; the && short-circuits, so applyFailure stays empty and the generic message is
            // used.
            var canApply = update.ForwardOperations.Count > 0
                && WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    update.ForwardOperations,
                    out replayDocument,
                    out replayEditorState,
                    out applyFailure);
            if (!canApply)
            {
                return Rejected(
                    "command.customTransformer.changeSet.invalid",
                    string.IsNullOrWhiteSpace(applyFailure)
                        ? "The Custom Transformer mutation did not produce an exact change set."
                        : applyFailure,
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            var replayedState = WorkflowDocumentState.Create(
                replayDocument!,
                replayEditorState!);
            // The forward operations alone must reproduce both the expected document and the
            // expected editor state, or the change set is not accepted.
            if (!JToken.DeepEquals(replayedState.Document, expected.Document)
                || !JToken.DeepEquals(replayedState.EditorState, expected.EditorState))
            {
                return Rejected(
                    "command.customTransformer.replay.mismatch",
                    "The Custom Transformer mutation could not reproduce its requested state exactly.",
                    command.ActivitySettingId,
                    activityEntry.JsonPointer);
            }

            // The stored payload uses the same four properties that TryReadPublicPayload accepts,
            // with GUIDs written as strings, so a saved command can be read back through that
            // method.
            var publicPayload = CreatePublicPayload(command, currentActions, mutation.Payload);
            var changeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                publicPayload.ToString(Formatting.None),
                description,
                historyGroupId,
                update.ForwardOperations,
                update.InverseOperations,
                update.AffectedSettingIds,
                update.AffectedJsonPointers);

            return new ActivityCustomTransformerMutationBuildResult(
                ActivityCustomTransformerMutationBuildStatus.Ready,
                changeSet,
                replayedState,
                Diagnostic(
                    "command.customTransformer.ready",
                    string.Empty,
                    command.ActivitySettingId,
                    activityEntry.JsonPointer));
        }
        catch (Exception exception) when (
            exception is JsonException
            or ArgumentException
            or InvalidOperationException)
        {
            return Rejected(
                "command.customTransformer.change.invalid",
                exception.Message,
                command.ActivitySettingId,
                activityEntry.JsonPointer);
        }
    }

    /// <summary>
    /// Checks the mutation against the original list and writes the result into a deep clone of it.
    /// It returns false with a specific diagnostic, or true with the desired list, a history
    /// description taken from the mutation kind, and a flag for an unchanged result.
    /// </summary>
    private static bool TryApplyMutation(
        JArray currentActions,
        ParsedActivityCustomTransformerMutation mutation,
        Guid activitySettingId,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        IReadOnlyDictionary<string, string> approvedCatalogActions,
        bool allowHistoricalCatalogReplay,
        out JArray desiredActions,
        out string description,
        out bool noChange,
        out WorkflowDiagnostic diagnostic)
    {
        desiredActions = (JArray)currentActions.DeepClone();
        description = GetDescription(mutation.Kind);
        noChange = false;
        // Placeholder diagnostic; on success Build does not read it, and each failure path
        // replaces it.
        diagnostic = Diagnostic(
            "command.customTransformer.mutation.valid",
            string.Empty,
            null);

        switch (mutation.Kind)
        {
            case ActivityCustomTransformerMutationKind.Add:
                // Insertion gaps run from 0 to Count inclusive. For a list of 3 rows, gap 0
                // inserts before the first row and gap 3 appends after the last.
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        "command.customTransformer.add.gap.invalid",
                        "The Custom Transformer insertion gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }

                var addError = string.Empty;
                // The parser always sets CustomTransformer for an add, so the null branch only
                // guards the call; the shape and catalog rules live in
                // TryValidateNewCustomTransformer.
                if (mutation.CustomTransformer is null
                    || !TryValidateNewCustomTransformer(
                        mutation.CustomTransformer,
                        approvedCatalogActions,
                        allowHistoricalCatalogReplay,
                        out addError))
                {
                    diagnostic = Diagnostic(
                        "command.customTransformer.add.value.invalid",
                        mutation.CustomTransformer is null
                            ? "A Custom Transformer add requires one catalog-derived action object."
                            : addError,
                        activitySettingId);
                    return false;
                }

                // A clone is inserted so that the desired list does not share nodes with the
                // parsed mutation, whose payload is stored separately.
                desiredActions.Insert(mutation.RowIndex, mutation.CustomTransformer.DeepClone());
                return true;

            case ActivityCustomTransformerMutationKind.Delete:
                // The row must be in range and must be an exact Custom Transformer; rows of any
                // other action type cannot be deleted through this command.
                if (!TryGetCustomTransformerAt(
                        currentActions,
                        mutation.RowIndex,
                        out _,
                        out var deleteError))
                {
                    diagnostic = Diagnostic(
                        "command.customTransformer.delete.row.invalid",
                        deleteError,
                        activitySettingId);
                    return false;
                }

                desiredActions.RemoveAt(mutation.RowIndex);
                return true;

            case ActivityCustomTransformerMutationKind.Move:
                if (!TryGetCustomTransformerAt(
                        currentActions,
                        mutation.RowIndex,
                        out _,
                        out var moveError))
                {
                    diagnostic = Diagnostic(
                        "command.customTransformer.move.row.invalid",
                        moveError,
                        activitySettingId);
                    return false;
                }

                // A destination gap uses the same 0 to Count range as an add gap, measured on the
                // list before the row is removed.
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic(
                        "command.customTransformer.move.gap.invalid",
                        "The Custom Transformer destination gap is outside the current transformer action list.",
                        activitySettingId);
                    return false;
                }

                // Removing the source first shifts later gaps down by one. For rows [A,B,C,D],
                // moving row 1 (B) to gap 3 leaves [A,C,D], gives destination 3-1=2, and produces
                // [A,C,B,D].
                var source = desiredActions[mutation.RowIndex];
                desiredActions.RemoveAt(mutation.RowIndex);
                var destination = mutation.TargetGapIndex > mutation.RowIndex
                    ? mutation.TargetGapIndex - 1
                    : mutation.TargetGapIndex;
                desiredActions.Insert(destination, source);
                // Gap equal to the row and gap equal to the row plus one both leave the row where
                // it was; for row 1, gaps 1 and 2 both give destination 1, so the move is reported
                // as NoChange.
                noChange = destination == mutation.RowIndex;
                return true;

            case ActivityCustomTransformerMutationKind.EditParameter:
                // The row must be an in-range Custom Transformer; currentAction is the saved
                // object itself and is only read here.
                if (!TryGetCustomTransformerAt(
                        currentActions,
                        mutation.RowIndex,
                        out var currentAction,
                        out var customTransformerError)
                    || currentAction is null)
                {
                    diagnostic = Diagnostic(
                        "command.customTransformer.editParameter.row.invalid",
                        customTransformerError,
                        activitySettingId);
                    return false;
                }

                if (mutation.ParameterLocator is null
                    || mutation.ExpectedParameter is null
                    || mutation.ReplacementParameter is null)
                {
                    diagnostic = Diagnostic(
                        "command.customTransformer.editParameter.value.invalid",
                        "A Custom Transformer parameter edit requires an exact locator, expected parameter, and replacement parameter.",
                        activitySettingId);
                    return false;
                }

                // With CreateIfMissing the declared default must still be absent and becomes the
                // current parameter; otherwise the locator must find an existing saved parameter.
                // In the create case the comparison with ExpectedParameter that follows passes by
                // construction.
                if (!(mutation.CreateIfMissing
                        ? TryGetDeclaredMissingParameter(
                            currentAction,
                            mutation.ParameterLocator,
                            mutation.ExpectedParameter,
                            approvedCatalogActions,
                            allowHistoricalCatalogReplay,
                            out var currentParameter,
                            out var locationError)
                        : TryGetParameter(
                            currentAction,
                            mutation.ParameterLocator,
                            out currentParameter,
                            out locationError))
                    || currentParameter is null)
                {
                    diagnostic = Diagnostic(
                        "command.customTransformer.editParameter.target.invalid",
                        locationError,
                        activitySettingId);
                    return false;
                }

                // Stale check on the single parameter: the client's expected copy must equal the
                // saved one exactly.
                if (!JToken.DeepEquals(currentParameter, mutation.ExpectedParameter))
                {
                    diagnostic = Diagnostic(
                        "command.customTransformer.editParameter.preimage.stale",
                        "The saved Custom Transformer parameter changed after this edit was prepared.",
                        activitySettingId);
                    return false;
                }

                // Allows only source-property edits and checks their types and ranges; a changed
                // source identity is also checked against the activity.
                if (!TryValidateEditedParameter(
                        currentParameter,
                        mutation.ReplacementParameter,
                        state,
                        activityEntry,
                        out var editError))
                {
                    diagnostic = Diagnostic(
                        "command.customTransformer.editParameter.value.invalid",
                        editError,
                        activitySettingId);
                    return false;
                }

                // The merged value keeps every non-editable property of the current parameter and
                // takes only the editable values from the replacement.
                var mergedParameter = MergeEditableParameterProperties(
                    currentParameter,
                    mutation.ReplacementParameter);
                // A created parameter is always written even if the merge leaves it unchanged,
                // because it did not exist in the saved row before.
                noChange = !mutation.CreateIfMissing && JToken.DeepEquals(currentParameter, mergedParameter);
                if (noChange)
                {
                    return true;
                }

                var replaceError = string.Empty;
                // desiredActions is a deep clone of currentActions, so the same index holds the
                // clone of the row that was validated above.
                var actionObject = desiredActions[mutation.RowIndex] as JObject;
                if (actionObject is null
                    || !TryReplaceParameter(
                        actionObject,
                        mutation.ParameterLocator,
                        mergedParameter,
                        out replaceError,
                        mutation.CreateIfMissing))
                {
                    diagnostic = Diagnostic(
                        "command.customTransformer.editParameter.target.invalid",
                        replaceError,
                        activitySettingId);
                    return false;
                }

                return true;
        }

        // Reached only for a kind that the switch does not handle; each handled case returns on
        // its own.
        diagnostic = Diagnostic(
            "command.customTransformer.mutation.unsupported",
            "The Custom Transformer mutation kind is unsupported.",
            activitySettingId);
        return false;
    }

    /// <summary>
    /// Checks the type, the exact wrapper fields, trimmed non-blank names and every parameter
    /// first. Unless historical replay is allowed, the wrapper must then equal the approved catalog
    /// entry stored under its CustomTransformerTypeName.
    /// </summary>
    private static bool TryValidateNewCustomTransformer(
        JObject wrapper,
        IReadOnlyDictionary<string, string> approvedCatalogActions,
        bool allowHistoricalCatalogReplay,
        out string error)
    {
        error = string.Empty;
        if (!IsCustomTransformer(wrapper))
        {
            error = "A Custom Transformer add must contain the exact CustomTransformerAction type and DravaZoWorkflow assembly.";
            return false;
        }

        if (!HasExactProperties(wrapper, RequiredNewWrapperProperties))
        {
            error = "A catalog-derived Custom Transformer must contain exactly its canonical wrapper fields.";
            return false;
        }

        // The trimmed type name is also the key used for the catalog lookup below.
        if (!TryGetTrimmedNonEmptyString(wrapper["CustomTransformerTypeName"], out var catalogName))
        {
            error = "A catalog-derived Custom Transformer must record a nonblank, trimmed CustomTransformerTypeName.";
            return false;
        }

        if (!TryGetTrimmedNonEmptyString(wrapper["CustomTransformerName"], out _))
        {
            error = "A catalog-derived Custom Transformer must record a nonblank, trimmed CustomTransformerName.";
            return false;
        }

        // Each entry needs a non-blank key and an object value that passes the new-parameter rules
        // with that key; an empty Parameters object passes. An error set by
        // TryValidateNewParameter is kept, and the generic message is used only when none was set.
        if (wrapper["Parameters"] is JObject parameters)
        {
            foreach (var property in parameters)
            {
                if (string.IsNullOrWhiteSpace(property.Key)
                    || property.Value is not JObject parameter
                    || !TryValidateNewParameter(parameter, property.Key, out error))
                {
                    if (string.IsNullOrWhiteSpace(error))
                    {
                        error = "A catalog-derived Custom Transformer Parameters object must contain only named parameter objects.";
                    }

                    return false;
                }
            }
        }
        else
        {
            error = "A newly catalog-derived Custom Transformer must contain its canonical Parameters object.";
            return false;
        }

        if (allowHistoricalCatalogReplay)
        {
            // Historical add operations must remain replayable after their
            // package/catalog entry is later upgraded. Their own shape checks
            // above still prevent arbitrary transformer values.
            return true;
        }

        // The catalog value is a JSON string that must parse to an object equal to the entire
        // wrapper, parameters included; a missing key or unparseable JSON also rejects the add.
        if (!approvedCatalogActions.TryGetValue(catalogName, out var approvedJson)
            || !TryParseObject(approvedJson, out var approved)
            || approved is null
            || !JToken.DeepEquals(wrapper, approved))
        {
            error = "A Custom Transformer add must exactly match one action authorized by the current server extension catalog.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A new parameter must carry fixed starting values: an empty FromSetting GUID, FromDirection
    /// 2, FromType 7 and an empty FromNamespaces object. A null expectedDictionaryKey, used for
    /// array locators, skips the check that the key matches ParameterName.
    /// </summary>
    private static bool TryValidateNewParameter(
        JObject parameter,
        string? expectedDictionaryKey,
        out string error)
    {
        error = string.Empty;
        if (!IsExactParameterTransformer(parameter))
        {
            error = "Every newly catalog-derived parameter must use the exact CreateParameterTransformerAction type and DravaZoWorkflow assembly.";
            return false;
        }

        if (!HasExactProperties(parameter, RequiredNewParameterProperties))
        {
            error = "A newly catalog-derived parameter must contain exactly its canonical saved fields.";
            return false;
        }

        if (!TryGetTrimmedNonEmptyString(parameter["ParameterName"], out var parameterName))
        {
            error = "A newly catalog-derived parameter must record a nonblank, trimmed ParameterName.";
            return false;
        }

        if (expectedDictionaryKey is not null
            && !string.Equals(expectedDictionaryKey, parameterName, StringComparison.Ordinal))
        {
            error = "A newly catalog-derived parameter dictionary key must exactly match its ParameterName.";
            return false;
        }

        // The property pattern fails both when the property is missing and when it has another
        // JSON type.
        if (parameter["ParameterDescription"] is not { Type: JTokenType.String })
        {
            error = "A newly catalog-derived ParameterDescription must be a string.";
            return false;
        }

        if (parameter["IsRequired"] is not { Type: JTokenType.Boolean })
        {
            error = "A newly catalog-derived IsRequired value must be Boolean.";
            return false;
        }

        if (parameter["FromPath"] is not { Type: JTokenType.String })
        {
            error = "A newly catalog-derived parameter must record its declared FromPath default as a string.";
            return false;
        }

        // FromSetting must be a GUID string and must equal the empty GUID; a non-string token
        // fails TryReadGuid.
        if (!TryReadGuid(parameter["FromSetting"], out var fromSettingId)
            || fromSettingId != Guid.Empty)
        {
            error = "A newly catalog-derived parameter must start with an empty FromSetting GUID.";
            return false;
        }

        if (!TryReadInt32(parameter["FromDirection"], out var fromDirection)
            || fromDirection != 2)
        {
            error = "A newly catalog-derived parameter must use variable FromDirection 2.";
            return false;
        }

        if (!TryReadInt32(parameter["FromType"], out var fromType)
            || fromType != 7)
        {
            error = "A newly catalog-derived parameter must use canonical TextWithVariables FromType 7.";
            return false;
        }

        if (parameter["FromNamespaces"] is not JObject namespaces || namespaces.Count != 0)
        {
            error = "A newly catalog-derived parameter must start with an empty FromNamespaces object.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks the union of property names from both objects. A name whose value is present in both
    /// and equal is skipped; any other name must be editable, must still be present in the
    /// replacement, and must pass its own type and range check. If FromSetting, FromDirection or
    /// FromType changed, the shared source-identity check also runs on the whole replacement.
    /// </summary>
    private static bool TryValidateEditedParameter(
        JObject current,
        JObject replacement,
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        out string error)
    {
        error = string.Empty;
        if (!IsExactParameterTransformer(current) || !IsExactParameterTransformer(replacement))
        {
            error = "A Custom Transformer parameter edit requires the exact CreateParameterTransformerAction type and DravaZoWorkflow assembly.";
            return false;
        }

        // A saved IsRequired may be absent, but when present it must be Boolean before any edit is
        // allowed.
        if (current["IsRequired"] is { } currentIsRequired
            && currentIsRequired.Type != JTokenType.Boolean)
        {
            error = "The saved Custom Transformer parameter IsRequired value must be Boolean before its source can be edited.";
            return false;
        }

        // The union lets the loop see added and removed properties as well as changed ones.
        var propertyNames = new HashSet<string>(current.Properties().Select(property => property.Name), StringComparer.Ordinal);
        propertyNames.UnionWith(replacement.Properties().Select(property => property.Name));
        var sourceChanged = false;
        foreach (var propertyName in propertyNames)
        {
            var oldValue = current[propertyName];
            var newValue = replacement[propertyName];
            if (oldValue is not null && newValue is not null && JToken.DeepEquals(oldValue, newValue))
            {
                continue;
            }

            // Any change to a non-editable property, such as ParameterName or IsRequired, rejects
            // the whole edit.
            if (!EditableParameterProperties.Contains(propertyName))
            {
                error = $"A Custom Transformer parameter edit cannot alter, add, or remove the preserved property '{propertyName}'.";
                return false;
            }

            // Here the name is editable but appears only in the current parameter, so the edit
            // would remove it.
            if (newValue is null)
            {
                error = $"A Custom Transformer parameter edit cannot remove source property '{propertyName}'; set its explicit value instead.";
                return false;
            }

            if (!TryValidateEditableParameterProperty(propertyName, newValue, out error))
            {
                return false;
            }

            // Changes to FromPath and FromNamespaces alone do not trigger the source-identity
            // check.
            sourceChanged |= propertyName is "FromSetting" or "FromDirection" or "FromType";
        }

        if (sourceChanged
            && !ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                replacement,
                state,
                activityEntry,
                out error))
        {
            // The shared validator words its messages for mappings; they are rewritten for Custom
            // Transformers.
            error = TranslateSharedMessage(error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Per-property rules: FromPath is a string, FromSetting a GUID string, FromDirection an
    /// integer from 0 to 2, FromType an integer from 0 to 16, and FromNamespaces an object of
    /// string values. The default branch cannot be reached from TryValidateEditedParameter, which
    /// passes only editable names.
    /// </summary>
    private static bool TryValidateEditableParameterProperty(
        string propertyName,
        JToken value,
        out string error)
    {
        error = string.Empty;
        switch (propertyName)
        {
            case "FromPath":
                if (value.Type != JTokenType.String)
                {
                    error = "Custom Transformer parameter FromPath must be a string.";
                    return false;
                }

                return true;

            case "FromSetting":
                if (!TryReadGuid(value, out _))
                {
                    error = "Custom Transformer parameter FromSetting must be a GUID string.";
                    return false;
                }

                return true;

            case "FromDirection":
                return TryValidateIntegerRange(value, 0, 2, propertyName, out error);

            case "FromType":
                return TryValidateIntegerRange(value, 0, 16, propertyName, out error);

            case "FromNamespaces":
                if (!TryValidateNamespaceObject(value))
                {
                    error = "Custom Transformer parameter FromNamespaces must be an object containing only string values.";
                    return false;
                }

                return true;

            default:
                error = $"Custom Transformer parameter property '{propertyName}' is not editable by this command.";
                return false;
        }
    }

    /// <summary>
    /// Starts from a clone of the current parameter and copies each editable replacement value that
    /// is absent or different, so the current object is never modified.
    /// </summary>
    private static JObject MergeEditableParameterProperties(
        JObject current,
        JObject replacement)
    {
        var merged = (JObject)current.DeepClone();
        foreach (var replacementProperty in replacement)
        {
            if (!EditableParameterProperties.Contains(replacementProperty.Key))
            {
                // Any future non-editable replacement field must fail transactionally
                // in TryValidateEditedParameter instead of being silently discarded here.
                continue;
            }

            var currentProperty = current[replacementProperty.Key];
            // An editable property missing from the current parameter is added; one that is equal
            // is left as is.
            if (currentProperty is null || !JToken.DeepEquals(currentProperty, replacementProperty.Value))
            {
                merged[replacementProperty.Key] = replacementProperty.Value!.DeepClone();
            }
        }

        return merged;
    }

    /// <summary>
    /// The locator picks either a dictionary entry by its ordinal, case-sensitive key or an array
    /// slot by index. The result is the saved object itself, not a copy.
    /// </summary>
    private static bool TryGetParameter(
        JObject wrapper,
        CustomTransformerParameterLocator locator,
        out JObject? parameter,
        out string error)
    {
        parameter = null;
        error = string.Empty;
        switch (locator.Kind)
        {
            case CustomTransformerParameterContainerKind.Dictionary:
                if (wrapper["Parameters"] is not JObject dictionary)
                {
                    error = "The saved Custom Transformer Parameters value is not the expected dictionary shape.";
                    return false;
                }

                // Property with StringComparison.Ordinal matches the key case-sensitively, so
                // "Url" does not find "url".
                if (dictionary.Property(locator.PropertyName, StringComparison.Ordinal)?.Value
                    is not JObject namedParameter)
                {
                    error = "The exact saved Custom Transformer parameter dictionary property is unavailable.";
                    return false;
                }

                parameter = namedParameter;
                return true;

            case CustomTransformerParameterContainerKind.Array:
                if (wrapper["Parameters"] is not JArray array)
                {
                    error = "The saved Custom Transformer Parameters value is not the expected array shape.";
                    return false;
                }

                // The parser already enforces a non-negative index; this check adds the upper
                // bound and requires the slot to hold an object.
                if (locator.ArrayIndex < 0
                    || locator.ArrayIndex >= array.Count
                    || array[locator.ArrayIndex] is not JObject arrayParameter)
                {
                    error = "The exact saved Custom Transformer parameter array index is unavailable.";
                    return false;
                }

                parameter = arrayParameter;
                return true;

            default:
                error = "The Custom Transformer parameter locator kind is unsupported.";
                return false;
        }
    }

    /// <summary>
    /// Materializes only the declared missing authoring default.
    /// </summary>
    private static bool TryGetDeclaredMissingParameter(
        JObject wrapper,
        CustomTransformerParameterLocator locator,
        JObject declaredDefault,
        IReadOnlyDictionary<string, string> approvedCatalogActions,
        bool allowHistoricalCatalogReplay,
        out JObject? parameter,
        out string error)
    {
        // The declared default must pass the new-parameter rules; for a dictionary locator its
        // ParameterName must also equal the locator's property name.
        parameter = null;
        if (!TryValidateNewParameter(
                declaredDefault,
                locator.Kind == CustomTransformerParameterContainerKind.Dictionary
                    ? locator.PropertyName
                    : null,
                out error))
        {
            return false;
        }

        // Not null here, because TryValidateNewParameter required a trimmed, non-blank string.
        var parameterName = (string?)declaredDefault["ParameterName"];

        var wrapperParametersValue = wrapper["Parameters"];
        // For a dictionary, Parameters may be missing entirely or be an object without the key; a
        // Parameters value of any other type blocks creation. For an array only appending is
        // allowed: with 2 saved parameters, the index must be 2.
        var canMaterializeAtLocator = locator.Kind switch
        {
            CustomTransformerParameterContainerKind.Dictionary =>
                wrapper.Property("Parameters", StringComparison.Ordinal) is null
                || (wrapperParametersValue is JObject dictionaryParameters
                    && dictionaryParameters.Property(locator.PropertyName, StringComparison.Ordinal) is null),
            CustomTransformerParameterContainerKind.Array =>
                wrapperParametersValue is JArray arrayParameters
                && locator.ArrayIndex == arrayParameters.Count,
            _ => false
        };

        // Lists the saved parameter values from either container, so the duplicate check below
        // covers both shapes.
        var existingRows = wrapperParametersValue switch
        {
            JObject dictionary => dictionary.Properties().Select(property => property.Value),
            JArray array => array.AsEnumerable(),
            _ => Enumerable.Empty<JToken>()
        };
        // Besides the slot check, no saved row may already carry the same ParameterName ignoring
        // case; a saved "url" blocks a declared "Url" even when the ordinal key check passed.
        if (!canMaterializeAtLocator
            || existingRows.OfType<JObject>().Any(row =>
                string.Equals(
                    row["ParameterName"] is { Type: JTokenType.String } rowName
                        ? (string?)rowName
                        : null,
                    parameterName,
                    StringComparison.OrdinalIgnoreCase)))
        {
            error = "The declared Custom Transformer parameter must still be absent at its exact insertion location.";
            return false;
        }

        // Outside historical replay, the wrapper's type name must find a catalog entry that itself
        // passes the new-action rules and whose Parameters object holds an entry equal to the
        // declared default. A name missing from that entry yields null and fails the comparison.
        if (!allowHistoricalCatalogReplay)
        {
            if (TryGetTrimmedNonEmptyString(
                    wrapper["CustomTransformerTypeName"],
                    out var catalogName)
                && approvedCatalogActions.TryGetValue(catalogName, out var approvedJson)
                && TryParseObject(approvedJson, out var approved)
                && approved is not null
                && TryValidateNewCustomTransformer(
                    approved,
                    approvedCatalogActions,
                    allowHistoricalCatalogReplay: false,
                    out _)
                && approved["Parameters"] is JObject approvedParameters
                && JToken.DeepEquals(declaredDefault, approvedParameters[parameterName!]))
            {
                parameter = declaredDefault;
                return true;
            }

            error = "A missing Custom Transformer parameter must use its exact default from the current server extension catalog.";
            return false;
        }

        // Historical replay skips the catalog comparison; the shape rules above still apply.
        parameter = declaredDefault;
        return true;
    }

    /// <summary>
    /// Writes a clone of the replacement into the action object of the desired list. With
    /// createIfMissing, a missing dictionary key is added, creating the Parameters object first if
    /// needed, and an array index equal to Count is appended. Otherwise an existing object slot is
    /// overwritten.
    /// </summary>
    private static bool TryReplaceParameter(
        JObject wrapper,
        CustomTransformerParameterLocator locator,
        JObject replacement,
        out string error,
        bool createIfMissing = false)
    {
        error = string.Empty;
        switch (locator.Kind)
        {
            case CustomTransformerParameterContainerKind.Dictionary:
                if (createIfMissing && wrapper.Property("Parameters", StringComparison.Ordinal) is null)
                {
                    wrapper["Parameters"] = new JObject();
                }

                if (wrapper["Parameters"] is not JObject dictionary)
                {
                    error = "The saved Custom Transformer Parameters value is not the expected dictionary shape.";
                    return false;
                }

                var dictionaryProperty = dictionary.Property(locator.PropertyName, StringComparison.Ordinal);
                // Absence was already checked by TryGetDeclaredMissingParameter, so with
                // createIfMissing this branch is the one expected to run.
                if (createIfMissing && dictionaryProperty is null)
                {
                    dictionary[locator.PropertyName] = replacement.DeepClone();
                    return true;
                }

                if (dictionaryProperty?.Value is not JObject)
                {
                    error = "The exact saved Custom Transformer parameter dictionary property is unavailable.";
                    return false;
                }

                dictionaryProperty.Value = replacement.DeepClone();
                return true;

            case CustomTransformerParameterContainerKind.Array:
                if (wrapper["Parameters"] is not JArray array)
                {
                    error = "The saved Custom Transformer Parameters value is not the expected array shape.";
                    return false;
                }

                if (createIfMissing && locator.ArrayIndex == array.Count)
                {
                    array.Add(replacement.DeepClone());
                    return true;
                }

                if (locator.ArrayIndex < 0
                    || locator.ArrayIndex >= array.Count
                    || array[locator.ArrayIndex] is not JObject)
                {
                    error = "The exact saved Custom Transformer parameter array index is unavailable.";
                    return false;
                }

                array[locator.ArrayIndex] = replacement.DeepClone();
                return true;

            default:
                error = "The Custom Transformer parameter locator kind is unsupported.";
                return false;
        }
    }

    private static JObject CreatePublicPayload(
        MutateActivityCustomTransformerV1 command,
        JArray expectedActions,
        JObject mutation)
        => new()
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["transformerHostSettingId"] = command.TransformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions.DeepClone(),
            ["mutation"] = mutation.DeepClone()
        };

    /// <summary>
    /// A null string is parsed as empty text, and JSON or argument exceptions become false. Every
    /// entry must be an object, and a clone of the parsed array is returned.
    /// </summary>
    private static bool TryParseActions(string actionsJson, out JArray actions)
    {
        actions = new JArray();
        try
        {
            if (WorkflowJsonSemantics.ParseToken(actionsJson ?? string.Empty) is not JArray values
                || values.Any(action => action is not JObject))
            {
                return false;
            }

            actions = (JArray)values.DeepClone();
            return true;
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Fails on unparseable JSON and on any valid JSON that is not an object, such as an array or a
    /// string.
    /// </summary>
    private static bool TryParseObject(string json, out JObject? value)
    {
        value = null;
        try
        {
            value = WorkflowJsonSemantics.ParseToken(json ?? string.Empty) as JObject;
            return value is not null;
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the string, then hands the resulting object to the JObject overload; any non-object
    /// JSON is rejected.
    /// </summary>
    private static bool TryParseMutation(
        string mutationJson,
        out ParsedActivityCustomTransformerMutation? mutation)
    {
        mutation = null;
        try
        {
            return WorkflowJsonSemantics.ParseToken(mutationJson ?? string.Empty)
                       is JObject mutationObject
                   && TryParseMutation(mutationObject, out mutation);
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Dispatches on an ordinal, case-sensitive "kind" value, and each kind requires its exact
    /// property set. Integers are only type-checked here; their ranges are checked in
    /// TryApplyMutation. The payload field keeps a clone of the whole mutation object for the
    /// stored change set.
    /// </summary>
    private static bool TryParseMutation(
        JObject value,
        out ParsedActivityCustomTransformerMutation? mutation)
    {
        mutation = null;
        if (value["kind"] is not { Type: JTokenType.String })
        {
            return false;
        }

        var kind = (string?)value["kind"] ?? string.Empty;
        // For an add, gapIndex is stored in the RowIndex slot and the unused target gap is -1.
        if (string.Equals(kind, "add", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "gapIndex", "customTransformer")
            && TryReadInt32(value["gapIndex"], out var insertIndex)
            && value["customTransformer"] is JObject wrapper)
        {
            mutation = new ParsedActivityCustomTransformerMutation(
                ActivityCustomTransformerMutationKind.Add,
                insertIndex,
                -1,
                (JObject)wrapper.DeepClone(),
                null,
                null,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "delete", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "rowIndex")
            && TryReadInt32(value["rowIndex"], out var deleteIndex))
        {
            mutation = new ParsedActivityCustomTransformerMutation(
                ActivityCustomTransformerMutationKind.Delete,
                deleteIndex,
                -1,
                null,
                null,
                null,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        // A move stores its source row and its destination gap; both are validated against the
        // live list later.
        if (string.Equals(kind, "move", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "rowIndex", "targetGapIndex")
            && TryReadInt32(value["rowIndex"], out var moveIndex)
            && TryReadInt32(value["targetGapIndex"], out var gapIndex))
        {
            mutation = new ParsedActivityCustomTransformerMutation(
                ActivityCustomTransformerMutationKind.Move,
                moveIndex,
                gapIndex,
                null,
                null,
                null,
                null,
                (JObject)value.DeepClone());
            return true;
        }

        // Two shapes are accepted: without createIfMissing, or with createIfMissing set to true.
        // An explicit false fails the exact-property check of the first shape and the true test of
        // the second, so that payload is rejected.
        if (string.Equals(kind, "editParameter", StringComparison.Ordinal)
            && (HasExactProperties(
                    value,
                    "kind",
                    "rowIndex",
                    "parameterLocator",
                    "expectedParameter",
                    "replacementParameter")
                || (HasExactProperties(
                        value,
                        "kind",
                        "rowIndex",
                        "parameterLocator",
                        "expectedParameter",
                        "replacementParameter",
                        "createIfMissing")
                    && value["createIfMissing"] is { Type: JTokenType.Boolean }
                    && value["createIfMissing"]!.Value<bool>()))
            && TryReadInt32(value["rowIndex"], out var rowIndex)
            && value["parameterLocator"] is JObject locatorObject
            && TryParseParameterLocator(locatorObject, out var locator)
            && locator is not null
            && value["expectedParameter"] is JObject expected
            && value["replacementParameter"] is JObject replacement)
        {
            // The final flag is true only when createIfMissing is present, and by this point a
            // present value is always true.
            mutation = new ParsedActivityCustomTransformerMutation(
                ActivityCustomTransformerMutationKind.EditParameter,
                rowIndex,
                -1,
                null,
                locator,
                (JObject)expected.DeepClone(),
                (JObject)replacement.DeepClone(),
                (JObject)value.DeepClone(),
                value["createIfMissing"] is not null
                && value["createIfMissing"]!.Value<bool>());
            return true;
        }

        return false;
    }

    /// <summary>
    /// A dictionary locator needs a non-empty string propertyName, though whitespace is not
    /// rejected; an array locator needs a non-negative integer index, so negative indexes never
    /// reach TryGetParameter.
    /// </summary>
    private static bool TryParseParameterLocator(
        JObject value,
        out CustomTransformerParameterLocator? locator)
    {
        locator = null;
        if (value["kind"] is not { Type: JTokenType.String })
        {
            return false;
        }

        var kind = (string?)value["kind"] ?? string.Empty;
        if (string.Equals(kind, "dictionary", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "propertyName")
            && value["propertyName"] is { Type: JTokenType.String }
            && !string.IsNullOrEmpty((string?)value["propertyName"]))
        {
            locator = new CustomTransformerParameterLocator(
                CustomTransformerParameterContainerKind.Dictionary,
                (string)value["propertyName"]!,
                -1,
                (JObject)value.DeepClone());
            return true;
        }

        if (string.Equals(kind, "array", StringComparison.Ordinal)
            && HasExactProperties(value, "kind", "index")
            && TryReadInt32(value["index"], out var index)
            && index >= 0)
        {
            locator = new CustomTransformerParameterLocator(
                CustomTransformerParameterContainerKind.Array,
                string.Empty,
                index,
                (JObject)value.DeepClone());
            return true;
        }

        return false;
    }

    /// <summary>
    /// Compares counts first, then requires every property name to be in the set. Since JObject
    /// names are unique, this means the exact set when the given names are distinct: {a} against
    /// ["a","b"] fails on the count.
    /// </summary>
    private static bool HasExactProperties(JObject value, params string[] propertyNames)
    {
        if (value.Count != propertyNames.Length)
        {
            return false;
        }

        var expected = new HashSet<string>(propertyNames, StringComparer.Ordinal);
        return value.Properties().All(property => expected.Contains(property.Name));
    }

    /// <summary>
    /// Fails on an out-of-range index and on any row that is not an object with the exact Custom
    /// Transformer type; on success it returns the row itself.
    /// </summary>
    private static bool TryGetCustomTransformerAt(
        JArray actions,
        int index,
        out JObject? action,
        out string error)
    {
        action = null;
        error = string.Empty;
        if (index < 0 || index >= actions.Count)
        {
            error = "The Custom Transformer row index is outside the current transformer action list.";
            return false;
        }

        if (actions[index] is not JObject candidate || !IsCustomTransformer(candidate))
        {
            error = "The selected transformer action row is not an exact Custom Transformer action and cannot be changed by this command.";
            return false;
        }

        action = candidate;
        return true;
    }

    /// <summary>
    /// A "$type" that is not a JSON string, or is missing, fails before any name is parsed.
    /// </summary>
    private static bool IsCustomTransformer(JObject value)
        => value["$type"] is { Type: JTokenType.String }
           && IsExactWorkflowType((string?)value["$type"] ?? string.Empty, CustomTransformerType);

    private static bool IsExactParameterTransformer(JObject value)
        => value["$type"] is { Type: JTokenType.String }
           && IsExactWorkflowType((string?)value["$type"] ?? string.Empty, ParameterTransformerType);

    private static bool IsExactWorkflowType(string rawTypeName, string expectedTypeName)
    {
        var separator = rawTypeName.IndexOf(',');
        if (separator < 0
            || !string.Equals(rawTypeName[..separator].Trim(), expectedTypeName, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            return string.Equals(
                new AssemblyName(rawTypeName[(separator + 1)..].Trim()).Name,
                WorkflowAssembly,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is ArgumentException or FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// The value must be a JSON string that is non-blank and already trimmed; " name" fails because
    /// it differs from its trimmed form.
    /// </summary>
    private static bool TryGetTrimmedNonEmptyString(JToken? token, out string value)
    {
        value = string.Empty;
        if (token is not { Type: JTokenType.String })
        {
            return false;
        }

        value = (string?)token ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value)
               && string.Equals(value, value.Trim(), StringComparison.Ordinal);
    }

    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return TryReadGuid(token, out value) && value != Guid.Empty;
    }

    /// <summary>
    /// Only string tokens are read, so a number or an object token fails even if its text looks
    /// like a GUID.
    /// </summary>
    private static bool TryReadGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return token is { Type: JTokenType.String }
               && Guid.TryParse((string?)token, out value);
    }

    /// <summary>
    /// Only integer tokens are read, so 2.0 or "2" is rejected; an integer outside the Int32 range
    /// throws inside Value and is reported as false.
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
        catch (Exception exception) when (
            exception is FormatException or OverflowException or InvalidCastException)
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Both bounds are inclusive: with 0 and 2, the values 0, 1 and 2 pass and 3 fails.
    /// </summary>
    private static bool TryValidateIntegerRange(
        JToken value,
        int minimum,
        int maximum,
        string propertyName,
        out string error)
    {
        error = string.Empty;
        if (!TryReadInt32(value, out var number) || number < minimum || number > maximum)
        {
            error = $"Custom Transformer parameter property '{propertyName}' must be an integer from {minimum} to {maximum}.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// An empty object passes; any value that is not a string, including null or a nested object,
    /// fails.
    /// </summary>
    private static bool TryValidateNamespaceObject(JToken value)
        => value is JObject namespaces
           && namespaces.Properties().All(property => property.Value.Type == JTokenType.String);

    /// <summary>
    /// Case-insensitive replacement turns every "mapping" fragment in a shared diagnostic code into
    /// "customTransformer".
    /// </summary>
    private static string TranslateSharedCode(string code)
        => code.Replace("mapping", "customTransformer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The longer phrase is replaced first; otherwise the "Mapping" step would turn it into
    /// "private Custom Transformer list" instead of "private transformer list".
    /// </summary>
    private static string TranslateSharedMessage(string message)
        => message
            .Replace("private Mapping list", "private transformer list", StringComparison.Ordinal)
            .Replace("Mapping", "Custom Transformer", StringComparison.Ordinal)
            .Replace("mapping", "Custom Transformer", StringComparison.Ordinal);

    /// <summary>
    /// The text becomes the change set's description, which is the history label of the mutation.
    /// </summary>
    private static string GetDescription(ActivityCustomTransformerMutationKind kind)
        => kind switch
        {
            ActivityCustomTransformerMutationKind.Add => "Add Custom transformer",
            ActivityCustomTransformerMutationKind.Delete => "Delete Custom transformer",
            ActivityCustomTransformerMutationKind.Move => "Move Custom transformer",
            ActivityCustomTransformerMutationKind.EditParameter => "Edit Custom transformer parameter",
            _ => "Mutate Custom transformer"
        };

    private static ActivityCustomTransformerMutationBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
        => new(
            ActivityCustomTransformerMutationBuildStatus.Rejected,
            diagnostic: Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic uses Error severity and the Command source category, including the ready
    /// and noChange results.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
        => new(
            code,
            WorkflowDiagnosticSeverity.Error,
            message,
            settingId: settingId,
            jsonPointer: jsonPointer,
            propertyPath: null,
            sourceCategory: "Command");
}
