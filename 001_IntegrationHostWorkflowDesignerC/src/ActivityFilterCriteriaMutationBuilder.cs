/*
 * Validates one edit to an activity's filter criteria rows and turns it into a ready change set, a
 * no-change result or a rejection diagnostic. TryReadPublicPayload checks an incoming payload's
 * shape. Build then parses the mutation, resolves the activity and its filter host, and checks
 * that the caller's expected Filters and Transformers still match the current ones. It applies the
 * mutation to clones and writes them into a deep clone of the document, creating and linking a
 * host when the activity has none. The resulting diff is accepted only if replaying it on the
 * original state rebuilds the desired document and editor state exactly. The class holds no
 * mutable state; its lookup tables are fixed when the type is initialized.
 */
#nullable enable
using Newtonsoft.Json;
using IntegrationHost.WorkflowDesigner.Core.Commands;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Parsed form of one mutation. RowIndex holds the gap index for add kinds and the row index for
/// the others. TargetGapIndex is -1 except for Move. Filter is either the supplied filter or a
/// String Condition built from a binding or a variable. Payload is a deep clone of the whole
/// mutation object, which is echoed into the change set payload.
/// </summary>
internal sealed record ParsedActivityFilterCriteriaMutation(
    ActivityFilterCriteriaMutationKind Kind,
    int RowIndex,
    int TargetGapIndex,
    JObject? Filter,
    JObject? Group,
    JObject? Starter,
    string? VariableName,
    JObject? VariableAction,
    JObject? Payload);

/// <summary>
/// Result of host lookup. When CreateHost is true, HostIndex is -1 and Host is an empty placeholder
/// object; Build then appends a real host instead of editing one.
/// </summary>
internal sealed record ActivityFilterHostResolution(
    int HostIndex,
    JObject Host,
    bool CreateHost);

/// <summary>
/// ChangeSet and CandidateState are set only for Ready. Build puts a Diagnostic on every result it
/// returns, including Ready and NoChange.
/// </summary>
internal sealed record ActivityFilterCriteriaMutationBuildResult(
    ActivityFilterCriteriaMutationBuildStatus Status,
    WorkflowChangeSet? ChangeSet,
    WorkflowDocumentState? CandidateState,
    WorkflowDiagnostic? Diagnostic);

/// <summary>
/// Edits one activity's filter criteria (the Filters rows of its private FilterHostSetting) and,
/// for the "WithVariable" kinds, adds the Set Variable pre-transformer the new condition reads.
/// Filter rows are a flat list in which a FilterGroup row starts a new group; a group is never
/// first, last or next to another group. A missing host is created by the first added row.
/// </summary>
internal static class ActivityFilterCriteriaMutationSemantics
{
    /// <summary>
    /// The names without an assembly suffix are what IsType compares against. The suffixed
    /// FilterHostSettingType and StringFilterTypeName are the forms written into newly created
    /// JSON.
    /// </summary>
    private const string StringFilterType = "DravaZo.MessageFilters.StringMessageFilter";
    private const string DateFilterType = "DravaZo.MessageFilters.DateMessageFilter";
    private const string ValidFilterType = "DravaZo.MessageFilters.ValidMessageFilter";
    private const string FilterGroupType = "DravaZo.MessageFilters.FilterGroup";
    private const string FilterHostSettingType = "DravaZo.Functions.Settings.Filters.FilterHostSetting, DravaZoWorkflow";
    private const string StringFilterTypeName = StringFilterType + ", DravaZoWorkflow";

    /// <summary>
    /// Maps wire kind names to the enum with ordinal comparison, so case must match exactly. An
    /// unknown or differently cased kind makes TryParseMutation fail.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ActivityFilterCriteriaMutationKind> Kinds =
        new Dictionary<string, ActivityFilterCriteriaMutationKind>(StringComparer.Ordinal)
        {
            ["addString"] = ActivityFilterCriteriaMutationKind.AddString,
            ["addCanonical"] = ActivityFilterCriteriaMutationKind.AddCanonical,
            ["addGroupWithStarter"] = ActivityFilterCriteriaMutationKind.AddGroupWithStarter,
            ["editString"] = ActivityFilterCriteriaMutationKind.EditString,
            ["editCanonical"] = ActivityFilterCriteriaMutationKind.EditCanonical,
            ["editGroup"] = ActivityFilterCriteriaMutationKind.EditGroup,
            ["delete"] = ActivityFilterCriteriaMutationKind.Delete,
            ["move"] = ActivityFilterCriteriaMutationKind.Move,
            ["addFromBinding"] = ActivityFilterCriteriaMutationKind.AddFromBinding,
            ["setStringBinding"] = ActivityFilterCriteriaMutationKind.SetStringBinding,
            ["addFromBindingWithVariable"] = ActivityFilterCriteriaMutationKind.AddFromBindingWithVariable,
            ["setStringBindingWithVariable"] = ActivityFilterCriteriaMutationKind.SetStringBindingWithVariable
        };

    /// <summary>
    /// The source fields of a String Condition; a binding sends them as FromPath, FromSetting,
    /// FromDirection, FromType and FromNamespaces.
    /// </summary>
    private static readonly string[] SourceProperties = ["Path", "FromSetting", "FromDirection", "FromType", "FromNamespaces"];

    /// <summary>
    /// Used by PreservesProtectedProperties for EditString. Any property outside this set, such as
    /// IncludesRepeatFields or IsValid, must be deep-equal between the current row and its
    /// replacement.
    /// </summary>
    private static readonly HashSet<string> StringEditableProperties = new(StringComparer.Ordinal)
    {
        "Path", "Comparer", "Conjunction", "Not", "NotString", "FromSetting", "FromType",
        "FromDirection", "FromNamespaces", "ToPath", "ToSetting", "ToType", "ToDirection",
        "ToNamespaces", "CaseSensitive", "Value", "StringValue", "FromFormatting", "ToFormatting"
    };

    /// <summary>
    /// In EditGroup only Conjunction may differ. Every other group property, present or absent,
    /// must stay identical.
    /// </summary>
    private static readonly HashSet<string> GroupEditableProperties = new(StringComparer.Ordinal) { "Conjunction" };

    /// <summary>
    /// Value formatting uses the Set Variable formatting options and their ranges.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (long Minimum, long Maximum)> FormattingIntegers =
        new Dictionary<string, (long, long)>(StringComparer.Ordinal)
        {
            // Ranges are inclusive. For example, Truncation 3 passes and Truncation 4 fails. The
            // two length options are read as long but capped at int.MaxValue.
            ["Encoding"] = (0, 12),
            ["TextFormat"] = (0, 4),
            ["Truncation"] = (0, 3),
            ["TruncationLength"] = (0, int.MaxValue),
            ["PaddingLength"] = (0, int.MaxValue)
        };

    /// <summary>
    /// These options accept any JSON string, including an empty one. A property found neither here
    /// nor in FormattingIntegers fails validation.
    /// </summary>
    private static readonly HashSet<string> FormattingStrings = new(StringComparer.Ordinal) { "Format", "Remove", "Replace", "ReplaceWith", "Lookup" };

    /// <summary>
    /// Checks the public payload shape and re-serializes its parts compactly into a command. The
    /// out value is a placeholder whenever false is returned. The two GUIDs are only checked to be
    /// non-empty here; Build also requires them to differ.
    /// </summary>
    internal static bool TryReadPublicPayload(JToken? payloadToken, out MutateActivityFilterCriteriaV1 command)
    {
        command = new MutateActivityFilterCriteriaV1(Guid.Empty, Guid.Empty, "[]", "[]", "{}");
        // A count of exactly five plus the name check means no property is missing and none is
        // extra. The mutation is fully parsed here only to reject it early; the parsed result is
        // discarded and Build parses it again.
        if (payloadToken is not JObject payload ||
            payload.Properties().Count() != 5 ||
            payload.Properties().Any(property => property.Name is not ("activitySettingId" or "filterHostSettingId" or "expectedFilters" or "expectedTransformers" or "mutation")) ||
            !TryReadNonEmptyGuid(payload["activitySettingId"], out var activitySettingId) ||
            !TryReadNonEmptyGuid(payload["filterHostSettingId"], out var filterHostSettingId) ||
            payload["expectedFilters"] is not JArray expectedFilters ||
            expectedFilters.Any(filter => filter is not JObject) ||
            payload["expectedTransformers"] is not JArray expectedTransformers ||
            expectedTransformers.Any(action => action is not JObject) ||
            payload["mutation"] is not JObject mutation ||
            !TryParseMutation(mutation, out _))
        {
            return false;
        }

        // Formatting.None keeps the stored strings compact. Build re-parses them, so only their
        // content matters, not their layout.
        command = new MutateActivityFilterCriteriaV1(
            activitySettingId,
            filterHostSettingId,
            expectedFilters.ToString(Formatting.None),
            expectedTransformers.ToString(Formatting.None),
            mutation.ToString(Formatting.None));
        return true;
    }

    internal static ActivityFilterCriteriaMutationBuildResult Build(
        WorkflowDocumentState state,
        Guid commandId,
        string commandKind,
        Guid? historyGroupId,
        MutateActivityFilterCriteriaV1 command)
    {
        // Checks run in a fixed order, cheapest first: command shape, activity, host, stale
        // snapshot, mutation, then diff and replay. The first failure decides the diagnostic.
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);
        // Any non-null history group ID is rejected, so each filter edit becomes its own undo
        // step.
        if (historyGroupId is not null)
        {
            return Rejected("command.filterCriteria.group.invalid", "A filter criteria edit is one discrete history item and cannot join a history group.", command.ActivitySettingId);
        }

        if (command.ActivitySettingId == Guid.Empty ||
            command.FilterHostSettingId == Guid.Empty ||
            command.ActivitySettingId == command.FilterHostSettingId)
        {
            return Rejected("command.filterCriteria.identity.invalid", "The activity and filter host must have distinct, non-empty setting IDs.", command.ActivitySettingId);
        }

        // Both expected snapshots must be JSON arrays of objects. An empty array passes.
        if (!TryParseObjects(command.ExpectedFiltersJson, out var expectedFilters) ||
            !TryParseObjects(command.ExpectedTransformersJson, out var expectedTransformers))
        {
            return Rejected("command.filterCriteria.preimage.invalid", "ExpectedFiltersJson and ExpectedTransformersJson must each contain one JSON array whose entries are all objects.", command.FilterHostSettingId);
        }

        // The null test satisfies nullable analysis; TryParseMutation returns true only with a
        // non-null result.
        if (!TryParseMutation(command.MutationJson, out var mutation) || mutation is null)
        {
            return Rejected("command.filterCriteria.mutation.invalid", "MutationJson must contain exactly one supported filter criteria operation.", command.FilterHostSettingId);
        }

        // Diagnostics from the projection and from the eligibility check are passed back unchanged
        // rather than rewrapped.
        if (!state.Projection.TryResolveLogicalActivity(command.ActivitySettingId, false, out var activityEntry, out var activityDiagnostic) ||
            activityEntry is null)
        {
            return new ActivityFilterCriteriaMutationBuildResult(ActivityFilterCriteriaMutationBuildStatus.Rejected, null, null, activityDiagnostic);
        }

        if (!ActivityTransformerHostMutationSemantics.TryValidateFilterEligibility(activityEntry, out var eligibilityDiagnostic))
        {
            return new ActivityFilterCriteriaMutationBuildResult(ActivityFilterCriteriaMutationBuildStatus.Rejected, null, null, eligibilityDiagnostic);
        }

        if (state.Document["WorkflowPattern"] is not JArray workflowPattern)
        {
            return Rejected("command.filterCriteria.document.invalid", "WorkflowPattern must be an array.", command.ActivitySettingId, "/WorkflowPattern");
        }

        if (!TryResolveHost(workflowPattern, activityEntry, command.FilterHostSettingId, out var host, out var hostDiagnostic))
        {
            return new ActivityFilterCriteriaMutationBuildResult(ActivityFilterCriteriaMutationBuildStatus.Rejected, null, null, hostDiagnostic);
        }

        // Only add kinds may create a host. Edit, delete and move need an existing row, and a new
        // host starts with no rows.
        if (host.CreateHost && !IsAdd(mutation.Kind))
        {
            return Rejected("command.filterCriteria.host.create.invalid", "A missing filter host can be created only by adding a filter row.", command.ActivitySettingId, activityEntry.JsonPointer);
        }

        // With no host yet, diagnostics point at the activity entry; otherwise they point at the
        // host's position in WorkflowPattern. For a new host both current lists are empty arrays,
        // so the caller must have sent [] for both expected snapshots.
        var hostPointer = host.CreateHost ? activityEntry.JsonPointer : $"/WorkflowPattern/{host.HostIndex}";
        var currentFilters = host.CreateHost ? new JArray() : (JArray)host.Host["Filters"]!;
        var currentTransformers = host.CreateHost ? new JArray() : (JArray)host.Host["Transformers"]!;
        // Both snapshots must still match, or row and gap indexes could address other rows.
        if (!JToken.DeepEquals(currentFilters, expectedFilters) || !JToken.DeepEquals(currentTransformers, expectedTransformers))
        {
            return Rejected("command.filterCriteria.preimage.stale", "The filter criteria changed after this edit was prepared.", command.FilterHostSettingId, hostPointer);
        }

        // TryApplyMutation works on clones, so currentFilters and currentTransformers stay intact
        // for the comparison that follows.
        if (!TryApplyMutation(state, activityEntry, currentFilters, currentTransformers, mutation, out var desiredFilters, out var desiredTransformers, out var error))
        {
            return Rejected("command.filterCriteria.mutation.rejected", error, command.ActivitySettingId, hostPointer);
        }

        // For example, with rows [A,B,C], moving row 1 to gap 2 inserts at 2-1=1 and gives [A,B,C]
        // again. That edit ends here as NoChange rather than as an empty history item.
        if (JToken.DeepEquals(desiredFilters, currentFilters) && JToken.DeepEquals(desiredTransformers, currentTransformers))
        {
            return new ActivityFilterCriteriaMutationBuildResult(
                ActivityFilterCriteriaMutationBuildStatus.NoChange,
                null,
                null,
                Diagnostic("command.filterCriteria.noChange", "The filter criteria edit leaves the filter host unchanged.", command.ActivitySettingId, hostPointer));
        }

        try
        {
            // The state's own document is never edited. The diff below compares the original with
            // this clone.
            var desiredDocument = (JObject)state.Document.DeepClone();
            var desiredPattern = (JArray)desiredDocument["WorkflowPattern"]!;
            if (host.CreateHost)
            {
                // The new host is appended at the end of WorkflowPattern. Its Version is taken
                // from the existing pattern through GetDocumentVersion.
                desiredPattern.Add(new JObject
                {
                    ["$type"] = FilterHostSettingType,
                    ["Filters"] = desiredFilters,
                    ["Transformers"] = desiredTransformers,
                    ["Id"] = command.FilterHostSettingId.ToString(),
                    ["Version"] = ActivityTransformerHostMutationSemantics.GetDocumentVersion(workflowPattern)
                });
                // Links the activity's Filters slot to the new host so it resolves through the
                // linked-host path next time.
                WorkflowTemplateTextSemantics.GetPatternSetting(desiredDocument, activityEntry.PatternIndex)["Filters"] = command.FilterHostSettingId.ToString();
            }
            else
            {
                // For an existing host, only Filters and Transformers are replaced in the clone;
                // its other properties are kept.
                var desiredHost = (JObject)desiredPattern[host.HostIndex];
                desiredHost["Filters"] = desiredFilters;
                desiredHost["Transformers"] = desiredTransformers;
            }

            var description = GetDescription(mutation.Kind);
            var desiredState = WorkflowDocumentState.Create(desiredDocument, state.EditorState);
            var diff = WorkflowLegacyMutation.BuildChangeSet(commandId, description, null, state.Document, state.EditorState, desiredState.Document, desiredState.EditorState);
            // Replaying the diff on the untouched state must rebuild the desired state exactly.
            if (diff.ForwardOperations.Count == 0 ||
                !WorkflowChangeSetApplier.TryApplyAtomically(state.Document, state.EditorState, diff.ForwardOperations, out var replayedDocument, out var replayedEditorState, out _))
            {
                return Rejected("command.filterCriteria.changeSet.invalid", "The filter criteria edit did not produce an exact change set.", command.ActivitySettingId, activityEntry.JsonPointer);
            }

            var replayed = WorkflowDocumentState.Create(replayedDocument, replayedEditorState);
            if (!JToken.DeepEquals(replayed.Document, desiredState.Document) || !JToken.DeepEquals(replayed.EditorState, desiredState.EditorState))
            {
                return Rejected("command.filterCriteria.replay.mismatch", "The filter criteria edit could not reproduce its requested state exactly.", command.ActivitySettingId, activityEntry.JsonPointer);
            }

            // The payload records the expected snapshots and the mutation exactly as parsed,
            // matching the five-property shape TryReadPublicPayload accepts.
            var payload = new JObject
            {
                ["activitySettingId"] = command.ActivitySettingId.ToString(),
                ["filterHostSettingId"] = command.FilterHostSettingId.ToString(),
                ["expectedFilters"] = expectedFilters,
                ["expectedTransformers"] = expectedTransformers,
                ["mutation"] = mutation.Payload!.DeepClone()
            };
            var changeSet = new WorkflowChangeSet(commandId, commandKind, payload.ToString(Formatting.None), description, null, diff.ForwardOperations, diff.InverseOperations, diff.AffectedSettingIds, diff.AffectedJsonPointers);
            // The candidate state is the replayed state, not desiredState, so callers get what
            // applying the change set actually yields.
            return new ActivityFilterCriteriaMutationBuildResult(
                ActivityFilterCriteriaMutationBuildStatus.Ready,
                changeSet,
                replayed,
                Diagnostic("command.filterCriteria.ready", string.Empty, command.ActivitySettingId, activityEntry.JsonPointer));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            return Rejected("command.filterCriteria.change.invalid", exception.Message, command.ActivitySettingId, activityEntry.JsonPointer);
        }
    }

    /// <summary>
    /// A JSON null or absent formatting passes; otherwise it is an object of Set Variable
    /// formatting options (Encoding, Format, TextFormat, Truncation, TruncationLength,
    /// PaddingLength, Remove, Replace, ReplaceWith, Lookup) with their types and ranges.
    /// </summary>
    internal static bool TryValidateValueFormatting(JToken? formatting)
    {
        // Both a missing token and an explicit JSON null count as no formatting.
        if (formatting is null || formatting.Type == JTokenType.Null)
        {
            return true;
        }

        // A property in FormattingStrings must be a string. Any other property must be in
        // FormattingIntegers, be an Integer token, parse as long and lie in range. For example,
        // {"Truncation":2,"Format":"x"} passes, {"Truncation":"2"} fails, and {} passes because
        // All holds over no properties.
        return formatting is JObject options && options.Properties().All(property =>
            FormattingStrings.Contains(property.Name)
                ? property.Value.Type == JTokenType.String
                : FormattingIntegers.TryGetValue(property.Name, out var range) &&
                  property.Value.Type == JTokenType.Integer &&
                  long.TryParse(property.Value.ToString(Formatting.None), out var number) &&
                  number >= range.Minimum && number <= range.Maximum);
    }

    /// <summary>
    /// A canonical criterion is a new String, Date or Valid condition: a String Condition must have
    /// the exact designer default shape; a Date Condition's sources must be available at the
    /// activity; a Valid Condition reads no source.
    /// </summary>
    internal static bool TryValidateNewCanonicalFilter(JObject filter, WorkflowDocumentState state, WorkflowSettingEntry activityEntry, out string error)
    {
        // String Conditions go through the shared String validator with the same flags the String
        // add path uses.
        if (IsType(filter, StringFilterType))
        {
            return ActivityPairedTransformerMutationSemantics.TryValidateSupportedFilter(filter, true, false, true, state, activityEntry, out error);
        }

        error = string.Empty;
        var isDate = IsType(filter, DateFilterType);
        if (!isDate && !IsType(filter, ValidFilterType))
        {
            error = "A canonical filter row must be an exact built-in String, Date or Valid condition.";
            return false;
        }

        // Conjunction must be 0 to 1, and Comparer 0 to 7 for Date or 0 to 1 for Valid. Absent
        // values pass, but an explicit JSON null fails. Not and IsValid, when present, must be
        // booleans.
        if (!IsOptionalInteger(filter["Conjunction"], 0, 1) ||
            !IsOptionalInteger(filter["Comparer"], 0, isDate ? 7 : 1) ||
            filter["Not"] is { Type: not JTokenType.Boolean } ||
            filter["IsValid"] is { Type: not JTokenType.Boolean })
        {
            error = "A condition contains an unsafe Conjunction, Comparer, Not or IsValid value.";
            return false;
        }

        // Date comparers 0 to 4 compare with a second value, the others test the field alone.
        return !isDate ||
            (TryValidateDateSource(filter, "From", state, activityEntry, out error) &&
             ((filter["Comparer"]?.Value<int>() ?? 0) > 4 || TryValidateDateSource(filter, "To", state, activityEntry, out error)));
    }

    /// <summary>
    /// Copies one side's Setting, Direction and Type into a From-named source object, filling any
    /// missing part with a fixed default. The mapping source validator then judges it.
    /// </summary>
    private static bool TryValidateDateSource(JObject filter, string side, WorkflowDocumentState state, WorkflowSettingEntry activityEntry, out string error)
    {
        var source = new JObject
        {
            ["FromSetting"] = filter[side + "Setting"]?.DeepClone() ?? Guid.Empty.ToString("D"),
            ["FromDirection"] = filter[side + "Direction"]?.DeepClone() ?? 2,
            ["FromType"] = filter[side + "Type"]?.DeepClone() ?? 7
        };
        if (ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(source, state, activityEntry, out error))
        {
            return true;
        }

        // The shared validator's wording is relabelled so the message names the Date Condition.
        error = error.Replace("Mapping", "Date Condition", StringComparison.Ordinal);
        return false;
    }

    /// <summary>
    /// Builds the desired Filters and Transformers from clones. Every successful branch ends with
    /// the group layout check on the final rows, so a valid row edit can still be rejected for
    /// leaving groups misplaced.
    /// </summary>
    private static bool TryApplyMutation(
        WorkflowDocumentState state,
        WorkflowSettingEntry activityEntry,
        JArray currentFilters,
        JArray currentTransformers,
        ParsedActivityFilterCriteriaMutation mutation,
        out JArray desiredFilters,
        out JArray desiredTransformers,
        out string error)
    {
        desiredFilters = (JArray)currentFilters.DeepClone();
        desiredTransformers = (JArray)currentTransformers.DeepClone();
        error = string.Empty;
        // For add kinds this is a gap index; for every other kind it is a row index.
        var index = mutation.RowIndex;
        JObject? row = null;
        if (IsAdd(mutation.Kind))
        {
            // Adds take a gap: with three rows, gaps 0 to 3 are allowed.
            if (index < 0 || index > currentFilters.Count)
            {
                error = "The filter insertion gap is outside the current filter list.";
                return false;
            }
        }
        else if (index < 0 || index >= currentFilters.Count || (row = currentFilters[index] as JObject) is null)
        {
            error = "The filter row index is outside the current filter list.";
            return false;
        }

        // Filter, Group and Starter are dereferenced with "!" below because TryParseMutation
        // required exactly those fields for each kind. Binding and variable kinds get a filter
        // built by the parser.
        var filter = mutation.Filter;
        switch (mutation.Kind)
        {
            case ActivityFilterCriteriaMutationKind.AddString:
            case ActivityFilterCriteriaMutationKind.AddFromBinding:
            case ActivityFilterCriteriaMutationKind.AddFromBindingWithVariable:
                if (!IsType(filter!, StringFilterType) ||
                    !ActivityPairedTransformerMutationSemantics.TryValidateSupportedFilter(filter!, true, false, true, state, activityEntry, out error))
                {
                    // The error is empty only when IsType failed, because the validator is then
                    // skipped by short-circuiting.
                    error = error.Length == 0 ? "A String Condition add must use the exact built-in String Condition type." : error;
                    return false;
                }

                // Inserting at a gap places the row before the current row at that index. For
                // example, with [A,B], gap 1 gives [A,new,B].
                desiredFilters.Insert(index, filter!.DeepClone());
                break;

            case ActivityFilterCriteriaMutationKind.AddCanonical:
                if (!TryValidateNewCanonicalFilter(filter!, state, activityEntry, out error))
                {
                    return false;
                }

                desiredFilters.Insert(index, filter!.DeepClone());
                break;

            case ActivityFilterCriteriaMutationKind.AddGroupWithStarter:
                // The group row and the condition that starts the group are inserted together.
                if (!IsType(mutation.Group!, FilterGroupType) ||
                    !ActivityPairedTransformerMutationSemantics.TryValidateSupportedFilter(mutation.Group!, false, true, true, state, activityEntry, out error) ||
                    !TryValidateNewCanonicalFilter(mutation.Starter!, state, activityEntry, out error))
                {
                    error = error.Length == 0 ? "A Group add must use the exact built-in Group type." : error;
                    return false;
                }

                // The starter goes right after the group. For example, with [A,B], gap 2 gives
                // [A,B,G,S].
                desiredFilters.Insert(index, mutation.Group!.DeepClone());
                desiredFilters.Insert(index + 1, mutation.Starter!.DeepClone());
                break;

            case ActivityFilterCriteriaMutationKind.EditString:
                // The existing row must already be a String Condition, and the replacement must
                // keep its $type and non-editable properties. The last validator flag is false
                // here, unlike the add path.
                if (!IsType(row!, StringFilterType) ||
                    !PreservesProtectedProperties(row!, filter!, StringEditableProperties) ||
                    !ActivityPairedTransformerMutationSemantics.TryValidateSupportedFilter(filter!, true, false, false, state, activityEntry, out error))
                {
                    error = error.Length == 0 ? "A String Condition edit may change only the condition's editable fields of a String Condition row." : error;
                    return false;
                }

                desiredFilters[index] = filter!.DeepClone();
                break;

            case ActivityFilterCriteriaMutationKind.EditCanonical:
                // The type may change, for example from String to Date, since the whole row is
                // replaced. No protected-property check applies.
                if (!IsType(row!, StringFilterType) && !IsType(row!, DateFilterType) && !IsType(row!, ValidFilterType))
                {
                    error = "Only a String, Date or Valid condition row can be replaced by a canonical condition.";
                    return false;
                }

                if (!TryValidateNewCanonicalFilter(filter!, state, activityEntry, out error))
                {
                    return false;
                }

                desiredFilters[index] = filter!.DeepClone();
                break;

            case ActivityFilterCriteriaMutationKind.EditGroup:
                // Only an existing Group row can be edited, and only its Conjunction may change.
                if (!IsType(row!, FilterGroupType) ||
                    !PreservesProtectedProperties(row!, mutation.Group!, GroupEditableProperties) ||
                    !ActivityPairedTransformerMutationSemantics.TryValidateSupportedFilter(mutation.Group!, false, true, false, state, activityEntry, out error))
                {
                    error = error.Length == 0 ? "A Group edit may change only the Conjunction of a Group row." : error;
                    return false;
                }

                desiredFilters[index] = mutation.Group!.DeepClone();
                break;

            case ActivityFilterCriteriaMutationKind.SetStringBinding:
            case ActivityFilterCriteriaMutationKind.SetStringBindingWithVariable:
                if (!IsType(row!, StringFilterType))
                {
                    error = "Only a String Condition row can take a bound source.";
                    return false;
                }

                // Only the condition's From side is replaced; the comparison is kept.
                var bound = (JObject)row!.DeepClone();
                // The filter here was built by the parser, so Path comes from the binding's
                // FromPath. For the variable kind, Path reads the new variable.
                foreach (var name in SourceProperties)
                {
                    bound[name] = filter![name]!.DeepClone();
                }

                // The bound row is validated as a whole because the kept comparison fields must
                // still suit the new source.
                if (!ActivityPairedTransformerMutationSemantics.TryValidateSupportedFilter(bound, true, false, false, state, activityEntry, out error))
                {
                    return false;
                }

                desiredFilters[index] = bound;
                break;

            case ActivityFilterCriteriaMutationKind.Delete:
                // Any row type may be deleted. The final layout check decides whether the
                // remaining rows are valid, for example when only a group row would be left.
                desiredFilters.RemoveAt(index);
                break;

            case ActivityFilterCriteriaMutationKind.Move:
                // The target is a gap in the list before the row is removed, so the valid range
                // runs from 0 to Count inclusive.
                if (mutation.TargetGapIndex < 0 || mutation.TargetGapIndex > currentFilters.Count)
                {
                    error = "The filter destination gap is outside the current filter list.";
                    return false;
                }

                // Removing the row first shifts every later gap down by one.
                var moved = desiredFilters[index];
                desiredFilters.RemoveAt(index);
                // For example, with [A,B,C,D], moving row 0 to gap 3 removes A to get [B,C,D] and
                // inserts at 2, giving [B,C,A,D]. Moving row 3 to gap 0 gives [D,A,B,C].
                desiredFilters.Insert(mutation.TargetGapIndex > index ? mutation.TargetGapIndex - 1 : mutation.TargetGapIndex, moved);
                break;
        }

        // Only the two WithVariable kinds carry a VariableAction; every other kind skips this
        // block.
        if (mutation.VariableAction is { } variable)
        {
            // The condition reads the variable, so the Set Variable pre-transformer is added with it.
            if (!ActivityVariableMutationSemantics.TryValidateNewVariable(variable, state, activityEntry, activityEntry.SettingId ?? Guid.Empty, out error))
            {
                return false;
            }

            // Duplicate names are compared without case against the current pre-transformers, so
            // "Total" collides with "total".
            if (currentTransformers.OfType<JObject>().Any(action => string.Equals(action["VariableName"]?.ToString(), mutation.VariableName, StringComparison.OrdinalIgnoreCase)))
            {
                error = $"A filter pre-transformer already sets the variable '{mutation.VariableName}'.";
                return false;
            }

            // The Set Variable action is appended after the existing pre-transformers.
            desiredTransformers.Add(variable.DeepClone());
        }

        // This runs for every kind, so Delete and Move must also leave a valid group layout.
        return ActivityPairedTransformerMutationSemantics.TryValidateGroupLayout(desiredFilters, out error);
    }

    /// <summary>
    /// An unlinked Filters slot (absent, null, blank or the empty GUID) gets a new host under the
    /// requested ID; a linked slot must resolve, through the shared host rules, to that same
    /// private FilterHostSetting.
    /// </summary>
    private static bool TryResolveHost(JArray workflowPattern, WorkflowSettingEntry activityEntry, Guid hostId, out ActivityFilterHostResolution host, out WorkflowDiagnostic diagnostic)
    {
        // Placeholders only; callers read host only when true is returned.
        host = null!;
        diagnostic = Diagnostic("command.filterCriteria.host.valid", string.Empty);
        var link = activityEntry.Setting["Filters"];
        var linkText = link?.Type == JTokenType.String ? link.Value<string>() : null;
        // The slot counts as unlinked when it is absent, a JSON null, a blank string, or a string
        // that parses to the empty GUID. Any other value, including a non-string, goes to the
        // shared resolver.
        if (link is null || link.Type == JTokenType.Null ||
            (linkText is not null && (string.IsNullOrWhiteSpace(linkText) || (Guid.TryParse(linkText, out var linked) && linked == Guid.Empty))))
        {
            // A new host ID must be neither an existing setting's ID nor already linked from any
            // setting.
            if (ActivityTransformerHostMutationSemantics.FindSettingsById(workflowPattern, hostId).Count != 0 ||
                ActivityTransformerHostMutationSemantics.FindSettingsLinkingHost(workflowPattern, hostId).Count != 0)
            {
                diagnostic = Diagnostic("command.filterCriteria.host.collision", "The requested filter host ID is already present or linked.", hostId, "/WorkflowPattern");
                return false;
            }

            host = new ActivityFilterHostResolution(-1, new JObject(), true);
            return true;
        }

        if (!ActivityTransformerHostMutationSemantics.TryResolve(workflowPattern, activityEntry, hostId, out var context, out diagnostic))
        {
            return false;
        }

        // The shared resolver may describe another host kind or a host still to be created. Only
        // an existing filter pre-transformer host counts as a match.
        if (context.Kind != ActivityTransformerHostKind.FilterPreTransformers || context.CreateHost || context.Host is null)
        {
            diagnostic = Diagnostic("command.filterCriteria.host.mismatch", "The supplied host ID is not the selected activity's linked FilterHostSetting.", activityEntry.SettingId, activityEntry.JsonPointer + "/Filters");
            return false;
        }

        host = new ActivityFilterHostResolution(context.HostIndex, context.Host, false);
        return true;
    }

    /// <summary>
    /// Only JSON and argument exceptions from parsing are turned into false; any other exception
    /// propagates.
    /// </summary>
    private static bool TryParseMutation(string mutationJson, out ParsedActivityFilterCriteriaMutation? mutation)
    {
        mutation = null;
        try
        {
            return WorkflowJsonSemantics.ParseToken(mutationJson) is JObject value && TryParseMutation(value, out mutation);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each kind takes exactly its own fields: adds a "gapIndex", the others a "rowIndex"; move
    /// also a "targetGapIndex"; String and canonical kinds a "filter"; group kinds a "group" (and
    /// a "starter"); binding kinds a "binding" with FromPath, FromSetting, FromDirection, FromType
    /// and FromNamespaces; variable kinds a Set Variable "variable" whose value the condition reads.
    /// </summary>
    private static bool TryParseMutation(JObject value, out ParsedActivityFilterCriteriaMutation? mutation)
    {
        mutation = null;
        // A missing, non-string or unknown kind fails before any other field is read.
        if (value["kind"] is not { Type: JTokenType.String } kindToken ||
            !Kinds.TryGetValue(kindToken.Value<string>()!, out var kind))
        {
            return false;
        }

        // The default arm is reached only by SetStringBindingWithVariable, the one kind not
        // listed.
        string[] fields = kind switch
        {
            ActivityFilterCriteriaMutationKind.AddString or ActivityFilterCriteriaMutationKind.AddCanonical => ["gapIndex", "filter"],
            ActivityFilterCriteriaMutationKind.AddGroupWithStarter => ["gapIndex", "group", "starter"],
            ActivityFilterCriteriaMutationKind.EditString or ActivityFilterCriteriaMutationKind.EditCanonical => ["rowIndex", "filter"],
            ActivityFilterCriteriaMutationKind.EditGroup => ["rowIndex", "group"],
            ActivityFilterCriteriaMutationKind.Delete => ["rowIndex"],
            ActivityFilterCriteriaMutationKind.Move => ["rowIndex", "targetGapIndex"],
            ActivityFilterCriteriaMutationKind.AddFromBinding => ["gapIndex", "binding"],
            ActivityFilterCriteriaMutationKind.SetStringBinding => ["rowIndex", "binding"],
            ActivityFilterCriteriaMutationKind.AddFromBindingWithVariable => ["gapIndex", "variable"],
            _ => ["rowIndex", "variable"]
        };
        // Requires exactly the kind plus its fields, each Index field an integer within int range
        // and every other field an object. For example, {"kind":"delete","rowIndex":2} passes,
        // while adding "filter" makes three properties and fails. Negative indexes pass here and
        // are range-checked in TryApplyMutation.
        if (value.Properties().Count() != fields.Length + 1 ||
            value.Properties().Any(property => property.Name != "kind" && !fields.Contains(property.Name)) ||
            fields.Any(field => field.EndsWith("Index", StringComparison.Ordinal) ? !TryReadInt32(value[field], out _) : value[field] is not JObject))
        {
            return false;
        }

        // The first field of every kind is gapIndex or rowIndex, so this reads whichever the kind
        // uses. Its result is already known to be true.
        TryReadInt32(value[fields[0]], out var rowIndex);
        // Only Move carries a target gap; all other kinds get -1.
        var targetGapIndex = kind == ActivityFilterCriteriaMutationKind.Move ? value["targetGapIndex"]!.Value<int>() : -1;
        var filter = (value["filter"] as JObject)?.DeepClone() as JObject;
        string? variableName = null;
        JObject? variable = null;
        // The binding must have exactly the five From properties. Their value types are not
        // checked here but by the later String Condition validation.
        if (value["binding"] is JObject binding)
        {
            if (binding.Properties().Count() != 5 ||
                binding.Properties().Any(property => property.Name is not ("FromPath" or "FromSetting" or "FromDirection" or "FromType" or "FromNamespaces")))
            {
                return false;
            }

            // FromPath becomes the condition's Path; the other four keep their names.
            filter = CreateStringCondition(binding["FromPath"]!, binding["FromSetting"]!, binding["FromDirection"]!, binding["FromType"]!, binding["FromNamespaces"]!);
        }
        else if (value["variable"] is JObject variableAction)
        {
            // The new condition reads the variable's text value.
            variableName = variableAction["VariableName"]?.Type == JTokenType.String ? variableAction["VariableName"]!.Value<string>() : null;
            // The name must be non-blank, carry no surrounding whitespace, and contain no brace or
            // colon, because it is embedded as "${name}" in the condition's Path.
            if (string.IsNullOrWhiteSpace(variableName) || variableName != variableName.Trim() || variableName.IndexOfAny(['{', '}', ':']) >= 0)
            {
                return false;
            }

            // The whole Set Variable action is kept for TryApplyMutation to validate and append.
            variable = (JObject)variableAction.DeepClone();
            // The variable condition uses the empty-GUID setting and the same direction and type
            // literals that CreateStringCondition gives the To side.
            filter = CreateStringCondition("${" + variableName + "}", Guid.Empty.ToString("D"), 2, 7, new JObject());
        }

        // The full mutation object is cloned into Payload so Build can record it in the change set
        // unchanged.
        mutation = new ParsedActivityFilterCriteriaMutation(
            kind,
            rowIndex,
            targetGapIndex,
            filter,
            (value["group"] as JObject)?.DeepClone() as JObject,
            (value["starter"] as JObject)?.DeepClone() as JObject,
            variableName,
            variable,
            (JObject)value.DeepClone());
        return true;
    }

    /// <summary>
    /// The designer's default String Condition ("is equal to" a text value) over the given source.
    /// </summary>
    private static JObject CreateStringCondition(JToken path, JToken setting, JToken direction, JToken type, JToken namespaces) => new()
    {
        ["$type"] = StringFilterTypeName,
        ["Path"] = path.DeepClone(),
        ["Comparer"] = 0,
        ["Conjunction"] = 0,
        ["Not"] = false,
        ["NotString"] = "is",
        ["FromSetting"] = setting.DeepClone(),
        ["FromType"] = type.DeepClone(),
        ["FromDirection"] = direction.DeepClone(),
        ["FromNamespaces"] = namespaces.DeepClone(),
        ["ToSetting"] = Guid.Empty.ToString("D"),
        ["ToType"] = 7,
        ["ToDirection"] = 2,
        ["ToNamespaces"] = new JObject(),
        ["IncludesRepeatFields"] = true,
        ["IsValid"] = true
    };

    /// <summary>
    /// The $type and every property outside the editable set must be the same on both sides.
    /// </summary>
    private static bool PreservesProtectedProperties(JObject current, JObject replacement, IReadOnlySet<string> editableProperties) =>
        JToken.DeepEquals(current["$type"], replacement["$type"]) &&
        current.Properties().Select(property => property.Name)
            .Union(replacement.Properties().Select(property => property.Name))
            .All(name => name == "$type" || editableProperties.Contains(name) || JToken.DeepEquals(current[name], replacement[name]));

    /// <summary>
    /// These five kinds take a gap index, and they are the only kinds allowed to create a missing
    /// host.
    /// </summary>
    private static bool IsAdd(ActivityFilterCriteriaMutationKind kind) => kind is
        ActivityFilterCriteriaMutationKind.AddString or
        ActivityFilterCriteriaMutationKind.AddCanonical or
        ActivityFilterCriteriaMutationKind.AddGroupWithStarter or
        ActivityFilterCriteriaMutationKind.AddFromBinding or
        ActivityFilterCriteriaMutationKind.AddFromBindingWithVariable;

    /// <summary>
    /// Passes requireAssembly: true to the shared exact-type check, so a $type is judged by the
    /// stricter form of that check.
    /// </summary>
    private static bool IsType(JObject filter, string typeName) =>
        ActivityTransformerHostMutationSemantics.IsExactWorkflowType(filter["$type"], typeName, requireAssembly: true);

    /// <summary>
    /// An absent token passes. An explicit JSON null is a token whose type is not Integer, so it
    /// fails.
    /// </summary>
    private static bool IsOptionalInteger(JToken? token, int minimum, int maximum) =>
        token is null || (TryReadInt32(token, out var value) && value >= minimum && value <= maximum);

    /// <summary>
    /// An empty array passes. Any parsed value that is not an array, or any entry that is not an
    /// object, fails.
    /// </summary>
    private static bool TryParseObjects(string json, out JArray array)
    {
        array = new JArray();
        try
        {
            if (WorkflowJsonSemantics.ParseToken(json) is not JArray parsed || parsed.Any(item => item is not JObject))
            {
                return false;
            }

            array = parsed;
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only a JSON string that parses to a non-empty GUID; other token types fail.
    /// </summary>
    private static bool TryReadNonEmptyGuid(JToken? token, out Guid value)
    {
        value = Guid.Empty;
        return token?.Type == JTokenType.String && Guid.TryParse(token.Value<string>(), out value) && value != Guid.Empty;
    }

    /// <summary>
    /// Requires an Integer token whose text fits in int. For example, 3000000000 is an Integer
    /// token but fails to parse and is rejected.
    /// </summary>
    private static bool TryReadInt32(JToken? token, out int value)
    {
        value = 0;
        return token?.Type == JTokenType.Integer &&
            int.TryParse(token.ToString(Formatting.None), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The default arm covers the four non-group add kinds.
    /// </summary>
    private static string GetDescription(ActivityFilterCriteriaMutationKind kind) => kind switch
    {
        ActivityFilterCriteriaMutationKind.AddGroupWithStarter => "Add filter group",
        ActivityFilterCriteriaMutationKind.EditGroup => "Edit filter group",
        ActivityFilterCriteriaMutationKind.Delete => "Delete filter condition",
        ActivityFilterCriteriaMutationKind.Move => "Move filter condition",
        ActivityFilterCriteriaMutationKind.EditString or ActivityFilterCriteriaMutationKind.EditCanonical => "Edit filter condition",
        ActivityFilterCriteriaMutationKind.SetStringBinding or ActivityFilterCriteriaMutationKind.SetStringBindingWithVariable => "Bind filter condition",
        _ => "Add filter condition"
    };

    /// <summary>
    /// Rejections carry no change set and no candidate state, only the diagnostic.
    /// </summary>
    private static ActivityFilterCriteriaMutationBuildResult Rejected(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(ActivityFilterCriteriaMutationBuildStatus.Rejected, null, null, Diagnostic(code, message, settingId, jsonPointer));

    /// <summary>
    /// Every diagnostic built here has Error severity and the "Command" source, including the ready
    /// and no-change ones.
    /// </summary>
    private static WorkflowDiagnostic Diagnostic(string code, string message, Guid? settingId = null, string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Command");
}
