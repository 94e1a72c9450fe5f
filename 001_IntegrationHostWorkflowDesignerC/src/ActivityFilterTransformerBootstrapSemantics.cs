/*
 * Adds the first filter Transformer to an activity that has no linked filter host yet.
 * TryReadPublicPayload turns a strict JSON payload into a command. Build checks that command, the
 * add mutation, the activity's eligibility and its empty Filters slot. It then appends a new
 * FilterHostSetting to a cloned document, links the activity to it, and hands that state to
 * DelegateAdd, which routes to the builder for the Transformer family. The result is diffed
 * against the original into one change set, replayed atomically on the original, and kept only if
 * the replay matches exactly; other outcomes return a Rejected result with an error diagnostic.
 */
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal static class ActivityFilterTransformerBootstrapSemantics
{
    /// <summary>
    /// Written unchanged as the $type of the host setting that Build creates.
    /// </summary>
    private const string CanonicalFilterHostSettingType = "DravaZo.Functions.Settings.Filters.FilterHostSetting, DravaZoWorkflow";
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Mapping" is rejected. Each entry has a matching
    /// case in DelegateAdd; a family listed here but missing there ends in
    /// command.filterTransformer.family.invalid.
    /// </summary>
    private static readonly HashSet<string> SupportedFamilies = new(
        ["mapping", "variable", "appendLine", "notification", "comment", "forEach", "conditional", "code", "custom"],
        StringComparer.Ordinal);

    /// <summary>
    /// Checks only the payload's shape; the family builder checks the mutation body later, through
    /// Build.
    /// </summary>
    internal static bool TryReadPublicPayload(
        JToken? payloadToken,
        out MutateActivityFilterTransformerV1 command)
    {
        // The out value is assigned before any check, so callers get a placeholder command when
        // the method returns false.
        command = new MutateActivityFilterTransformerV1(Guid.Empty, Guid.Empty, string.Empty, "{}");
        // The payload must have exactly these four properties. Both IDs must be non-empty GUID
        // strings, the family must be supported, and mutation must be an object whose kind is
        // exactly "add". Other mutation fields are not checked here.
        if (payloadToken is not JObject payload ||
            !HasExactProperties(payload, "activitySettingId", "filterHostSettingId", "transformerFamily", "mutation") ||
            !TryReadNonEmptyGuid(payload["activitySettingId"], out var activitySettingId) ||
            !TryReadNonEmptyGuid(payload["filterHostSettingId"], out var filterHostSettingId) ||
            payload["transformerFamily"]?.Type != JTokenType.String ||
            !SupportedFamilies.Contains(payload["transformerFamily"]!.Value<string>() ?? string.Empty) ||
            payload["mutation"] is not JObject rawMutation ||
            rawMutation["kind"]?.Type != JTokenType.String ||
            !string.Equals(rawMutation["kind"]!.Value<string>(), "add", StringComparison.Ordinal))
        {
            return false;
        }

        // The mutation is re-serialized compactly, so the command carries JSON text rather than
        // the token.
        command = new MutateActivityFilterTransformerV1(
            activitySettingId,
            filterHostSettingId,
            payload["transformerFamily"]!.Value<string>()!,
            rawMutation.ToString(Formatting.None));
        return true;
    }

    /// <summary>
    /// Produces one change set and the resulting state, or a Rejected result. The caller's state is
    /// never modified; all edits happen on deep clones.
    /// </summary>
    internal static ActivityFilterTransformerBootstrapBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityFilterTransformerV1 command,
        IReadOnlyDictionary<string, string> approvedCustomTransformerCatalogActions,
        bool allowHistoricalCatalogReplay)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(approvedCustomTransformerCatalogActions);

        // Creating the host and adding the Transformer must form one standalone undo item, so any
        // history group is refused.
        if (historyGroupId.HasValue)
        {
            return Rejected("command.filterTransformer.group.invalid", "A first filter Transformer add is one discrete history item and cannot join a history group.", command.ActivitySettingId);
        }

        // Repeats the payload checks because a command can be built without TryReadPublicPayload.
        // It also requires the activity and the new host to have different IDs.
        if (command.ActivitySettingId == Guid.Empty ||
            command.FilterHostSettingId == Guid.Empty ||
            command.ActivitySettingId == command.FilterHostSettingId ||
            !SupportedFamilies.Contains(command.TransformerFamily))
        {
            return Rejected("command.filterTransformer.identity.invalid", "The activity, filter host, and transformer family are invalid.", command.ActivitySettingId);
        }

        JObject childMutation;
        try
        {
            // A parse failure of these two exception types becomes a Rejected result. The parsed
            // object is kept for the metadata written at the end.
            childMutation = WorkflowJsonSemantics.ParseObject(command.MutationJson);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return Rejected("command.filterTransformer.mutation.invalid", "MutationJson must contain one exact family add mutation.", command.FilterHostSettingId);
        }

        if (childMutation["kind"]?.Type != JTokenType.String ||
            !string.Equals(childMutation["kind"]!.Value<string>(), "add", StringComparison.Ordinal))
        {
            return Rejected("command.filterTransformer.mutation.invalid", "The bootstrap command accepts only an exact Transformer add mutation.", command.FilterHostSettingId);
        }

        // A root activity or a reachable child activity may own the filter host.
        if (!state.Projection.TryResolveLogicalActivity(command.ActivitySettingId, requireChild: false, out var activityEntry, out var activityDiagnostic) ||
            activityEntry == null)
        {
            // The resolver's own diagnostic is passed through unchanged.
            return new ActivityFilterTransformerBootstrapBuildResult(ActivityFilterTransformerBootstrapBuildStatus.Rejected, null, null, activityDiagnostic!);
        }

        if (!ActivityTransformerHostMutationSemantics.TryValidateFilterEligibility(activityEntry, out var eligibilityDiagnostic))
        {
            return new ActivityFilterTransformerBootstrapBuildResult(ActivityFilterTransformerBootstrapBuildStatus.Rejected, null, null, eligibilityDiagnostic);
        }

        // The new host is appended to WorkflowPattern, so it must be an array.
        var document = state.Document["WorkflowPattern"] as JArray;
        if (document == null)
        {
            return Rejected("command.filterTransformer.document.invalid", "WorkflowPattern must be an array.", command.ActivitySettingId, "/WorkflowPattern");
        }

        // Continues only when Filters is absent, null, blank, or the empty GUID. A real link means
        // the host already exists and a plain family add applies instead.
        if (!IsUnlinkedFilterSlot(activityEntry, out var slotDiagnostic))
        {
            return new ActivityFilterTransformerBootstrapBuildResult(ActivityFilterTransformerBootstrapBuildStatus.Rejected, null, null, slotDiagnostic!);
        }

        // The new host ID must not already be a setting ID or a link target anywhere in the
        // pattern. Otherwise the new setting would clash with or be claimed by an existing link.
        if (ActivityTransformerHostMutationSemantics.FindSettingsById(document, command.FilterHostSettingId).Count != 0 ||
            ActivityTransformerHostMutationSemantics.FindSettingsLinkingHost(document, command.FilterHostSettingId).Count != 0)
        {
            return Rejected("command.filterTransformer.host.collision", "The requested first filter Transformer host ID is already present or linked.", command.FilterHostSettingId, "/WorkflowPattern");
        }

        try
        {
            // Clones both trees because the originals are needed later as the diff base and the
            // replay target.
            var initializedDocument = (JObject)state.Document.DeepClone();
            var initializedEditor = (JObject)state.EditorState.DeepClone();
            var initializedWorkflowPattern = (JArray)initializedDocument["WorkflowPattern"]!;
            // PatternIndex from the original entry is still valid in the deep clone, because
            // nothing has been appended yet.
            var initializedActivity = WorkflowTemplateTextSemantics.GetPatternSetting(initializedDocument, activityEntry.PatternIndex);
            // Starts the host with empty Filters and Transformers and copies the document's
            // version, so the family builder sees an ordinary, empty linked host.
            initializedWorkflowPattern.Add(new JObject
            {
                ["$type"] = CanonicalFilterHostSettingType,
                ["Filters"] = new JArray(),
                ["Transformers"] = new JArray(),
                ["Id"] = command.FilterHostSettingId.ToString(),
                ["Version"] = ActivityTransformerHostMutationSemantics.GetDocumentVersion(document)
            });
            // Links the activity to the new host. Together with the appended host, this gives the
            // intermediate state that the family builders expect to find.
            initializedActivity["Filters"] = command.FilterHostSettingId.ToString();
            var initialized = WorkflowDocumentState.Create(initializedDocument, initializedEditor);

            // The delegated candidate already holds the host creation, the link and the
            // Transformer add. Its own change set is discarded, and only its state and description
            // are used.
            var delegated = DelegateAdd(
                initialized,
                commandId,
                command.ActivitySettingId,
                command.FilterHostSettingId,
                command.TransformerFamily,
                command.MutationJson,
                approvedCustomTransformerCatalogActions,
                allowHistoricalCatalogReplay);
            if (!delegated.Ready || delegated.CandidateState == null)
            {
                return new ActivityFilterTransformerBootstrapBuildResult(
                    ActivityFilterTransformerBootstrapBuildStatus.Rejected,
                    null,
                    null,
                    delegated.Diagnostic);
            }

            // The family builder's description is used when present; otherwise this fixed text is
            // used.
            var description = string.IsNullOrWhiteSpace(delegated.Description) ? "Add first filter Transformer" : delegated.Description;
            // The diff runs from the caller's original state, not the intermediate one, so the
            // single change set covers host creation, linking and the add together.
            var hostChangeSet = WorkflowLegacyMutation.BuildChangeSet(
                commandId,
                description,
                null,
                state.Document,
                state.EditorState,
                delegated.CandidateState.Document,
                delegated.CandidateState.EditorState);
            var diagnostic = string.Empty;
            // An empty diff means nothing changed and is rejected. Otherwise the forward
            // operations are applied atomically to the original to prove they can be replayed.
            if (hostChangeSet.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(
                    state.Document,
                    state.EditorState,
                    hostChangeSet.ForwardOperations,
                    out var replayedDocument,
                    out var replayedEditor,
                    out diagnostic))
            {
                return Rejected("command.filterTransformer.changeSet.invalid", string.IsNullOrWhiteSpace(diagnostic) ? "The first filter Transformer add did not produce an exact change set." : diagnostic, command.ActivitySettingId, activityEntry.JsonPointer);
            }

            var candidateState = WorkflowDocumentState.Create(replayedDocument, replayedEditor);
            // Both document and editor state must match the delegated candidate exactly; any
            // difference means the diff missed or changed part of the edit.
            if (!JToken.DeepEquals(candidateState.Document, delegated.CandidateState.Document) ||
                !JToken.DeepEquals(candidateState.EditorState, delegated.CandidateState.EditorState))
            {
                return Rejected("command.filterTransformer.replay.mismatch", "The first filter Transformer add could not reproduce its requested state exactly.", command.ActivitySettingId, activityEntry.JsonPointer);
            }

            // Records the command's inputs, with the parsed mutation in place of the raw text.
            var metadata = new JObject
            {
                ["activitySettingId"] = command.ActivitySettingId.ToString(),
                ["filterHostSettingId"] = command.FilterHostSettingId.ToString(),
                ["transformerFamily"] = command.TransformerFamily,
                ["mutation"] = childMutation.DeepClone()
            };
            // Keeps the diff's operations, affected IDs and pointers, but uses the caller's
            // commandKind and this metadata.
            var bootstrapChangeSet = new WorkflowChangeSet(
                commandId,
                commandKind,
                metadata.ToString(Formatting.None),
                description,
                null,
                hostChangeSet.ForwardOperations,
                hostChangeSet.InverseOperations,
                hostChangeSet.AffectedSettingIds,
                hostChangeSet.AffectedJsonPointers);
            // The returned state is the replayed one, which has just been shown to equal the
            // delegated candidate.
            return new ActivityFilterTransformerBootstrapBuildResult(
                ActivityFilterTransformerBootstrapBuildStatus.Ready,
                bootstrapChangeSet,
                candidateState,
                Diagnostic("command.filterTransformer.ready", string.Empty, command.ActivitySettingId, activityEntry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            // Only these three exception types are converted to a rejection; any other exception
            // reaches the caller.
            return Rejected("command.filterTransformer.change.invalid", exception.Message, command.ActivitySettingId, activityEntry.JsonPointer);
        }
    }

    /// <summary>
    /// Runs the family-specific add against a state that already has a linked, empty host. Each
    /// family's result is mapped to one common shape.
    /// </summary>
    internal static DelegatedTransformerAddResult DelegateAdd(
        WorkflowDocumentState initializedState,
        Guid commandId,
        Guid activitySettingId,
        Guid transformerHostSettingId,
        string transformerFamily,
        string mutationJson,
        IReadOnlyDictionary<string, string> approvedCustomTransformerCatalogActions,
        bool allowHistoricalCatalogReplay)
    {
        // Every family builder receives this same patternVersion value.
        const string patternVersion = "[]";
        switch (transformerFamily)
        {
            // Mapping, variable, code and custom have their own builders and result types, adapted
            // inline. The simple and paired families share builders and differ only by command
            // type and kind string.
            case "mapping":
                {
                    var result = ActivityMappingMutationSemantics.Build(
                        initializedState,
                        commandId,
                        "workflow.mutateActivityMapping.v1",
                        null,
                        new MutateActivityMappingV1(activitySettingId, transformerHostSettingId, patternVersion, mutationJson));
                    return Adapt(result.Status == ActivityMappingMutationBuildStatus.Ready, result.CandidateState, result.ChangeSet?.Description, result.Diagnostic);
                }
            case "variable":
                {
                    var result = ActivityVariableMutationSemantics.Build(
                        initializedState,
                        commandId,
                        "workflow.mutateActivityVariable.v1",
                        null,
                        new MutateActivityVariableV1(activitySettingId, transformerHostSettingId, patternVersion, mutationJson));
                    return Adapt(result.Status == ActivityVariableMutationBuildStatus.Ready, result.CandidateState, result.ChangeSet?.Description, result.Diagnostic);
                }
            case "appendLine":
                // appendLine, notification and comment all go through the shared simple builder.
                return AdaptSimple(ActivitySimpleTransformerMutationSemantics.Build(initializedState, commandId, "workflow.mutateActivityAppendLine.v1", null, new MutateActivityAppendLineV1(activitySettingId, transformerHostSettingId, patternVersion, mutationJson)));
            case "notification":
                return AdaptSimple(ActivitySimpleTransformerMutationSemantics.Build(initializedState, commandId, "workflow.mutateActivityNotification.v1", null, new MutateActivityNotificationV1(activitySettingId, transformerHostSettingId, patternVersion, mutationJson)));
            case "comment":
                return AdaptSimple(ActivitySimpleTransformerMutationSemantics.Build(initializedState, commandId, "workflow.mutateActivityComment.v1", null, new MutateActivityCommentV1(activitySettingId, transformerHostSettingId, patternVersion, mutationJson)));
            case "forEach":
                // forEach and conditional both go through the shared paired builder.
                return AdaptPaired(ActivityPairedTransformerMutationSemantics.Build(initializedState, commandId, "workflow.mutateActivityForEach.v1", null, new MutateActivityForEachV1(activitySettingId, transformerHostSettingId, patternVersion, mutationJson)));
            case "conditional":
                return AdaptPaired(ActivityPairedTransformerMutationSemantics.Build(initializedState, commandId, "workflow.mutateActivityConditional.v1", null, new MutateActivityConditionalV1(activitySettingId, transformerHostSettingId, patternVersion, mutationJson)));
            case "code":
                {
                    var result = ActivityCodeTransformerMutationSemantics.Build(initializedState, commandId, "workflow.mutateActivityCodeTransformer.v1", null, new MutateActivityCodeTransformerV1(activitySettingId, transformerHostSettingId, patternVersion, mutationJson));
                    return Adapt(result.Status == ActivityCodeTransformerMutationBuildStatus.Ready, result.CandidateState, result.ChangeSet?.Description, result.Diagnostic);
                }
            case "custom":
                {
                    // Only the custom family receives the approved catalog actions and the
                    // historical replay flag.
                    var result = ActivityCustomTransformerMutationSemantics.Build(initializedState, commandId, "workflow.mutateActivityCustomTransformer.v1", null, new MutateActivityCustomTransformerV1(activitySettingId, transformerHostSettingId, patternVersion, mutationJson), approvedCustomTransformerCatalogActions, allowHistoricalCatalogReplay);
                    return Adapt(result.Status == ActivityCustomTransformerMutationBuildStatus.Ready, result.CandidateState, result.ChangeSet?.Description, result.Diagnostic);
                }
            default:
                // Build checks the family first, so this branch is reached only when DelegateAdd
                // is called directly with an unsupported family.
                return new DelegatedTransformerAddResult(false, null, string.Empty, Diagnostic("command.filterTransformer.family.invalid", "The requested filter Transformer family is not supported.", activitySettingId));
        }
    }

    /// <summary>
    /// Maps a Ready status to true; any other status is treated as not ready.
    /// </summary>
    private static DelegatedTransformerAddResult AdaptSimple(ActivitySimpleTransformerMutationBuildResult result)
        => Adapt(result.Status == ActivitySimpleTransformerMutationBuildStatus.Ready, result.CandidateState, result.ChangeSet?.Description, result.Diagnostic);

    private static DelegatedTransformerAddResult AdaptPaired(ActivityPairedTransformerMutationBuildResult result)
        => Adapt(result.Status == ActivityPairedTransformerMutationBuildStatus.Ready, result.CandidateState, result.ChangeSet?.Description, result.Diagnostic);

    /// <summary>
    /// A null description becomes an empty string, so Build's blank-check fallback applies.
    /// </summary>
    private static DelegatedTransformerAddResult Adapt(
        bool ready,
        WorkflowDocumentState? candidateState,
        string? description,
        WorkflowDiagnostic? diagnostic)
        => new(ready, candidateState, description ?? string.Empty, diagnostic);

    /// <summary>
    /// True when the activity has no usable filter link. On false, the diagnostic explains why.
    /// </summary>
    private static bool IsUnlinkedFilterSlot(WorkflowSettingEntry activityEntry, out WorkflowDiagnostic? diagnostic)
    {
        // Returned unchanged when the slot is found unlinked.
        diagnostic = Diagnostic("command.filterTransformer.link.valid", string.Empty);
        var token = activityEntry.Setting["Filters"];
        if (token == null || token.Type == JTokenType.Null)
        {
            return true;
        }

        if (token.Type != JTokenType.String)
        {
            // A non-string value, such as a number or an object, is treated as malformed rather
            // than as unlinked.
            diagnostic = Diagnostic("command.filterTransformer.link.invalid", "Filters must be a GUID string when present.", activityEntry.SettingId, activityEntry.JsonPointer + "/Filters");
            return false;
        }

        var raw = token.Value<string>() ?? string.Empty;
        // Blank strings and the empty GUID count as unlinked. Any other string counts as linked,
        // including non-GUID text: "abc" fails TryParse, skips this branch and gets host.exists.
        if (string.IsNullOrWhiteSpace(raw) || Guid.TryParse(raw, out var linkedId) && linkedId == Guid.Empty)
        {
            return true;
        }

        diagnostic = Diagnostic("command.filterTransformer.host.exists", "The bootstrap command is valid only while the activity has no linked FilterHostSetting.", activityEntry.SettingId, activityEntry.JsonPointer + "/Filters");
        return false;
    }

    /// <summary>
    /// A JObject's property names are distinct, so equal counts plus every name being in the list
    /// means the sets match exactly. This holds as long as the names passed in are distinct, as
    /// they are at the only call.
    /// </summary>
    private static bool HasExactProperties(JObject value, params string[] propertyNames)
    {
        return value.Properties().Count() == propertyNames.Length &&
            value.Properties().All(property => propertyNames.Contains(property.Name, StringComparer.Ordinal));
    }

    /// <summary>
    /// Accepts only string tokens in any format Guid.TryParse reads. value is Guid.Empty whenever
    /// the method returns false because the token is not a string.
    /// </summary>
    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return token?.Type == JTokenType.String &&
            Guid.TryParse(token.Value<string>(), out value) &&
            value != Guid.Empty;
    }

    /// <summary>
    /// Shortcut for a Rejected result with no change set or state.
    /// </summary>
    private static ActivityFilterTransformerBootstrapBuildResult Rejected(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
        => new(
            ActivityFilterTransformerBootstrapBuildStatus.Rejected,
            null,
            null,
            Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic built here has Error severity and the source "Command", including the Ready
    /// one.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(
        string code,
        string message,
        Guid? settingId = null,
        string? jsonPointer = null)
        => new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Command");
}
