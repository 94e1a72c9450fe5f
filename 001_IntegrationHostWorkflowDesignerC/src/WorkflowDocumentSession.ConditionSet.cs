/*
 * Applies one condition-set command to a deep copy of the workflow document and returns a preview
 * of the change. The owner's Filters array holds groups of criteria split by separator rows. A
 * parallel uses array links each group, by position, to a shared set in the registry on the first
 * pattern entry. Once the owner is found and matches the expected copy, one action edits filters,
 * uses and registry together. The candidate is then compared, validated and diffed against the
 * current document. Any InvalidOperationException raised on the way becomes a rejected preview
 * with its message.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public sealed partial class WorkflowDocumentSession
{
    /// <summary>
    /// The $type of the separator row that "add" writes between the previous group and the new one;
    /// it carries the group's Conjunction.
    /// </summary>
    private const string FilterGroupTypeName = "DravaZo.MessageFilters.FilterGroup, DravaZoWorkflow";

    /// <summary>
    /// Edits the condition groups of one owner (a host setting's Filters, or a conditional action in
    /// the host's collectionName array, Transformers by default) and the shared sets they use. The
    /// owner must still match expectedOwner. Actions: add (a group from criteria, or a use of the
    /// set reuseSetId), edit (the criteria of group groupIndex; in-sync uses of its set follow),
    /// rename (customName and description of the group's set), detach (the group keeps its rows and
    /// leaves its set), delete (the group) and moveCriterion (the row criterionIndex to the gap
    /// targetGapIndex). Hosts are never added or removed, so the change replaces whole host rows.
    /// </summary>
    private WorkflowCommandPreview PreviewMutateWorkflowConditionSet(
        WorkflowCommandEnvelope envelope,
        WorkflowExecutionOptions options)
    {
        // The action must be a JSON string. Other members are read later and may be absent, so
        // this check covers only what every action needs.
        if (envelope.GetPayloadClone() is not JObject payload
            || !TryReadGuid(payload, "ownerSettingId", required: true, out var ownerSettingId)
            || payload["expectedOwner"] is not JObject expectedOwner
            || payload["action"]?.Type != JTokenType.String)
        {
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, diagnostics:
                [Diagnostic("command.payload.invalid", "MutateWorkflowConditionSetV1 requires an owner setting ID, the expected owner and an action.")]);
        }

        // Reads an optional integer member. A missing member, a float or a numeric string all give
        // null, so callers fall back to their defaults.
        int? Number(string name) => payload[name]?.Type == JTokenType.Integer ? payload[name]!.Value<int>() : null;
        // All edits go to this clone. state.Document stays as it was, so the no-change test and
        // the diff below can compare against it.
        var candidate = (JObject)state.Document.DeepClone();
        try
        {
            // The host is found by parsing each setting's Id. A setting whose Id is missing or not
            // a GUID is skipped, not reported.
            var host = (candidate["WorkflowPattern"] as JArray)?.OfType<JObject>().FirstOrDefault(setting =>
                Guid.TryParse(setting["Id"]?.ToString(), out var id) && id == ownerSettingId);
            // With conditionalActionIndex, the owner is that element of the named collection
            // (Transformers when collectionName is absent or not a string). ElementAtOrDefault
            // gives null for an index out of range, which the Filters check below reports.
            var owner = Number("conditionalActionIndex") is { } actionIndex
                ? (host?[payload["collectionName"]?.Type == JTokenType.String ? payload["collectionName"]!.ToString() : "Transformers"] as JArray)
                    ?.ElementAtOrDefault(actionIndex) as JObject
                : host;
            if (owner?["Filters"] is not JArray filters)
                throw new InvalidOperationException("The condition owner was not found.");
            // The stale check runs on the untouched owner, before any action changes the
            // candidate.
            if (!ConditionSetLiteralJsonMatches(owner, expectedOwner))
            {
                return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, diagnostics:
                    [Diagnostic("conditionSet.owner.stale", "The condition owner changed since the command was made.", ownerSettingId)]);
            }

            WorkflowConditionSetSourceValidation.ValidateOwnerAttachment(candidate, owner);
            // One view per group in Filters order. StartIndex, Count and SetId below come from
            // these views and describe the owner before this action.
            var views = WorkflowConditionSetSemantics.GetSets(candidate, owner);
            var action = payload["action"]!.ToString();
            // A missing groupIndex means group 0. "add" ignores it, so a null view is fine there.
            var groupIndex = Number("groupIndex") ?? 0;
            var view = groupIndex >= 0 && groupIndex < views.Count ? views[groupIndex] : null;
            if (action is "edit" or "rename" or "detach" or "delete" && view is null)
                throw new InvalidOperationException($"The condition group {groupIndex} does not exist.");
            // May be null when the owner has never used a set; "add" creates it and "detach"
            // rejects it.
            var uses = owner[WorkflowConditionSetSemantics.UsesPropertyName] as JArray;
            // Only "add" may create the registry. For other actions on a document without one, a
            // detached empty array is returned, so "rename" finds no set and throws.
            var sets = ConditionSetRegistry(candidate, create: action == "add");

            switch (action)
            {
                case "add":
                {
                    JObject? reused = null;
                    if (TryReadGuid(payload, "reuseSetId", required: false, out var reuseSetId) && reuseSetId is { } setId)
                    {
                        reused = sets.OfType<JObject>().FirstOrDefault(set => Guid.TryParse(set["Id"]?.ToString(), out var id) && id == setId)
                            ?? throw new InvalidOperationException("The condition set to reuse does not exist.");
                    }
                    // A reused set supplies its own criteria, and payload criteria are then
                    // ignored. Either way ReadSetCriteria returns a checked clone.
                    var rows = ReadSetCriteria(reused?["Criteria"] ?? payload["criteria"]);
                    WorkflowConditionSetSourceValidation.ValidateNewCriteria(candidate, owner, rows);
                    // A separator goes in only when groups already exist. For example, an empty
                    // Filters list gets just the rows, while a list with one group gets separator,
                    // then rows.
                    if (filters.Count > 0)
                        filters.Add(new JObject { ["$type"] = FilterGroupTypeName, ["Conjunction"] = Number("conjunction") ?? 0, ["IsValid"] = true });
                    // Rows are cloned again because the same JArray is also stored in the new set
                    // below, and a token can have only one parent.
                    foreach (var row in rows) filters.Add(row.DeepClone());
                    if (reused is null)
                    {
                        // The new set takes the command id, so a replayed command makes the same set.
                        sets.Add(new JObject
                        {
                            ["Id"] = envelope.CommandId.ToString("D"),
                            ["CustomName"] = ReadSetText(payload["customName"], 64, "name"),
                            ["Description"] = ReadSetText(payload["description"], 240, "description"),
                            ["ReceiverOnly"] = false,
                            ["Criteria"] = rows.DeepClone(),
                        });
                    }
                    // Uses are positional, one per group, so the groups before get an empty entry.
                    if (uses is null) owner[WorkflowConditionSetSemantics.UsesPropertyName] = uses = [];
                    while (uses.Count < views.Count) uses.Add(JValue.CreateNull());
                    // Example: an owner with two groups and no uses ends with [null, null,
                    // {SetId}]. The new group is the third.
                    uses.Add(new JObject { ["SetId"] = reused?["Id"]?.ToString() ?? envelope.CommandId.ToString("D") });
                    break;
                }
                case "edit":
                {
                    var rows = ReadSetCriteria(payload["criteria"]);
                    WorkflowConditionSetSourceValidation.ValidateNewCriteria(candidate, owner, rows);
                    // Removing at the same index Count times deletes the whole group, because
                    // later rows shift down into StartIndex.
                    for (var row = 0; row < view!.Count; row++) filters.RemoveAt(view.StartIndex);
                    // Inserting the reversed rows at one index puts them back in order: [a, b, c]
                    // goes in as c, then b before it, then a.
                    foreach (var row in rows.Reverse()) filters.Insert(view.StartIndex, row.DeepClone());
                    // Gets both the original document and the edited candidate, so it can see
                    // which set the edited group was using.
                    WorkflowConditionSetSemantics.SynchronizeDocumentEdits(state.Document, candidate, envelope.CommandId);
                    break;
                }
                case "rename":
                {
                    var set = sets.OfType<JObject>().FirstOrDefault(item => Guid.TryParse(item["Id"]?.ToString(), out var id) && id == view!.SetId)
                        ?? throw new InvalidOperationException("The condition group does not use a condition set.");
                    set["CustomName"] = ReadSetText(payload["customName"], 64, "name");
                    set["Description"] = ReadSetText(payload["description"], 240, "description");
                    break;
                }
                case "detach":
                    // Detaching needs a set on the group and a uses entry at its position; a
                    // shorter uses array means the group has no link.
                    if (view!.SetId is null || uses is null || groupIndex >= uses.Count)
                        throw new InvalidOperationException("The condition group does not use a condition set.");
                    // A null entry, not a removal, keeps the positions of the later groups' uses.
                    uses[groupIndex] = JValue.CreateNull();
                    break;
                case "delete":
                {
                    // This uses the pre-delete view, so StartIndex-1 below is still the separator
                    // in front of the group.
                    for (var row = 0; row < view!.Count; row++) filters.RemoveAt(view.StartIndex);
                    // The separator in front of the group goes with it; the first group takes the
                    // separator after it instead.
                    if (groupIndex > 0) filters.RemoveAt(view.StartIndex - 1);
                    else if (views.Count > 1) filters.RemoveAt(view.StartIndex);
                    // Uses shift down with the groups. A uses array shorter than groupIndex+1, or
                    // no uses array at all, is left alone.
                    if (groupIndex < uses?.Count) uses.RemoveAt(groupIndex);
                    break;
                }
                case "moveCriterion":
                {
                    // A missing index becomes -1, which the range check rejects.
                    var from = Number("criterionIndex") ?? -1;
                    var gap = Number("targetGapIndex") ?? -1;
                    // A gap runs from 0 (before the first row) to Count (after the last row). The
                    // moved row must be a supported criterion, not a separator.
                    if (from < 0 || from >= filters.Count || gap < 0 || gap > filters.Count
                        || filters[from] is not JObject moved || !IsSupportedSetCriterion(moved))
                    {
                        throw new InvalidOperationException("The criterion or its target place does not exist.");
                    }
                    filters.RemoveAt(from);
                    // Removing the row shifts later gaps down by one. Example: with 5 rows, moving
                    // row 1 to gap 4 inserts at 3, just before the original row 4.
                    filters.Insert(gap > from ? gap - 1 : gap, moved);
                    // A move can empty a group or put two separators side by side; the layout
                    // check rejects such results.
                    if (!ActivityPairedTransformerMutationSemantics.TryValidateGroupLayout(filters, out var layoutError))
                        throw new InvalidOperationException(layoutError);
                    WorkflowConditionSetSemantics.SynchronizeDocumentEdits(state.Document, candidate, envelope.CommandId);
                    break;
                }
                default:
                    throw new InvalidOperationException($"Condition set action '{action}' is not supported.");
            }

            // Some actions can leave the document unchanged, for example a rename to the same
            // text. That case is reported as no change, before validation and diffing.
            if (JToken.DeepEquals(candidate, state.Document))
                return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.NoChange);
            WorkflowConditionSetSourceValidation.Validate(state.Document, candidate);
            var changeSet = BuildConditionSetMoveChangeSet(envelope, options, state.Document, candidate);
            // Only the affected setting IDs are replaced; every other field of the built change
            // set is copied as is. IDs that fail to parse are dropped.
            var affected = ((JArray)candidate["WorkflowPattern"]!).OfType<JObject>()
                .Where(IsSettingNewToPattern)
                .Select(setting => Guid.TryParse(setting["Id"]?.ToString(), out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty);
            return BuildReadyPreview(envelope, options, new WorkflowChangeSet(
                changeSet.CommandId,
                changeSet.CommandKind,
                changeSet.CommandPayloadJson,
                changeSet.Description,
                changeSet.HistoryGroupId,
                changeSet.ForwardOperations,
                changeSet.InverseOperations,
                affected,
                changeSet.AffectedJsonPointers));
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is turned into a rejection; other exception types
            // reach the caller.
            return CreatePreview(envelope, options, WorkflowCommandPreviewStatus.Rejected, diagnostics:
                [Diagnostic("conditionSet.edit.rejected", exception.Message, ownerSettingId)]);
        }
    }

    /// <summary>The Sets array of the receiver's registry; an add creates a version 1 registry when there is none.</summary>
    private static JArray ConditionSetRegistry(JObject document, bool create)
    {
        // The registry lives on the first entry of WorkflowPattern, whatever that entry's type.
        var receiver = (document["WorkflowPattern"] as JArray)?.FirstOrDefault() as JObject
            ?? throw new InvalidOperationException("The workflow has no receiver to hold condition sets.");
        if (receiver[WorkflowConditionSetSemantics.RegistryPropertyName]?["Sets"] is JArray sets)
            return sets;
        // A registry is created only when the property is missing or JSON null, with Version 1 and
        // an empty Sets array. Any other existing value gives a detached empty array.
        if (create && receiver[WorkflowConditionSetSemantics.RegistryPropertyName] is null or { Type: JTokenType.Null })
        {
            sets = [];
            receiver[WorkflowConditionSetSemantics.RegistryPropertyName] = new JObject { ["Version"] = 1, ["Sets"] = sets };
            return sets;
        }
        return [];
    }

    /// <summary>A set's criteria: one or more simple canonical criteria, with no group separators.</summary>
    private static JArray ReadSetCriteria(JToken? token)
    {
        // Rejects a missing token, an empty array and any row that is not a supported criterion
        // object, such as a group separator.
        if (token is not JArray { Count: > 0 } rows || rows.Any(row => row is not JObject criterion || !IsSupportedSetCriterion(criterion)))
            throw new InvalidOperationException("A condition set needs one or more string, date or validity criteria.");
        return (JArray)rows.DeepClone();
    }
}
