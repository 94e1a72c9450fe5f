/*
 * Validates one Custom Transformer edit and applies it to the Transformers array of an activity's
 * private transformer host, producing an undoable change set. The edit is an add, delete, move or
 * parameter edit. TryReadPublicPayload checks an incoming payload and builds the command. Build
 * parses the command, resolves the activity and host, and compares the host's saved actions with
 * the expected actions. It then runs TryApplyMutation on a cloned array and writes the result into
 * cloned document and editor state. That result is diffed into forward and inverse operations,
 * replayed onto the original state, and accepted only when the replay reproduces the clone
 * exactly. New rows and newly created parameters must match the server catalog unless historical
 * replay is allowed.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Stateless helper: the static fields below are only read, so separate calls do not affect one
/// another.
/// </summary>
internal static class ActivityCustomTransformerMutationSemantics
{
    /// <summary>
    /// Matched against the type part of a "$type" value, before the first comma, by
    /// IsExactWorkflowType.
    /// </summary>
    private const string CustomTransformerType = "DravaZo.Functions.Settings.CustomTransformerAction";
    private const string ParameterTransformerType = "DravaZo.Functions.Settings.CreateParameterTransformerAction";
    /// <summary>
    /// Only the simple assembly name is compared, case-insensitively, so version, culture and
    /// key-token parts of "$type" do not affect the match.
    /// </summary>
    private const string WorkflowAssembly = "DravaZoWorkflow";
    /// <summary>
    /// The only parameter properties an editParameter may change. TryValidateEditedParameter
    /// rejects any other difference, and MergeEditableParameterProperties copies only these. The
    /// comparison is ordinal, so "fromPath" is not editable.
    /// </summary>
    private static readonly HashSet<string> EditableParameterProperties = new(
        new[] { "FromPath", "FromSetting", "FromDirection", "FromType", "FromNamespaces" },
        StringComparer.Ordinal);
    /// <summary>
    /// Exact property set of a newly added wrapper as checked by HasExactProperties: nothing may be
    /// missing or extra, though order does not matter.
    /// </summary>
    private static readonly string[] RequiredNewWrapperProperties =
    {
        "$type", "CustomTransformerTypeName", "CustomTransformerName", "Parameters"
    };
    /// <summary>
    /// Exact property set of a new parameter, used both for parameters inside an added wrapper and
    /// for a declared parameter created by editParameter.
    /// </summary>
    private static readonly string[] RequiredNewParameterProperties =
    {
        "$type", "ParameterName", "ParameterDescription", "IsRequired",
        "FromPath", "FromSetting", "FromDirection", "FromType", "FromNamespaces"
    };

    /// <summary>
    /// Requires exactly four payload properties, non-empty GUID strings for both IDs, an array of
    /// objects, and a mutation that parses. The parsed mutation is discarded here; Build re-parses
    /// it from the compact JSON stored in the command. On failure the out value still holds a
    /// command, with empty GUIDs and "[]"/"{}", so callers never receive null.
    /// </summary>
    internal static bool TryReadPublicPayload(JToken? payloadToken, out MutateActivityCustomTransformerV1 command)
    {
        command = new MutateActivityCustomTransformerV1(Guid.Empty, Guid.Empty, "[]", "{}");
        if (payloadToken is not JObject payload ||
            !HasExactProperties(payload, "activitySettingId", "transformerHostSettingId", "expectedActions", "mutation") ||
            !TryReadNonEmptyGuid(payload["activitySettingId"], out var activityId) ||
            !TryReadNonEmptyGuid(payload["transformerHostSettingId"], out var hostId) ||
            payload["expectedActions"] is not JArray expectedActions ||
            expectedActions.Any(action => action is not JObject) ||
            payload["mutation"] is not JObject mutation ||
            !TryParseMutation(mutation, out _))
        {
            return false;
        }

        // Both JSON parts are stored as compact text; Build parses them again, so the command
        // depends only on these strings.
        command = new MutateActivityCustomTransformerV1(
            activityId,
            hostId,
            expectedActions.ToString(Formatting.None),
            mutation.ToString(Formatting.None));
        return true;
    }

    /// <summary>
    /// Runs its checks in a fixed order and returns Rejected, NoChange or Ready, throwing only for
    /// null arguments. approvedCatalogActions is looked up by CustomTransformerTypeName, and each
    /// value is expected to be wrapper JSON. With allowHistoricalCatalogReplay, structural checks
    /// still run but catalog equality is skipped.
    /// </summary>
    internal static ActivityCustomTransformerMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityCustomTransformerV1 command,
        IReadOnlyDictionary<string, string>? approvedCatalogActions,
        bool allowHistoricalCatalogReplay = false)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(approvedCatalogActions);
        // Each mutation must be its own history item, so any group ID is rejected before other
        // work.
        if (historyGroupId is not null)
        {
            return Rejected("command.customTransformer.group.invalid", "A Custom Transformer mutation is one discrete history item and cannot join a history group.", command.ActivitySettingId);
        }
        // Two GUIDs that are equal, or either one empty, are rejected; host and activity must be
        // separate settings.
        if (command.ActivitySettingId == Guid.Empty || command.TransformerHostSettingId == Guid.Empty ||
            command.ActivitySettingId == command.TransformerHostSettingId)
        {
            return Rejected("command.customTransformer.identity.invalid", "The activity and transformer host must have distinct, non-empty setting IDs.", command.ActivitySettingId);
        }
        // Failures here and in the mutation parse are reported against the host setting ID,
        // whereas resolution failures below use the activity ID.
        if (!TryParseActions(command.ExpectedActionsJson, out var currentActions))
        {
            return Rejected("command.customTransformer.preimage.invalid", "ExpectedActionsJson must contain one JSON array whose entries are all objects.", command.TransformerHostSettingId);
        }
        if (!TryParseMutation(command.MutationJson, out var mutation) || mutation is null)
        {
            return Rejected("command.customTransformer.mutation.invalid", "MutationJson must contain exactly one supported Custom Transformer add, editParameter, delete, or move operation.", command.TransformerHostSettingId);
        }

        // The activity diagnostic is passed through unchanged; only the shared host-resolution
        // diagnostic below is translated.
        if (!state.Projection.TryResolveLogicalActivity(command.ActivitySettingId, false, out var activityEntry, out var activityDiagnostic) ||
            activityEntry is null)
        {
            return new ActivityCustomTransformerMutationBuildResult(ActivityCustomTransformerMutationBuildStatus.Rejected, null, null, activityDiagnostic);
        }
        if (state.Document["WorkflowPattern"] is not JArray pattern)
        {
            return Rejected("command.customTransformer.document.invalid", "WorkflowPattern must be an array.", command.ActivitySettingId, "/WorkflowPattern");
        }

        // The shared helper reports mapping-worded codes and messages, so both are rewritten into
        // Custom Transformer wording before rejection. On success hostContext gives the host's
        // pattern index, the host object, and whether a new host must be created.
        if (!ActivityMappingMutationSemantics.TryResolvePrivateActivityTransformerHost(
                pattern,
                activityEntry,
                command.TransformerHostSettingId,
                out var hostContext,
                out var hostDiagnostic) ||
            hostContext is null)
        {
            return Rejected(
                TranslateSharedCode(hostDiagnostic.Code),
                TranslateSharedMessage(hostDiagnostic.Message),
                hostDiagnostic.SettingId,
                hostDiagnostic.JsonPointer);
        }
        // Hosts of this kind accept delete, move and editParameter on existing rows, but an add is
        // rejected.
        if (hostContext.Kind == ActivityTransformerHostKind.ReceiverWorkflowVariables &&
            mutation.Kind == ActivityCustomTransformerMutationKind.Add)
        {
            return Rejected("command.customTransformer.receiverWorkflowVariables.add.unavailable", "Goal 6 preserves existing Custom Transformer rows but does not create them in Receiver Workflow Variables.", command.ActivitySettingId, activityEntry.JsonPointer);
        }

        var hostIndex = hostContext.HostIndex;
        var host = hostContext.Host;
        var createHost = hostContext.CreateHost;
        // A host that does not exist yet can only come into being through an add, because every
        // other kind needs an existing row.
        if (createHost && mutation.Kind != ActivityCustomTransformerMutationKind.Add)
        {
            return Rejected("command.customTransformer.host.create.invalid", "A missing transformer host can be created only by adding one Custom Transformer action.", command.ActivitySettingId, activityEntry.JsonPointer);
        }

        // When the host will be created, the saved actions are treated as an empty array, so the
        // caller's expected actions must be "[]".
        var preimage = createHost ? new JArray() : (JArray)host["Transformers"]!;
        // Optimistic concurrency: if the saved actions differ in any way from what the caller
        // prepared against, the mutation is refused, not rebased.
        if (!JToken.DeepEquals(preimage, currentActions))
        {
            return Rejected("command.customTransformer.preimage.stale", "The transformer actions changed after this Custom Transformer mutation was prepared.", command.TransformerHostSettingId,
                createHost ? activityEntry.JsonPointer : $"/WorkflowPattern/{hostIndex}/Transformers");
        }

        // The mutation runs on a clone; preimage stays untouched and is still used for bounds
        // checks and lookups inside TryApplyMutation.
        if (!TryApplyMutation(
                preimage,
                mutation,
                command.ActivitySettingId,
                state,
                activityEntry,
                approvedCatalogActions,
                allowHistoricalCatalogReplay,
                out var desiredActions,
                out var description,
                out var noChange,
                out var mappingDiagnostic))
        {
            return new ActivityCustomTransformerMutationBuildResult(ActivityCustomTransformerMutationBuildStatus.Rejected, null, null, mappingDiagnostic);
        }
        // Only move and editParameter can set noChange, and both require an existing host, so the
        // pointer in practice names the host's Transformers array. No change set or state is
        // returned.
        if (noChange)
        {
            return new ActivityCustomTransformerMutationBuildResult(
                ActivityCustomTransformerMutationBuildStatus.NoChange,
                null,
                null,
                Diagnostic("command.customTransformer.noChange", "", command.ActivitySettingId,
                    createHost ? activityEntry.JsonPointer : $"/WorkflowPattern/{hostIndex}/Transformers"));
        }

        // Exceptions of these three types from cloning, diffing or replay become a Rejected
        // result; other exception types still propagate.
        try
        {
            // Work happens on deep clones so the caller's state stays the before-image for the
            // diff and the replay.
            var nextDocument = (JObject)state.Document.DeepClone();
            var nextEditorState = (JObject)state.EditorState.DeepClone();
            var nextPattern = (JArray)nextDocument["WorkflowPattern"]!;
            var nextActivitySetting = WorkflowTemplateTextSemantics.GetPatternSetting(nextDocument, activityEntry.PatternIndex);
            // The new host is appended at the end of the pattern with the desired actions and the
            // document version read from the current pattern. The activity's Transformers property
            // is then set to the host ID string.
            if (createHost)
            {
                nextPattern.Add(ActivityMappingMutationSemantics.CreatePrivateActivityTransformerHost(
                    command.TransformerHostSettingId,
                    ActivityMappingMutationSemantics.GetWorkflowDocumentVersion(pattern),
                    desiredActions));
                nextActivitySetting["Transformers"] = command.TransformerHostSettingId.ToString();
            }
            else
            {
                ((JObject)nextPattern[hostIndex])["Transformers"] = desiredActions.DeepClone();
            }

            // The expected state goes through WorkflowDocumentState.Create, the same call used for
            // the replayed state, so the comparison below is like for like.
            var nextState = WorkflowDocumentState.Create(nextDocument, nextEditorState);
            // The operations come from diffing the before and after documents and editor states.
            // Forward and inverse operations are what the history records.
            var changeSet = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                description,
                historyGroupId: null,
                state.Document,
                state.EditorState,
                nextState.Document,
                nextState.EditorState);
            var error = string.Empty;
            // An empty operation list means the diff found nothing even though a change was
            // expected, so it is rejected. Otherwise the forward operations are replayed
            // atomically onto the original state as a self-check.
            if (changeSet.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState, changeSet.ForwardOperations, out var replayed, out var replayedEditorState, out error))
            {
                return Rejected("command.customTransformer.changeSet.invalid", string.IsNullOrWhiteSpace(error) ? "The Custom Transformer mutation did not produce an exact change set." : error, command.ActivitySettingId, activityEntry.JsonPointer);
            }
            var replayedState = WorkflowDocumentState.Create(replayed, replayedEditorState);
            // The replay must equal the directly built state in both document and editor state;
            // any difference rejects the command.
            if (!JToken.DeepEquals(replayedState.Document, nextState.Document) ||
                !JToken.DeepEquals(replayedState.EditorState, nextState.EditorState))
            {
                return Rejected("command.customTransformer.replay.mismatch", "The Custom Transformer mutation could not reproduce its requested state exactly.", command.ActivitySettingId, activityEntry.JsonPointer);
            }

            // The recorded payload is rebuilt from the parsed preimage and the mutation object,
            // not copied from the command strings. It uses the property names TryReadPublicPayload
            // accepts.
            var publicPayload = CreatePublicPayload(command, currentActions, mutation.Payload);
            // The command kind and payload are attached while the diff's operations, affected IDs
            // and pointers are reused unchanged.
            var publicChangeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                publicPayload.ToString(Formatting.None),
                description,
                historyGroupId: null,
                changeSet.ForwardOperations,
                changeSet.InverseOperations,
                changeSet.AffectedSettingIds,
                changeSet.AffectedJsonPointers,
                null);
            // The replayed state, not the directly built one, is returned. The two are known equal
            // here, but the replayed one is what applying the change set yields.
            return new ActivityCustomTransformerMutationBuildResult(
                ActivityCustomTransformerMutationBuildStatus.Ready,
                publicChangeSet,
                replayedState,
                Diagnostic("command.customTransformer.ready", "", command.ActivitySettingId, activityEntry.JsonPointer));
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            return Rejected("command.customTransformer.change.invalid", ex.Message, command.ActivitySettingId, activityEntry.JsonPointer);
        }
    }

    /// <summary>
    /// Applies the parsed mutation to a clone of currentActions and returns it through
    /// desiredActions. currentActions is only read, for bounds and row lookups. On failure the
    /// diagnostic explains why and desiredActions should be ignored. noChange can become true only
    /// for a move or a parameter edit.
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
        // Placeholder diagnostic; every failing branch overwrites it before returning false.
        diagnostic = Diagnostic("command.customTransformer.mutation.valid", "", null, null);

        switch (mutation.Kind)
        {
            // For an add, RowIndex holds the insertion gap. A list of 3 rows has gaps 0 to 3, and
            // gap 3 appends at the end.
            case ActivityCustomTransformerMutationKind.Add:
                if (mutation.RowIndex < 0 || mutation.RowIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic("command.customTransformer.add.gap.invalid", "The Custom Transformer insertion gap is outside the current transformer action list.", activitySettingId);
                    return false;
                }
                var addError = string.Empty;
                // A missing row object and an invalid one share the diagnostic code but get
                // different messages.
                if (mutation.CustomTransformer is null || !TryValidateNewCustomTransformer(
                        mutation.CustomTransformer,
                        approvedCatalogActions,
                        allowHistoricalCatalogReplay,
                        out addError))
                {
                    diagnostic = Diagnostic("command.customTransformer.add.value.invalid", mutation.CustomTransformer is null ? "A Custom Transformer add requires one catalog-derived action object." : addError, activitySettingId);
                    return false;
                }
                desiredActions.Insert(mutation.RowIndex, mutation.CustomTransformer.DeepClone());
                return true;

            // Only rows that pass IsCustomTransformer can be deleted; any other action type at
            // that index is rejected.
            case ActivityCustomTransformerMutationKind.Delete:
                if (!TryGetCustomTransformerAt(currentActions, mutation.RowIndex, out _, out var deleteError))
                {
                    diagnostic = Diagnostic("command.customTransformer.delete.row.invalid", deleteError, activitySettingId);
                    return false;
                }
                desiredActions.RemoveAt(mutation.RowIndex);
                return true;

            case ActivityCustomTransformerMutationKind.Move:
                if (!TryGetCustomTransformerAt(currentActions, mutation.RowIndex, out _, out var moveError))
                {
                    diagnostic = Diagnostic("command.customTransformer.move.row.invalid", moveError, activitySettingId);
                    return false;
                }
                // The destination is a gap between rows, in the range 0 to Count and measured
                // before removal, the same range an add uses.
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentActions.Count)
                {
                    diagnostic = Diagnostic("command.customTransformer.move.gap.invalid", "The Custom Transformer destination gap is outside the current transformer action list.", activitySettingId);
                    return false;
                }
                // Remove then insert, so a gap past the source row shifts down by one. With rows
                // A,B,C,D, moving row 1 to gap 3 gives destination 2 and A,C,B,D. Gap 1 or 2 gives
                // destination 1, which leaves the order unchanged and sets noChange.
                var action = desiredActions[mutation.RowIndex];
                desiredActions.RemoveAt(mutation.RowIndex);
                var destination = mutation.TargetGapIndex > mutation.RowIndex ? mutation.TargetGapIndex - 1 : mutation.TargetGapIndex;
                desiredActions.Insert(destination, action);
                noChange = destination == mutation.RowIndex;
                return true;

            // The saved row is read from currentActions; the write further below targets the same
            // index in the cloned desiredActions.
            case ActivityCustomTransformerMutationKind.EditParameter:
                if (!TryGetCustomTransformerAt(currentActions, mutation.RowIndex, out var wrapper, out var rowError) || wrapper is null)
                {
                    diagnostic = Diagnostic("command.customTransformer.editParameter.row.invalid", rowError, activitySettingId);
                    return false;
                }
                // The parser always sets these three for editParameter, so this check only guards
                // against a value built some other way.
                if (mutation.ParameterLocator is null || mutation.ExpectedParameter is null || mutation.ReplacementParameter is null)
                {
                    diagnostic = Diagnostic("command.customTransformer.editParameter.value.invalid", "A Custom Transformer parameter edit requires an exact locator, expected parameter, and replacement parameter.", activitySettingId);
                    return false;
                }
                // With CreateIfMissing, the expected parameter is itself the declared default and
                // must still be absent from the row. Otherwise the existing parameter is located
                // in the saved row.
                var getMissing = mutation.CreateIfMissing
                    ? TryGetDeclaredMissingParameter(
                        wrapper,
                        mutation.ParameterLocator,
                        mutation.ExpectedParameter,
                        approvedCatalogActions,
                        allowHistoricalCatalogReplay,
                        out var missingParameter,
                        out var missingError)
                    : TryGetParameter(wrapper, mutation.ParameterLocator, out missingParameter, out missingError);
                if (!getMissing || missingParameter is null)
                {
                    diagnostic = Diagnostic("command.customTransformer.editParameter.target.invalid", missingError, activitySettingId);
                    return false;
                }
                // Stale check on the single parameter. In the create case, missingParameter is the
                // expected object itself, so this always passes there.
                if (!JToken.DeepEquals(missingParameter, mutation.ExpectedParameter))
                {
                    diagnostic = Diagnostic("command.customTransformer.editParameter.preimage.stale", "The saved Custom Transformer parameter changed after this edit was prepared.", activitySettingId);
                    return false;
                }
                if (!TryValidateEditedParameter(missingParameter, mutation.ReplacementParameter, state, activityEntry, out var parameterError))
                {
                    diagnostic = Diagnostic("command.customTransformer.editParameter.value.invalid", parameterError, activitySettingId);
                    return false;
                }
                // The replacement's non-editable properties are already known to equal the saved
                // ones, so the merge only needs to carry over editable properties.
                var mergedParameter = MergeEditableParameterProperties(missingParameter, mutation.ReplacementParameter);
                // Creation is never a no-op, even when the merged value equals the default,
                // because the parameter does not exist yet in the saved row.
                noChange = !mutation.CreateIfMissing && JToken.DeepEquals(missingParameter, mergedParameter);
                if (noChange)
                {
                    return true;
                }
                var replacementError = string.Empty;
                if (desiredActions[mutation.RowIndex] is not JObject targetWrapper ||
                    !TryReplaceParameter(
                        targetWrapper,
                        mutation.ParameterLocator,
                        mergedParameter,
                        out replacementError,
                        mutation.CreateIfMissing))
                {
                    diagnostic = Diagnostic("command.customTransformer.editParameter.target.invalid", replacementError, activitySettingId);
                    return false;
                }
                return true;
        }
        // Reached only for a kind outside the four handled cases.
        diagnostic = Diagnostic("command.customTransformer.mutation.unsupported", "The Custom Transformer mutation kind is unsupported.", activitySettingId);
        return false;
    }

    /// <summary>
    /// Checks in order: exact wrapper type, exact wrapper fields, trimmed type name and name, and a
    /// Parameters object whose entries are valid new parameters keyed by their own ParameterName.
    /// Unless historical replay is allowed, it then requires the whole wrapper to equal the catalog
    /// entry filed under its type name. An empty Parameters object passes the loop.
    /// </summary>
    private static bool TryValidateNewCustomTransformer(
        JObject wrapper,
        IReadOnlyDictionary<string, string> approvedCatalogActions,
        bool allowHistoricalCatalogReplay,
        out string error)
    {
        error = "";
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
        if (!TryGetTrimmedNonEmptyString(wrapper["CustomTransformerTypeName"], out var typeName))
        {
            error = "A catalog-derived Custom Transformer must record a nonblank, trimmed CustomTransformerTypeName.";
            return false;
        }
        if (!TryGetTrimmedNonEmptyString(wrapper["CustomTransformerName"], out _))
        {
            error = "A catalog-derived Custom Transformer must record a nonblank, trimmed CustomTransformerName.";
            return false;
        }
        if (wrapper["Parameters"] is not JObject parameters)
        {
            error = "A newly catalog-derived Custom Transformer must contain its canonical Parameters object.";
            return false;
        }
        // The error from TryValidateNewParameter is kept. A blank key or a non-object value skips
        // that call and gets the generic message, since error is then empty.
        foreach (var property in parameters.Properties())
        {
            if (string.IsNullOrWhiteSpace(property.Name) || property.Value is not JObject parameter ||
                !TryValidateNewParameter(parameter, property.Name, out error))
            {
                error = string.IsNullOrWhiteSpace(error)
                    ? "A catalog-derived Custom Transformer Parameters object must contain only named parameter objects."
                    : error;
                return false;
            }
        }
        // Historical replay keeps every structural check and skips only the comparison with
        // today's catalog.
        if (allowHistoricalCatalogReplay)
        {
            return true;
        }
        // A missing catalog key, unparseable JSON or a non-object entry all count as unauthorized.
        // Deep equality means even a changed default or description is rejected.
        if (!approvedCatalogActions.TryGetValue(typeName, out var approvedJson) ||
            !TryParseObject(approvedJson, out var approvedWrapper) ||
            approvedWrapper is null ||
            !JToken.DeepEquals(wrapper, approvedWrapper))
        {
            error = "A Custom Transformer add must exactly match one action authorized by the current server extension catalog.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// A new parameter must be in its initial state: exact type, exactly nine properties, trimmed
    /// ParameterName, string description, Boolean IsRequired, string FromPath, empty FromSetting
    /// GUID, FromDirection 2, FromType 7 and empty FromNamespaces. A null key skips the key check,
    /// which array locators rely on.
    /// </summary>
    private static bool TryValidateNewParameter(JObject parameter, string? expectedDictionaryKey, out string error)
    {
        error = "";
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
        // Dictionary entries must be filed under their own name; for example, key "a" holding
        // ParameterName "b" is rejected.
        if (expectedDictionaryKey is not null && !string.Equals(expectedDictionaryKey, parameterName, StringComparison.Ordinal))
        {
            error = "A newly catalog-derived parameter dictionary key must exactly match its ParameterName.";
            return false;
        }
        if (parameter["ParameterDescription"] is not JToken description || description.Type != JTokenType.String)
        {
            error = "A newly catalog-derived ParameterDescription must be a string.";
            return false;
        }
        if (parameter["IsRequired"] is not JToken required || required.Type != JTokenType.Boolean)
        {
            error = "A newly catalog-derived IsRequired value must be Boolean.";
            return false;
        }
        if (parameter["FromPath"] is not JToken fromPath || fromPath.Type != JTokenType.String)
        {
            error = "A newly catalog-derived parameter must record its declared FromPath default as a string.";
            return false;
        }
        // FromSetting must be a GUID string that parses to Guid.Empty; a non-string token fails
        // here too.
        if (!TryReadGuid(parameter["FromSetting"], out var fromSetting) || fromSetting != Guid.Empty)
        {
            error = "A newly catalog-derived parameter must start with an empty FromSetting GUID.";
            return false;
        }
        // TryReadInt32 accepts only JSON integers, so 2.0 stored as a float is rejected even
        // though it equals 2.
        if (!TryReadInt32(parameter["FromDirection"], out var fromDirection) || fromDirection != 2)
        {
            error = "A newly catalog-derived parameter must use variable FromDirection 2.";
            return false;
        }
        if (!TryReadInt32(parameter["FromType"], out var fromType) || fromType != 7)
        {
            error = "A newly catalog-derived parameter must use canonical TextWithVariables FromType 7.";
            return false;
        }
        if (parameter["FromNamespaces"] is not JObject fromNamespaces || fromNamespaces.Properties().Any())
        {
            error = "A newly catalog-derived parameter must start with an empty FromNamespaces object.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Compares every property name found in either object. Each added, removed or changed property
    /// must be editable, still present in the replacement, and of a valid value. A change to
    /// FromSetting, FromDirection or FromType also triggers the shared source-identity check;
    /// changes to FromPath or FromNamespaces alone do not.
    /// </summary>
    private static bool TryValidateEditedParameter(JObject current, JObject replacement, WorkflowDocumentState state, WorkflowSettingEntry activityEntry, out string error)
    {
        error = "";
        if (!IsExactParameterTransformer(current) || !IsExactParameterTransformer(replacement))
        {
            error = "A Custom Transformer parameter edit requires the exact CreateParameterTransformerAction type and DravaZoWorkflow assembly.";
            return false;
        }
        // A missing IsRequired is allowed; one that is present must be Boolean.
        if (current["IsRequired"] is JToken requiredToken && requiredToken.Type != JTokenType.Boolean)
        {
            error = "The saved Custom Transformer parameter IsRequired value must be Boolean before its source can be edited.";
            return false;
        }
        // Taking the union means a property that is only in current, or only in replacement, is
        // still visited.
        var propertyNames = new HashSet<string>(current.Properties().Select(property => property.Name), StringComparer.Ordinal);
        propertyNames.UnionWith(replacement.Properties().Select(property => property.Name));
        var changedInputSource = false;
        foreach (var propertyName in propertyNames)
        {
            var currentProperty = current.Property(propertyName, StringComparison.Ordinal);
            var replacementProperty = replacement.Property(propertyName, StringComparison.Ordinal);
            // Identical properties are skipped, so non-editable properties pass as long as they
            // are unchanged.
            if (currentProperty is not null && replacementProperty is not null &&
                JToken.DeepEquals(currentProperty.Value, replacementProperty.Value))
            {
                continue;
            }
            if (!EditableParameterProperties.Contains(propertyName))
            {
                error = $"A Custom Transformer parameter edit cannot alter, add, or remove the preserved property '{propertyName}'.";
                return false;
            }
            // An editable property cannot be dropped; the caller must send an explicit value
            // instead.
            if (replacementProperty is null)
            {
                error = $"A Custom Transformer parameter edit cannot remove source property '{propertyName}'; set its explicit value instead.";
                return false;
            }
            if (!TryValidateEditableParameterProperty(propertyName, replacementProperty.Value, out error))
            {
                return false;
            }
            changedInputSource |= propertyName is "FromSetting" or "FromDirection" or "FromType";
        }

        // Runs once after the loop, on the whole replacement, and its message is rewritten from
        // mapping wording.
        if (changedInputSource &&
            !ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(replacement, state, activityEntry, out error))
        {
            error = TranslateSharedMessage(error);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Per-property value checks for the five editable names. The integer ranges are inclusive:
    /// FromDirection 0 to 2 and FromType 0 to 16.
    /// </summary>
    private static bool TryValidateEditableParameterProperty(string propertyName, JToken value, out string error)
    {
        error = "";
        switch (propertyName)
        {
            case "FromPath":
                if (value.Type != JTokenType.String)
                {
                    error = "Custom Transformer parameter FromPath must be a string.";
                    return false;
                }
                break;
            case "FromSetting":
                if (!TryReadGuid(value, out _))
                {
                    error = "Custom Transformer parameter FromSetting must be a GUID string.";
                    return false;
                }
                break;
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
                break;
            // Reached only for a name outside the five cases above.
            default:
                error = $"Custom Transformer parameter property '{propertyName}' is not editable by this command.";
                return false;
        }
        return true;
    }

    /// <summary>
    /// Starts from a clone of the saved parameter and copies only editable properties that are
    /// missing or different there, so saved property order and non-editable values are kept. An
    /// editable property missing from the saved object is added at the end.
    /// </summary>
    private static JObject MergeEditableParameterProperties(JObject current, JObject replacement)
    {
        var merged = (JObject)current.DeepClone();
        foreach (var property in replacement.Properties())
        {
            if (!EditableParameterProperties.Contains(property.Name))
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
    /// The locator kind must match the saved Parameters shape: an object looked up by exact ordinal
    /// key, or an array looked up by index. The returned object belongs to the wrapper and is not
    /// cloned.
    /// </summary>
    private static bool TryGetParameter(JObject wrapper, CustomTransformerParameterLocator locator, out JObject? parameter, out string error)
    {
        parameter = null;
        error = "";
        switch (locator.Kind)
        {
            case CustomTransformerParameterContainerKind.Dictionary:
                if (wrapper["Parameters"] is not JObject dictionary)
                {
                    error = "The saved Custom Transformer Parameters value is not the expected dictionary shape.";
                    return false;
                }
                if (dictionary.Property(locator.PropertyName, StringComparison.Ordinal)?.Value is not JObject parameterObject)
                {
                    error = "The exact saved Custom Transformer parameter dictionary property is unavailable.";
                    return false;
                }
                parameter = parameterObject;
                return true;
            case CustomTransformerParameterContainerKind.Array:
                if (wrapper["Parameters"] is not JArray array)
                {
                    error = "The saved Custom Transformer Parameters value is not the expected array shape.";
                    return false;
                }
                if (locator.ArrayIndex < 0 || locator.ArrayIndex >= array.Count || array[locator.ArrayIndex] is not JObject arrayParameter)
                {
                    error = "The exact saved Custom Transformer parameter array index is unavailable.";
                    return false;
                }
                parameter = arrayParameter;
                return true;
        }
        error = "The Custom Transformer parameter locator kind is unsupported.";
        return false;
    }

    /// <summary>
    /// The expected parameter must pass the new-parameter checks, with its key checked for
    /// dictionary locators. It must also target an absent slot, and no row may already use its
    /// name. Unless historical replay is allowed, it must equal the catalog default. On success the
    /// declared default itself is returned as the parameter.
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
        parameter = null;
        if (!TryValidateNewParameter(declaredDefault, locator.Kind == CustomTransformerParameterContainerKind.Dictionary ? locator.PropertyName : null, out error))
        {
            return false;
        }
        var parameterName = declaredDefault["ParameterName"]!.Value<string>()!;
        var container = wrapper["Parameters"];
        bool isExactMissingLocation;
        switch (locator.Kind)
        {
            case CustomTransformerParameterContainerKind.Dictionary:
                // Dictionary: the slot is absent when the wrapper has no Parameters property at
                // all, or when its Parameters object lacks the key. A Parameters array does not
                // qualify.
                isExactMissingLocation = wrapper.Property("Parameters", StringComparison.Ordinal) is null ||
                    (container is JObject dictionary && dictionary.Property(locator.PropertyName, StringComparison.Ordinal) is null);
                break;
            case CustomTransformerParameterContainerKind.Array:
                // Array: only the append position, index equal to Count, counts as missing.
                isExactMissingLocation = container is JArray array && locator.ArrayIndex == array.Count;
                break;
            default:
                isExactMissingLocation = false;
                break;
        }
        // Rows to scan for a name clash; when Parameters is absent or of another type there are
        // none.
        var rows = container switch
        {
            JObject dictionary => dictionary.Properties().Select(property => property.Value),
            JArray array => array,
            _ => Enumerable.Empty<JToken>()
        };
        // Names are compared case-insensitively, so an existing "Timeout" blocks creating
        // "timeout". Rows without a string ParameterName never clash.
        if (!isExactMissingLocation || rows
                .OfType<JObject>()
                .Any(row => string.Equals(row["ParameterName"]?.Type == JTokenType.String ? row["ParameterName"]!.Value<string>() : null, parameterName, StringComparison.OrdinalIgnoreCase)))
        {
            error = "The declared Custom Transformer parameter must still be absent at its exact insertion location.";
            return false;
        }

        if (!allowHistoricalCatalogReplay)
        {
            // The catalog entry must itself pass the new-wrapper checks with replay off, which
            // includes being filed under its own CustomTransformerTypeName. The declared default
            // must then equal that entry's parameter with the same name. Any earlier error text is
            // replaced by one message.
            if (!TryGetTrimmedNonEmptyString(wrapper["CustomTransformerTypeName"], out var typeName) ||
                !approvedCatalogActions.TryGetValue(typeName, out var approvedJson) ||
                !TryParseObject(approvedJson, out var approvedWrapper) ||
                approvedWrapper is null ||
                !TryValidateNewCustomTransformer(approvedWrapper, approvedCatalogActions, false, out error) ||
                approvedWrapper["Parameters"] is not JObject approvedParameters ||
                !JToken.DeepEquals(declaredDefault, approvedParameters[parameterName]))
            {
                error = "A missing Custom Transformer parameter must use its exact default from the current server extension catalog.";
                return false;
            }
        }
        parameter = declaredDefault;
        return true;
    }

    /// <summary>
    /// Writes a clone of the replacement into the given wrapper at the locator. With
    /// createIfMissing, a dictionary gets a Parameters object when the property is absent, and a
    /// new key when it is missing. An array gets an append when the index equals Count. Otherwise
    /// the target slot must already hold an object.
    /// </summary>
    private static bool TryReplaceParameter(JObject wrapper, CustomTransformerParameterLocator locator, JObject replacement, out string error, bool createIfMissing = false)
    {
        error = "";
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
                if (locator.ArrayIndex < 0 || locator.ArrayIndex >= array.Count || array[locator.ArrayIndex] is not JObject)
                {
                    error = "The exact saved Custom Transformer parameter array index is unavailable.";
                    return false;
                }
                array[locator.ArrayIndex] = replacement.DeepClone();
                return true;
        }
        error = "The Custom Transformer parameter locator kind is unsupported.";
        return false;
    }

    /// <summary>
    /// Uses the four property names TryReadPublicPayload requires, so a recorded payload can be
    /// read back as the same command.
    /// </summary>
    private static JObject CreatePublicPayload(
        MutateActivityCustomTransformerV1 command,
        JArray expectedActions,
        JObject mutation) =>
        new()
        {
            ["activitySettingId"] = command.ActivitySettingId.ToString(),
            ["transformerHostSettingId"] = command.TransformerHostSettingId.ToString(),
            ["expectedActions"] = expectedActions.DeepClone(),
            ["mutation"] = mutation.DeepClone()
        };

    /// <summary>
    /// Null input is treated as empty text. Parse failures of the two caught types, a non-array, or
    /// any non-object entry return false with an empty array. On success a clone is returned.
    /// </summary>
    private static bool TryParseActions(string actionsJson, out JArray actions)
    {
        actions = [];
        try
        {
            if (WorkflowJsonSemantics.ParseToken(actionsJson ?? "") is not JArray parsed ||
                parsed.Any(action => action is not JObject))
            {
                return false;
            }
            actions = (JArray)parsed.DeepClone();
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false for unparseable text and for any JSON value that is not an object.
    /// </summary>
    private static bool TryParseObject(string json, out JObject? value)
    {
        value = null;
        try
        {
            value = WorkflowJsonSemantics.ParseToken(json ?? "") as JObject;
            return value is not null;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the text, then delegates to the JObject overload; parse exceptions of the caught
    /// types become false.
    /// </summary>
    private static bool TryParseMutation(string mutationJson, out ParsedActivityCustomTransformerMutation? mutation)
    {
        mutation = null;
        try
        {
            return WorkflowJsonSemantics.ParseToken(mutationJson ?? "") is JObject value &&
                TryParseMutation(value, out mutation);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each kind needs its exact property set and integer index fields; kind matching is
    /// case-sensitive. An add stores gapIndex in RowIndex and -1 as the target. Payload keeps a
    /// clone of the whole mutation object for the recorded change set.
    /// </summary>
    private static bool TryParseMutation(JObject value, out ParsedActivityCustomTransformerMutation? mutation)
    {
        mutation = null;
        if (value["kind"] is not JToken kindToken || kindToken.Type != JTokenType.String)
        {
            return false;
        }
        var kind = value["kind"]!.Value<string>() ?? "";
        if (string.Equals(kind, "add", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "gapIndex", "customTransformer") &&
            TryReadInt32(value["gapIndex"], out var gapIndex) &&
            value["customTransformer"] is JObject customTransformer)
        {
            mutation = new ParsedActivityCustomTransformerMutation(
                ActivityCustomTransformerMutationKind.Add, gapIndex, -1,
                (JObject)customTransformer.DeepClone(), null, null, null,
                (JObject)value.DeepClone(), false);
            return true;
        }
        if (string.Equals(kind, "delete", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "rowIndex") &&
            TryReadInt32(value["rowIndex"], out var deleteIndex))
        {
            mutation = new ParsedActivityCustomTransformerMutation(
                ActivityCustomTransformerMutationKind.Delete, deleteIndex, -1,
                null, null, null, null, (JObject)value.DeepClone(), false);
            return true;
        }
        if (string.Equals(kind, "move", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "rowIndex", "targetGapIndex") &&
            TryReadInt32(value["rowIndex"], out var moveRow) &&
            TryReadInt32(value["targetGapIndex"], out var target))
        {
            mutation = new ParsedActivityCustomTransformerMutation(
                ActivityCustomTransformerMutationKind.Move, moveRow, target,
                null, null, null, null, (JObject)value.DeepClone(), false);
            return true;
        }
        // && binds tighter than ||, so createIfMissing is either absent or present as Boolean
        // true; an explicit false is rejected.
        if (string.Equals(kind, "editParameter", StringComparison.Ordinal) &&
            (HasExactProperties(value, "kind", "rowIndex", "parameterLocator", "expectedParameter", "replacementParameter") ||
             HasExactProperties(value, "kind", "rowIndex", "parameterLocator", "expectedParameter", "replacementParameter", "createIfMissing") &&
             value["createIfMissing"] is JToken createIfMissingToken &&
             createIfMissingToken.Type == JTokenType.Boolean &&
             value["createIfMissing"]!.Value<bool>()) &&
            TryReadInt32(value["rowIndex"], out var editRow) &&
            value["parameterLocator"] is JObject locatorValue &&
            TryParseParameterLocator(locatorValue, out var locator) &&
            locator is not null &&
            value["expectedParameter"] is JObject expectedParameter &&
            value["replacementParameter"] is JObject replacementParameter)
        {
            mutation = new ParsedActivityCustomTransformerMutation(
                ActivityCustomTransformerMutationKind.EditParameter, editRow, -1,
                null, locator, (JObject)expectedParameter.DeepClone(), (JObject)replacementParameter.DeepClone(), (JObject)value.DeepClone(),
                value["createIfMissing"] is JToken createToken && createToken.Value<bool>());
            return true;
        }
        return false;
    }

    /// <summary>
    /// A dictionary locator needs a non-empty propertyName string, and whitespace is accepted. An
    /// array locator needs a non-negative integer index. Any extra property rejects the locator.
    /// </summary>
    private static bool TryParseParameterLocator(JObject value, out CustomTransformerParameterLocator? locator)
    {
        locator = null;
        if (value["kind"] is not JToken kindToken || kindToken.Type != JTokenType.String)
        {
            return false;
        }
        var kind = value["kind"]!.Value<string>() ?? "";
        if (string.Equals(kind, "dictionary", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "propertyName") &&
            value["propertyName"] is JToken propertyNameToken &&
            propertyNameToken.Type == JTokenType.String &&
            !string.IsNullOrEmpty(value["propertyName"]!.Value<string>()))
        {
            locator = new CustomTransformerParameterLocator(
                CustomTransformerParameterContainerKind.Dictionary,
                value["propertyName"]!.Value<string>()!, -1, (JObject)value.DeepClone());
            return true;
        }
        if (string.Equals(kind, "array", StringComparison.Ordinal) &&
            HasExactProperties(value, "kind", "index") &&
            TryReadInt32(value["index"], out var index) &&
            index >= 0)
        {
            locator = new CustomTransformerParameterLocator(
                CustomTransformerParameterContainerKind.Array, "", index, (JObject)value.DeepClone());
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ordinal and order-independent. For example, an object with kind and rowIndex matches
    /// ("kind", "rowIndex"), but adding any third property, or renaming one, fails.
    /// </summary>
    private static bool HasExactProperties(JObject value, params string[] propertyNames)
    {
        var expected = new HashSet<string>(propertyNames, StringComparer.Ordinal);
        return value.Properties().Count() == propertyNames.Length &&
            value.Properties().All(property => expected.Contains(property.Name));
    }

    /// <summary>
    /// The index must be within the list, and the row must be an object whose "$type" names the
    /// Custom Transformer action in the workflow assembly.
    /// </summary>
    private static bool TryGetCustomTransformerAt(JArray actions, int index, out JObject? action, out string error)
    {
        action = null;
        error = "";
        if (index < 0 || index >= actions.Count)
        {
            error = "The Custom Transformer row index is outside the current transformer action list.";
            return false;
        }
        if (actions[index] is not JObject value || !IsCustomTransformer(value))
        {
            error = "The selected transformer action row is not an exact Custom Transformer action and cannot be changed by this command.";
            return false;
        }
        action = value;
        return true;
    }

    /// <summary>
    /// A missing or non-string "$type" fails before any name parsing.
    /// </summary>
    private static bool IsCustomTransformer(JObject value) =>
        value["$type"] is JToken token && token.Type == JTokenType.String &&
        IsExactWorkflowType(value["$type"]!.Value<string>() ?? "", CustomTransformerType);

    private static bool IsExactParameterTransformer(JObject value) =>
        value["$type"] is JToken token && token.Type == JTokenType.String &&
        IsExactWorkflowType(value["$type"]!.Value<string>() ?? "", ParameterTransformerType);

    private static bool IsExactWorkflowType(string rawTypeName, string expectedTypeName)
    {
        var separator = rawTypeName.IndexOf(',');
        if (separator < 0)
        {
            return false;
        }
        var typeName = rawTypeName[..separator].Trim();
        if (!string.Equals(typeName, expectedTypeName, StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            // Assembly-name text that cannot be parsed throws one of the caught exception types
            // and yields false.
            var assemblyName = new AssemblyName(rawTypeName[(separator + 1)..].Trim());
            return string.Equals(assemblyName.Name, WorkflowAssembly, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or FileLoadException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only string tokens with no leading or trailing whitespace. For example, "abc"
    /// passes, while " abc" and "   " fail. value may hold the rejected text on failure.
    /// </summary>
    private static bool TryGetTrimmedNonEmptyString(JToken? token, out string value)
    {
        value = "";
        if (token is null || token.Type != JTokenType.String)
        {
            return false;
        }
        value = token.Value<string>() ?? "";
        return !string.IsNullOrWhiteSpace(value) &&
            string.Equals(value, value.Trim(), StringComparison.Ordinal);
    }

    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value) =>
        TryReadGuid(token, out value) && value != Guid.Empty;

    /// <summary>
    /// Only string tokens are parsed; Guid.TryParse accepts its usual formats, such as with or
    /// without hyphens and braces.
    /// </summary>
    private static bool TryReadGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return token?.Type == JTokenType.String && Guid.TryParse(token.Value<string>(), out value);
    }

    /// <summary>
    /// Requires the JSON integer type. A value outside the Int32 range, such as 3000000000, raises
    /// OverflowException and yields false with value 0.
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
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Both bounds are inclusive, and non-integer tokens fail with the same message.
    /// </summary>
    private static bool TryValidateIntegerRange(JToken? value, int minimum, int maximum, string propertyName, out string error)
    {
        error = "";
        if (!TryReadInt32(value, out var integer) || integer < minimum || integer > maximum)
        {
            error = $"Custom Transformer parameter property '{propertyName}' must be an integer from {minimum} to {maximum}.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// An empty object passes, and any non-string value, including null, fails.
    /// </summary>
    private static bool TryValidateNamespaceObject(JToken? value) =>
        value is JObject namespaces && namespaces.Properties().All(property => property.Value.Type == JTokenType.String);

    /// <summary>
    /// Case-insensitive, so both "mapping" and "Mapping" in a shared code become
    /// "customTransformer". For example, "x.mapping.y" becomes "x.customTransformer.y".
    /// </summary>
    private static string TranslateSharedCode(string code) =>
        code.Replace("mapping", "customTransformer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The longer phrase is replaced first so it reads "private transformer list" rather than
    /// "private Custom Transformer list". The later replacements are case-sensitive.
    /// </summary>
    private static string TranslateSharedMessage(string message) =>
        message.Replace("private Mapping list", "private transformer list", StringComparison.Ordinal)
            .Replace("Mapping", "Custom Transformer", StringComparison.Ordinal)
            .Replace("mapping", "Custom Transformer", StringComparison.Ordinal);

    /// <summary>
    /// This text becomes the change set's description, shown as the history entry label.
    /// </summary>
    private static string GetDescription(ActivityCustomTransformerMutationKind kind) =>
        kind switch
        {
            ActivityCustomTransformerMutationKind.Add => "Add Custom transformer",
            ActivityCustomTransformerMutationKind.Delete => "Delete Custom transformer",
            ActivityCustomTransformerMutationKind.Move => "Move Custom transformer",
            ActivityCustomTransformerMutationKind.EditParameter => "Edit Custom transformer parameter",
            _ => "Mutate Custom transformer"
        };

    /// <summary>
    /// A rejection carries no change set and no state, only the diagnostic.
    /// </summary>
    private static ActivityCustomTransformerMutationBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) =>
        new(ActivityCustomTransformerMutationBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic, including ready and noChange, is built with Error severity and "Command"
    /// as its last argument; the sixth argument is always null.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Command");
}
