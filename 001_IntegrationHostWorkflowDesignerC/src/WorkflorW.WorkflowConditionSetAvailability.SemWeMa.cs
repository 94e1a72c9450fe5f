/*
 * Decides from a saved workflow document's JSON whether its condition sets can be registered. The
 * registry check requires exactly one owner setting among the WorkflowPattern settings, with no
 * registry or a version 1 registry. The owner check either matches a uses list against sets from
 * WorkflowConditionSetSemantics or splits the owner's Filters into groups and inspects each
 * criterion. Use points are gathered into a State value, passed by reference, that holds settings
 * keyed by id and the growing list of points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// Checks whether a saved workflow document can have its condition sets
/// registered: the registry shape, the filter groups of an owner and the
/// filter hosts and conditional transformer actions that use conditions.
/// </summary>
public static class WorkflowConditionSetAvailabilitySemantics {
    /// <summary>
    /// Yields null when the Id is missing or is not a Guid.
    /// </summary>
    private static Guid? ReadId(JObject? setting) =>
        Guid.TryParse(setting?["Id"]?.ToString(), out Guid id) ? id : null;
    private static Guid? ReadId(JToken? value) =>
        Guid.TryParse(value?.ToString(), out Guid id) ? id : null;

    private static bool CanRegisterOwner(JObject document, JObject owner) {
        // A present uses list must match the recovered sets one to one with no
        // drift.  Without it, every filter group must be non-empty and hold
        // only supported criteria.
        JToken? overlay = owner["WorkflowConditionSetUses"];
        // A JSON null uses list counts as absent, so the group check applies instead.
        if (overlay is not null and not JValue { Type: JTokenType.Null }) {
            var uses = WorkflowConditionSetSemantics.GetSets(document, owner);
            return overlay is JArray arrayOverlay &&
                arrayOverlay.Count == uses.Count &&
                uses.All(group => !group.HasDrift);
        }
        // When Filters is missing or empty there are no spans, so All returns true and the owner
        // is accepted.
        var groups = ReadGroupSpans(owner);
        return groups.All(group => group.Count > 0 && ((JArray)owner["Filters"]!)
            .Skip(group.Start).Take(group.Count).All(
                row => row is JObject criterion && IsSupportedCriterion(criterion)));
    }

    /// <summary>
    /// Each FilterGroup entry separates spans and belongs to none; for example, [A, G, B, C] with G
    /// a FilterGroup gives (0,1) and (2,2).
    /// </summary>
    private static IReadOnlyList<(int Start, int Count)> ReadGroupSpans(JObject owner) {
        var groups = new List<(int Start, int Count)>();
        if (owner["Filters"] is not JArray { Count: > 0 } visible) return groups;
        int start = 0;
        for (int index = 0; index < visible.Count; index++) {
            if (visible[index] is JObject entry && (entry["$type"]?.ToString() ?? string.Empty)
                .Split(',')[0].Trim() == "DravaZo.MessageFilters.FilterGroup") {
                groups.Add((start, index - start));
                start = index + 1;
            }
        }
        // The last span is always added, so a trailing separator yields an empty span, which the
        // owner check rejects.
        groups.Add((start, visible.Count - start));
        return groups;
    }

    /// <summary>
    /// The type name must carry the assembly part, as in "DravaZo.MessageFilters.DateMessageFilter,
    /// DravaZoWorkflow"; a name without a comma fails.
    /// </summary>
    private static bool IsSupportedCriterion(JObject criterion) {
        var parts = (criterion["$type"]?.ToString() ?? string.Empty).Split(',');
        return parts.Length >= 2 && parts[1].Trim() == "DravaZoWorkflow" &&
            parts[0].Trim() is "DravaZo.MessageFilters.StringMessageFilter" or
                "DravaZo.MessageFilters.DateMessageFilter" or
                "DravaZo.MessageFilters.ValidMessageFilter";
    }

    private static bool HasSupportedRegistry(JObject document) {
        var settings = (JArray)document["WorkflowPattern"]!;
        // Ids that appear in any setting's Activities list mark that setting as nested rather than
        // an owner.
        var children = settings.OfType<JObject>()
            .SelectMany(setting => setting["Activities"] as JArray ?? [])
            .Select(ReadId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToHashSet();
        // Only settings with an Activities list that are neither filter nor
        // transformer hosts and are not listed as another setting's activity
        // count as owners; exactly one must exist.
        var owners = settings.OfType<JObject>()
            .Where(setting => setting["Activities"] is JArray &&
                ShortType(setting) is not "FilterHostSetting" and not "TransformerHostSetting" &&
                (ReadId(setting) is not { } id || !children.Contains(id)))
            .ToArray();
        if (owners.Length != 1) return false;
        // A JSON null registry is treated like a missing one and accepted.
        if (owners[0]["WorkflowConditionSets"] is { Type: not JTokenType.Null } registryNode) {
            // Any other value than a version 1 object with a Sets array is
            // not supported.
            return registryNode is JObject registry &&
                registry["Version"] is { Type: JTokenType.Integer } &&
                ((JValue)registry["Version"]!).ToString() == "1" &&
                registry["Sets"] is JArray;
        }
        return true;
    }

    /// <summary>
    /// For "A.B.FilterHostSetting, Asm" this yields "FilterHostSetting".
    /// </summary>
    private static string ShortType(JObject setting) =>
        (setting["$type"]?.ToString() ?? string.Empty).Split(',')[0].Split('.').Last();
    /// <summary>
    /// Only a real boolean token is read; a string such as "true" falls back to the default.
    /// </summary>
    private static bool ReadBoolean(JObject setting, string property, bool defaultValue) =>
        setting[property] is { Type: JTokenType.Boolean } ? setting[property]!.Value<bool>() : defaultValue;
    /// <summary>
    /// Accepts the numeric or named form of the value; anything else, including a missing value,
    /// gives 2.
    /// </summary>
    private static int ReadResponsePriority(JObject receiver) =>
        receiver["ReponsePriority"]?.ToString() switch {
            "0" or "UponArrival" => 0, "1" or "AfterValidation" => 1, _ => 2
        };

    /// <summary>
    /// ActionIndex is null for a filter host point and is the position in Transformers for a
    /// conditional action point.
    /// </summary>
    private sealed record UsePoint(Guid ActivityId, Guid? HostId, int? ActionIndex, JObject? Host, JObject? Owner);

    private struct State { public Dictionary<Guid, JObject> settings; public List<UsePoint> points; }

    /// <summary>
    /// Returns null when the property is not a Guid or names no known setting.
    /// </summary>
    private static JObject? ResolveHost(JObject ownerActivity, string property, ref State state) {
        return Guid.TryParse(ownerActivity[property]?.ToString(), out Guid hostId) &&
            state.settings.TryGetValue(hostId, out JObject? settingValue)
                ? settingValue
                : null;
    }
    private static void AddFilterPoints(JObject ownerActivity, ref State state) {
        var filterValue = ResolveHost(ownerActivity, "Filters", ref state);
        // Conditional action points from the Filters host are added before the point for the host
        // itself.
        AddConditionalActionPoints(ownerActivity, "Filters", ref state);
        // The owning activity must have a parseable Id, since Guid.Parse is used; Owner is set
        // only when the host is a FilterHostSetting.
        state.points.Add(new UsePoint(Guid.Parse(ownerActivity["Id"]!.ToString()), ReadId(filterValue), null, filterValue,
            filterValue is not null && ShortType(filterValue) == "FilterHostSetting" ? filterValue : null));
    }
    private static void AddConditionalActionPoints(JObject ownerActivity, string property, ref State state) {
        var hostValue = ResolveHost(ownerActivity, property, ref state);
        // A host without a Transformers array adds no points.
        if (hostValue?["Transformers"] is not JArray actions) return;
        for (int index = 0; index < actions.Count; index++) {
            if (actions[index] is JObject action &&
                ShortType(action) == "BeginConditionalTransformerAction") {
                state.points.Add(new UsePoint(Guid.Parse(ownerActivity["Id"]!.ToString()),
                    ReadId(hostValue), index, hostValue, action));
            }
        }
    }
}
