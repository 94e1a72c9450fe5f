/*
 * Checks that the sources used by edited condition sets can be used at every activity attached to
 * each set's workflow host, and throws InvalidOperationException on the first failure. Validate
 * builds one candidate state and one availability context, then skips any owner whose Filters
 * array is unchanged from the earlier document. For each remaining owner it resolves the attached
 * activities with GetActivities and passes the criteria to ValidateCriteria. ValidateCriteria
 * rewrites each side of a criterion into a From-shaped source, checks that source against the
 * activity, and sends direction-2 sources to ValidateExpressions, which scans their text for
 * ${...} references. A cache of variable definitions, keyed by name, is shared across all owners
 * in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Validates the sources used by an edited condition set at every activity
/// the condition set is attached to.
/// </summary>
public static class WorkflowConditionSetSourceValidation
{
    /// <summary>
    /// The earlier document is read only by looking up each owner's path in it. An owner with no
    /// counterpart there counts as changed and is always checked.
    /// </summary>
    public static void Validate(JObject beforeDocument, JObject candidateDocument)
    {
        var candidate = WorkflowDocumentState.Create(candidateDocument, new JObject());
        var availability = WorkflowBindingSourceAvailabilityContext.Create(candidate);
        // Keys ignore case, so "Total" and "total" share one cached set of defining activities for
        // the whole Validate call.
        var variableDefinitions =
            new Dictionary<string, WorkflowSettingEntry[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var owner in WorkflowConditionSetSemantics.GetPredicateOwners(candidate.Document))
        {
            var oldOwner = beforeDocument.SelectToken(owner.Path) as JObject;
            // Only an owner that existed before with deep-equal Filters is skipped, so an unedited
            // condition set is never revalidated even if the activities around it changed.
            if (oldOwner != null && JToken.DeepEquals(oldOwner["Filters"], owner["Filters"]))
            {
                continue;
            }

            // GetActivities returns an array, so a missing host or attachment throws here, before
            // any criterion is read. A missing or non-array Filters becomes an empty array, so
            // such an owner is checked only for attachment.
            ValidateCriteria(
                candidate,
                availability,
                GetActivities(candidate, owner),
                owner["Filters"] as JArray ?? new JArray(),
                variableDefinitions);
        }
    }

    /// <summary>
    /// Checks run activity by activity, then criterion by criterion, then From before To. The first
    /// failing check throws, so no later checks run.
    /// </summary>
    internal static void ValidateCriteria(
        WorkflowDocumentState candidate,
        WorkflowBindingSourceAvailabilityContext availability,
        IEnumerable<WorkflowSettingEntry> activities,
        JArray criteria,
        Dictionary<string, WorkflowSettingEntry[]> variableDefinitions)
    {
        foreach (var activity in activities)
        {
            foreach (var item in criteria.OfType<JObject>())
            {
                // Only the text before the first comma of "$type" is compared, which drops any
                // assembly part: "A.B, Lib" becomes "A.B". A missing "$type" gives an empty
                // string, which matches no special case, so both sides are checked.
                var type = item["$type"]?.ToString()?.Split(',')[0] ?? string.Empty;
                // FilterGroup items are skipped entirely, and neither of their sides is checked.
                if (type == "DravaZo.MessageFilters.FilterGroup")
                {
                    continue;
                }

                // We inspect both sides of a comparison. Some filters and
                // comparers use a fixed destination value on the To side,
                // which is not a source and is skipped.
                foreach (var side in new[] { "From", "To" })
                {
                    // A missing Comparer counts as 0.
                    var comparer = item["Comparer"] is { } comparerToken
                        ? comparerToken.Value<int>() : 0;
                    // The To side is skipped for every ValidMessageFilter. It is also skipped for
                    // a StringMessageFilter whose comparer is outside 0–5 and 12, and for a
                    // DateMessageFilter whose comparer is outside 0–4. For example, a
                    // StringMessageFilter with comparer 7 skips To, but one with comparer 12
                    // checks it.
                    var isFixedDestinationComparer =
                        side == "To" &&
                        (type == "DravaZo.MessageFilters.ValidMessageFilter" ||
                         (type == "DravaZo.MessageFilters.StringMessageFilter" && comparer is not (>= 0 and <= 5 or 12)) ||
                         (type == "DravaZo.MessageFilters.DateMessageFilter" && comparer is not (>= 0 and <= 4)));
                    if (isFixedDestinationComparer)
                    {
                        continue;
                    }

                    // Both sides are renamed to From* keys so the identity check sees one shape.
                    // The From side reads "Path" and the To side reads "ToPath". Defaults are an
                    // empty path, the empty GUID setting, direction 2, and type 7 for From or 0
                    // for To. Values are cloned so later overrides never touch the criterion.
                    var source = new JObject
                    {
                        ["FromPath"] = item[side == "From" ? "Path" : "ToPath"]?.DeepClone() ?? new JValue(string.Empty),
                        ["FromSetting"] = item[side + "Setting"]?.DeepClone() ?? new JValue(Guid.Empty.ToString("D")),
                        ["FromDirection"] = item[side + "Direction"]?.DeepClone() ?? new JValue(2L),
                        ["FromType"] = item[side + "Type"]?.DeepClone() ??
                            new JValue(side == "From" ? 7 : 0),
                        ["FromNamespaces"] = item[side + "Namespaces"]?.DeepClone() ?? new JObject(),
                    };
                    // When the To path is absent, the plain To value is
                    // checked as the source text instead.
                    if (side == "To" && item["ToPath"] == null && item["Value"] != null)
                    {
                        // This applies only when ToPath is absent. A Value on the To side then
                        // always becomes direction-2 text, whatever the other To fields say.
                        source["FromPath"] = item["Value"]!.ToString();
                        source["FromDirection"] = 2;
                        source["FromType"] = 7;
                        source["FromSetting"] = Guid.Empty.ToString("D");
                    }
                    // Any direction-2 source has its type forced to 7 and its setting cleared. A
                    // stored Setting id is therefore ignored for such sources.
                    if (source["FromDirection"]!.Value<int>() == 2)
                    {
                        source["FromType"] = 7;
                        source["FromSetting"] = Guid.Empty.ToString("D");
                    }
                    // The validator's message is appended to a fixed prefix, so callers see "This
                    // group cannot be used at this activity: " followed by the reason.
                    if (!ActivityMappingMutationSemantics.TryValidateActivityTransformerSourceIdentity(
                            source, candidate, activity, out var message))
                    {
                        throw new InvalidOperationException(
                            "This group cannot be used at this activity: " + message);
                    }
                    // Only text sources are scanned for ${...} references. Other directions are
                    // covered by the identity check alone.
                    if (source["FromDirection"]!.Value<int>() == 2)
                    {
                        ValidateExpressions(
                            candidate, availability, activity, source["FromPath"]!.ToString(), variableDefinitions);
                    }
                }
            }
        }
    }

    /// <summary>
    /// This throws the same errors as GetActivities when the owner has no workflow host or no
    /// attached activity. The resolved activities are discarded.
    /// </summary>
    internal static void ValidateOwnerAttachment(JObject document, JObject owner)
    {
        // Resolves the owner's activities only to surface attachment errors.
        GetActivities(WorkflowDocumentState.Create(document, new JObject()), owner).ToArray();
    }

    /// <summary>
    /// Each ${...} match is tried in order: first as a parseable binding expression, then as a
    /// GUID-prefixed peer reference, and finally as a variable name.
    /// </summary>
    private static void ValidateExpressions(
        WorkflowDocumentState state,
        WorkflowBindingSourceAvailabilityContext availability,
        WorkflowSettingEntry activity,
        string text,
        Dictionary<string, WorkflowSettingEntry[]> variableDefinitions)
    {
        // The match cannot contain braces or line breaks, so in "${a${b}}" only "${b}" is found.
        foreach (Match match in Regex.Matches(text, @"\$\{([^{}\r\n]*)\}"))
        {
            // Variables are last-definition-wins by name, so a variable is
            // rejected only when every definition of it is unavailable here.
            if (BindingExpressionParser.TryParse(match.Value, out _))
            {
                // Availability is judged for the activity's own setting id. SettingId is assumed
                // to be present on every attached activity.
                var validation = availability.ValidateExpression(activity.SettingId!.Value, match.Value);
                if (!validation.IsValid)
                {
                    throw new InvalidOperationException(
                        "This group cannot be used at this activity: " + validation.Message);
                }
                continue;
            }
            var content = match.Groups[1].Value;
            // The first 36 characters must parse as a GUID. For example, content "<guid>
            // Outbound:Field" gives the head "outbound", which maps to direction 1. Any head other
            // than inbound or outbound is not checked, yet it is still never treated as a
            // variable.
            if (content.Length >= 36 &&
                Guid.TryParse(content.Substring(0, 36), out var peerId))
            {
                var head = content[36..].Split(':')[0].Trim().ToLowerInvariant();
                var direction = head switch
                {
                    "inbound" => (int?)0,
                    "outbound" => 1,
                    _ => null,
                };
                if (direction is { } validatedDirection)
                {
                    var validation = availability.ValidateStructuredSource(
                        activity.SettingId!.Value, peerId, validatedDirection);
                    if (!validation.IsValid)
                    {
                        throw new InvalidOperationException(
                            "This group cannot be used at this activity: " + validation.Message);
                    }
                }
                continue;
            }
            // The variable name is the text before the first colon, so "${Total:x}" looks up
            // "Total".
            var name = content.Split(':')[0];
            if (!variableDefinitions.TryGetValue(name, out var definitions))
            {
                // Defining activities are root or child activities whose Filters, Transformers or
                // VariableTransformers property equals the id of a setting. That setting must
                // contain, at any depth, a CreateVariableTransformerAction whose VariableName
                // matches ignoring case. Results are cached, including empty ones.
                definitions = state.Projection.Settings
                    .Where(definition => definition.Role is WorkflowSettingRole.ChildActivity or
                           WorkflowSettingRole.RootActivity)
                    .Where(definition => new[] { "Filters", "Transformers", "VariableTransformers" }
                        .Any(link => state.Projection.Settings.Any(host =>
                            host.SettingId?.ToString().Equals(definition.Setting[link]?.ToString(),
                                StringComparison.OrdinalIgnoreCase) == true &&
                            host.Setting.Descendants().OfType<JObject>().Any(action =>
                                (action["$type"]?.ToString() ?? "")
                                .StartsWith("DravaZo.Functions.Settings.CreateVariableTransformerAction,",
                                    StringComparison.Ordinal) &&
                                string.Equals(action["VariableName"]?.ToString(), name,
                                    StringComparison.OrdinalIgnoreCase)))))
                    .ToArray();
                variableDefinitions[name] = definitions;
            }
            // A name with no definitions at all passes. A variable fails only when none of its
            // defining activities is valid as a source for this activity.
            if (definitions.Length != 0 && definitions.All(definition =>
                !availability.ValidateVariableSourceActivity(
                    activity.SettingId!.Value, definition.SettingId!.Value).IsValid))
            {
                throw new InvalidOperationException(
                    "This group cannot be used at this activity: the variable '"
                    + name + "' is only defined later in the workflow.");
            }
        }
    }

    /// <summary>
    /// New criteria take a separate path with its own state. Each criterion object is checked
    /// against each attached activity, and the validator's reason is thrown without the group
    /// prefix. No expression or variable scan runs here.
    /// </summary>
    internal static void ValidateNewCriteria(
        JObject document, JObject owner, JArray criteria)
    {
        var state = WorkflowDocumentState.Create(document, new JObject());
        foreach (var activity in GetActivities(state, owner))
        {
            foreach (var workspace in criteria.OfType<JObject>())
            {
                if (!ActivityFilterCriteriaMutationSemantics.TryValidateNewCanonicalFilter(
                        workspace, state, activity, out var reason))
                {
                    throw new InvalidOperationException(reason);
                }
            }
        }
    }

    /// <summary>
    /// The workflow host is the nearest object, starting with the owner itself, that sits directly
    /// in an array under a "WorkflowPattern" property. The host's Id links it to activities.
    /// </summary>
    internal static IEnumerable<WorkflowSettingEntry> GetActivities(WorkflowDocumentState candidate, JObject owner)
    {
        JObject? container = owner;
        while (container is not null)
        {
            if (container.Parent is JArray array &&
                array.Parent is JProperty property &&
                property.Name == "WorkflowPattern")
            {
                break;
            }
            // The loop steps to the nearest enclosing object. Running out of ancestors leaves
            // container null, which falls through to the "no workflow host" error.
            container = container.Ancestors().OfType<JObject>().FirstOrDefault();
        }
        if (container?["Id"] is not { } hostIdToken)
        {
            throw new InvalidOperationException("The condition owner has no workflow host.");
        }
        var hostId = hostIdToken.ToString();
        // An activity matches when any of its three link properties, as text, equals the host Id
        // ignoring case.
        var activities = candidate.Projection.Settings
            .Where(entry =>
                entry.Role is WorkflowSettingRole.ChildActivity or WorkflowSettingRole.RootActivity
                && new[] { "Filters", "Transformers", "VariableTransformers" }
                    .Any(property => string.Equals(entry.Setting[property]?.ToString(), hostId, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        if (activities.Length == 0)
        {
            throw new InvalidOperationException("The condition host is not attached to an activity.");
        }
        return activities;
    }
}
