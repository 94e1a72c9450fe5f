/*
 * Turns a workflow JSON document into a checked model. Build walks the WorkflowPattern array and
 * makes one WorkflowSettingEntry per object entry. It then reads each entry's Activities array
 * into parent-to-child references and records diagnostics for malformed, duplicate, dangling,
 * ambiguous, root-targeting and cyclic references. Roles are assigned in stages: every entry first
 * becomes a support or local setting, then receiver roots are marked, and a depth-first walk from
 * those roots marks reachable children. The resulting projection answers command-target lookups
 * from id and child-reference indexes, and it can export a flat index snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed class WorkflowDocumentProjection
{
    /// <summary>
    /// Settings keep their WorkflowPattern order, including entries whose Id is missing or not a
    /// GUID.
    /// </summary>
    private readonly ReadOnlyCollection<WorkflowSettingEntry> settings;
    private readonly ReadOnlyCollection<WorkflowActivityReference> references;
    private readonly ReadOnlyCollection<WorkflowDiagnostic> diagnostics;
    /// <summary>
    /// Only settings with a parsed GUID appear here. A list holds more than one entry when an Id is
    /// duplicated, so lookups must check the count.
    /// </summary>
    private readonly Dictionary<Guid, List<WorkflowSettingEntry>> settingsById;
    /// <summary>
    /// Groups references by the child GUID they point at, across all parents. A count above one
    /// means the child is referenced more than once anywhere in the document.
    /// </summary>
    private readonly Dictionary<Guid, List<WorkflowActivityReference>> referencesByChildId;

    private WorkflowDocumentProjection(
        IEnumerable<WorkflowSettingEntry> settings,
        IEnumerable<WorkflowActivityReference> references,
        IEnumerable<WorkflowDiagnostic> diagnostics)
    {
        // ToArray materialises the lazy inputs once, so the read-only wrappers and the indexes
        // below all see the same snapshot.
        this.settings = Array.AsReadOnly(settings.ToArray());
        this.references = Array.AsReadOnly(references.ToArray());
        // Sorting ordinally by code, then pointer, then message makes the diagnostic order
        // independent of the order in which Build found the problems.
        this.diagnostics = Array.AsReadOnly(diagnostics
            .OrderBy(item => item.Code, StringComparer.Ordinal)
            .ThenBy(item => item.JsonPointer, StringComparer.Ordinal)
            .ThenBy(item => item.Message, StringComparer.Ordinal)
            .ToArray());
        // These indexes are built again from the same settings and references that Build used, so
        // lookups after construction match what Build checked.
        settingsById = this.settings.Where(entry => entry.SettingId is not null)
            .GroupBy(entry => entry.SettingId!.Value)
            .ToDictionary(group => group.Key, group => group.ToList());
        referencesByChildId = this.references.GroupBy(reference => reference.ChildSettingId)
            .ToDictionary(group => group.Key, group => group.ToList());
    }

    internal IReadOnlyList<WorkflowDiagnostic> Diagnostics => diagnostics;

    internal IReadOnlyList<WorkflowSettingEntry> Settings => settings;

    /// <summary>
    /// Never throws for structural problems. Each problem becomes a diagnostic and processing
    /// continues, so a single call reports every issue it can find.
    /// </summary>
    internal static WorkflowDocumentProjection Build(JObject document)
    {
        var settings = new List<WorkflowSettingEntry>();
        var references = new List<WorkflowActivityReference>();
        var diagnostics = new List<WorkflowDiagnostic>();

        // When the array is missing or has the wrong type there is nothing to walk, so an empty
        // projection carrying just this diagnostic is returned.
        if (document["WorkflowPattern"] is not JArray workflowPattern)
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "document.workflowPattern.invalid",
                WorkflowDiagnosticSeverity.Error,
                "WorkflowPattern must be an array.",
                jsonPointer: "/WorkflowPattern",
                jsonPath: "WorkflowPattern",
                source: "Core"));
            return new WorkflowDocumentProjection(settings, references, diagnostics);
        }

        for (var index = 0; index < workflowPattern.Count; index++)
        {
            var jsonPointer = $"/WorkflowPattern/{index}";
            // Non-object entries get no WorkflowSettingEntry, so PatternIndex values can have
            // gaps. For example, [obj, 5, obj] yields entries with indexes 0 and 2.
            if (workflowPattern[index] is not JObject setting)
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "setting.invalid",
                    WorkflowDiagnosticSeverity.Error,
                    "Each WorkflowPattern entry must be an object.",
                    jsonPointer: jsonPointer,
                    source: "Core"));
                continue;
            }

            // String Ids are read as-is. Any other token is rendered with ToString, so a numeric
            // Id 5 becomes "5" and then fails GUID parsing. An absent Id becomes empty.
            var rawId = setting["Id"]?.Type == JTokenType.String
                ? setting["Id"]?.Value<string>() ?? string.Empty
                : setting["Id"]?.ToString() ?? string.Empty;
            Guid? settingId = Guid.TryParse(rawId, out var parsedId) ? parsedId : null;
            // A blank Id and an unparsable Id are reported under different codes. Either way the
            // entry is still added with a null SettingId, so it appears in Settings but not in the
            // id index.
            if (string.IsNullOrWhiteSpace(rawId))
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "setting.id.missing",
                    WorkflowDiagnosticSeverity.Error,
                    "A workflow setting is missing its Id.",
                    jsonPointer: jsonPointer + "/Id",
                    jsonPath: "Id",
                    source: "Core"));
            }
            else if (settingId is null)
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "setting.id.invalid",
                    WorkflowDiagnosticSeverity.Error,
                    $"Workflow setting Id '{rawId}' is not a GUID.",
                    jsonPointer: jsonPointer + "/Id",
                    jsonPath: "Id",
                    source: "Core"));
            }

            var typeName = setting["$type"]?.ToString() ?? string.Empty;
            settings.Add(new WorkflowSettingEntry(
                index,
                settingId,
                rawId,
                typeName,
                jsonPointer,
                setting,
                IsSupportType(typeName)));
        }

        // Every member of a duplicate group is reported, not just the later ones. Two entries
        // sharing an Id give two diagnostics, one at each entry's Id pointer.
        foreach (var duplicateGroup in settings.Where(item => item.SettingId is not null)
            .GroupBy(item => item.SettingId!.Value)
            .Where(group => group.Count() > 1))
        {
            foreach (var duplicate in duplicateGroup)
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "setting.id.duplicate",
                    WorkflowDiagnosticSeverity.Error,
                    $"Setting Id '{duplicateGroup.Key:D}' occurs more than once.",
                    duplicateGroup.Key,
                    duplicate.JsonPointer + "/Id",
                    "Id",
                    "Core"));
            }
        }

        foreach (var setting in settings)
        {
            // The indexer returns null only when the property is absent, and that case is skipped
            // quietly. A JSON null value is a token, so it fails the array check below and is
            // reported.
            if (setting.Setting["Activities"] is not JToken activitiesToken)
            {
                continue;
            }

            if (activitiesToken is not JArray activities)
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "activity.references.invalid",
                    WorkflowDiagnosticSeverity.Error,
                    "Activities must be an array of setting IDs.",
                    setting.SettingId,
                    setting.JsonPointer + "/Activities",
                    "Activities",
                    "Core"));
                continue;
            }

            // Tracks child ids within this one Activities array to detect repeats inside the same
            // parent.
            var localIds = new HashSet<Guid>();
            for (var referenceIndex = 0; referenceIndex < activities.Count; referenceIndex++)
            {
                var activityToken = activities[referenceIndex];
                var referencePointer = $"{setting.JsonPointer}/Activities/{referenceIndex}";
                // Non-string entries and strings that are not GUIDs produce no reference. Their
                // index is still used in later pointers, so those pointers keep matching the JSON
                // positions.
                if (activityToken.Type != JTokenType.String
                    || !Guid.TryParse(activityToken.Value<string>(), out var childId))
                {
                    diagnostics.Add(new WorkflowDiagnostic(
                        "activity.reference.invalid",
                        WorkflowDiagnosticSeverity.Error,
                        "An Activities entry must be a GUID string.",
                        setting.SettingId,
                        referencePointer,
                        "Activities",
                        "Core"));
                    continue;
                }

                // The reference is recorded before the repeat check. For example, [B, B] under one
                // parent yields two references: one duplicate diagnostic at index 1, plus two
                // ambiguous diagnostics from the cross-document check below.
                references.Add(new WorkflowActivityReference(setting, childId, referenceIndex, referencePointer, activities));
                if (!localIds.Add(childId))
                {
                    diagnostics.Add(new WorkflowDiagnostic(
                        "activity.reference.duplicate",
                        WorkflowDiagnosticSeverity.Error,
                        $"Activity '{childId:D}' occurs more than once in the same Activities array.",
                        childId,
                        referencePointer,
                        "Activities",
                        "Core"));
                }
            }
        }

        var settingsById = settings.Where(entry => entry.SettingId is not null)
            .GroupBy(entry => entry.SettingId!.Value)
            .ToDictionary(group => group.Key, group => group.ToList());
        var referencesByChildId = references.GroupBy(reference => reference.ChildSettingId)
            .ToDictionary(group => group.Key, group => group.ToList());

        // A reference is dangling when no setting has its child GUID. A child whose Id appears on
        // several settings is not dangling; the duplicate-Id diagnostic covers that case.
        foreach (var reference in references)
        {
            if (!settingsById.TryGetValue(reference.ChildSettingId, out var matchingSettings) || matchingSettings.Count == 0)
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "activity.reference.dangling",
                    WorkflowDiagnosticSeverity.Error,
                    $"Activity reference '{reference.ChildSettingId:D}' has no matching setting.",
                    reference.ChildSettingId,
                    reference.JsonPointer,
                    "Activities",
                    "Core"));
            }
        }

        // One diagnostic is emitted per reference to a multiply-referenced child, each at that
        // reference's pointer, so every offending Activities slot is flagged.
        foreach (var referencePair in referencesByChildId)
        {
            var childId = referencePair.Key;
            var childReferences = referencePair.Value;
            if (childReferences.Count <= 1)
            {
                continue;
            }

            foreach (var referenceGroup in childReferences)
            {
                diagnostics.Add(new WorkflowDiagnostic(
                    "activity.reference.ambiguous",
                    WorkflowDiagnosticSeverity.Error,
                    $"Activity '{childId:D}' is referenced more than once.",
                    childId,
                    referenceGroup.JsonPointer,
                    "Activities",
                    "Core"));
            }
        }

        // A root must have a unique parsed Id, must not be a support type, and must be a receiver.
        // More than one root is accepted; only the case with none is reported.
        var receiverRoots = settings
            .Where(entry => entry.SettingId is not null
                && !entry.IsSupport
                && IsReceiver(entry)
                && settingsById[entry.SettingId.Value].Count == 1)
            .ToList();
        if (receiverRoots.Count == 0)
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "activity.root.missing",
                WorkflowDiagnosticSeverity.Error,
                "No unique receiver root was found in the workflow document.",
                jsonPointer: "/WorkflowPattern",
                source: "Core"));
        }

        // This pass gives every entry a baseline role so that each one ends up with a definite
        // role. The later root and child passes overwrite it, which means this order must be kept.
        foreach (var entry in settings)
        {
            entry.Role = entry.IsSupport ? WorkflowSettingRole.SupportSetting : WorkflowSettingRole.LocalSetting;
        }

        foreach (var root in receiverRoots)
        {
            root.Role = WorkflowSettingRole.RootActivity;
        }

        var rootIds = receiverRoots.Where(root => root.SettingId is not null)
            .Select(root => root.SettingId!.Value)
            .ToHashSet();

        // A reference whose child is a root stays in the data but is reported. VisitReachable also
        // refuses to turn a root into a child.
        foreach (var reference in references.Where(reference => rootIds.Contains(reference.ChildSettingId)))
        {
            diagnostics.Add(new WorkflowDiagnostic(
                "activity.root.referenced",
                WorkflowDiagnosticSeverity.Error,
                $"Receiver root '{reference.ChildSettingId:D}' cannot be referenced as a child activity.",
                reference.ChildSettingId,
                reference.JsonPointer,
                "Activities",
                "Core"));
        }

        // A single visited set is shared by all roots, so a subtree reached from one root is not
        // walked again from another.
        var visited = new HashSet<Guid>();
        foreach (var root in receiverRoots)
        {
            if (root.SettingId is Guid rootId)
            {
                VisitReachable(root, visited, rootIds, settingsById, referencesByChildId);
            }
        }

        // Cycle detection covers every uniquely identified setting, not only those reachable from
        // a root. Cycles among detached settings are therefore still reported.
        DetectReferenceCycles(settings, references, settingsById, diagnostics);

        return new WorkflowDocumentProjection(settings, references, diagnostics);
    }

    /// <summary>
    /// Projects the internal entries and references into index types that carry only ids,
    /// positions, pointers and roles, without the JObject tokens.
    /// </summary>
    internal WorkflowDocumentIndex CreatePublicIndex() => new(
        settings.Select(entry => new WorkflowSettingIndexEntry(
            entry.PatternIndex,
            entry.SettingId,
            entry.RawSettingId,
            entry.TypeName,
            entry.JsonPointer,
            entry.Role)),
        references.Select(reference => new WorkflowActivityReferenceSnapshot(
            reference.Parent.SettingId,
            reference.ChildSettingId,
            reference.ReferenceIndex,
            reference.JsonPointer)));

    /// <summary>
    /// Checks run in a fixed order: missing, duplicated Id, support type, ambiguous incoming
    /// references, eligibility, then the child's parent count. The first failing check decides the
    /// diagnostic. The out diagnostic is assigned on success too, with code command.target.valid
    /// and an empty message.
    /// </summary>
    internal bool TryResolveLogicalActivity(
        Guid settingId,
        bool requireChild,
        out WorkflowSettingEntry? entry,
        out WorkflowDiagnostic diagnostic)
    {
        entry = null;
        if (!settingsById.TryGetValue(settingId, out var matches) || matches.Count == 0)
        {
            diagnostic = CommandDiagnostic("command.target.missing", $"Setting '{settingId:D}' does not exist.", settingId);
            return false;
        }

        if (matches.Count != 1)
        {
            diagnostic = CommandDiagnostic("command.target.ambiguous", $"Setting '{settingId:D}' is ambiguous.", settingId);
            return false;
        }

        var candidate = matches[0];
        if (candidate.IsSupport)
        {
            diagnostic = CommandDiagnostic(
                "command.target.support",
                $"Setting '{settingId:D}' is not an eligible logical activity.",
                settingId,
                candidate.JsonPointer);
            return false;
        }
        // A local or child setting that has any incoming references, but not exactly one, is
        // reported as reference-ambiguous before eligibility is checked. A local setting
        // referenced twice therefore gets this code rather than unreachable. A local setting with
        // no references passes here and fails eligibility instead.
        if (candidate.Role is WorkflowSettingRole.ChildActivity or WorkflowSettingRole.LocalSetting
            && referencesByChildId.TryGetValue(settingId, out var incoming)
            && incoming.Count != 1)
        {
            diagnostic = CommandDiagnostic(
                "command.target.referenceAmbiguous",
                $"Activity '{settingId:D}' does not have one unambiguous parent reference.",
                settingId,
                candidate.JsonPointer);
            return false;
        }

        // When requireChild is true, only ChildActivity qualifies. Otherwise a root is also
        // accepted; local settings never qualify.
        var eligible = requireChild
            ? candidate.Role == WorkflowSettingRole.ChildActivity
            : candidate.Role is WorkflowSettingRole.RootActivity or WorkflowSettingRole.ChildActivity;
        if (!eligible)
        {
            diagnostic = CommandDiagnostic(
                "command.target.unreachable",
                $"Setting '{settingId:D}' is not an eligible logical activity.",
                settingId,
                candidate.JsonPointer);
            return false;
        }

        if (candidate.Role == WorkflowSettingRole.ChildActivity)
        {
            if (!referencesByChildId.TryGetValue(settingId, out var parentReferences) || parentReferences.Count != 1)
            {
                diagnostic = CommandDiagnostic(
                    "command.target.referenceAmbiguous",
                    $"Activity '{settingId:D}' does not have one unambiguous parent reference.",
                    settingId,
                    candidate.JsonPointer);
                return false;
            }
        }

        entry = candidate;
        diagnostic = CommandDiagnostic("command.target.valid", string.Empty, settingId);
        return true;
    }

    /// <summary>
    /// Succeeds only when exactly one reference in the whole document points at the child. With
    /// zero or several references it returns false and a null reference.
    /// </summary>
    internal bool TryGetSingleReference(Guid childId, out WorkflowActivityReference? reference)
    {
        if (referencesByChildId.TryGetValue(childId, out var matches) && matches.Count == 1)
        {
            reference = matches[0];
            return true;
        }

        reference = null;
        return false;
    }

    /// <summary>
    /// A depth-first walk that marks children. A child is marked only when its GUID parses, exactly
    /// one setting has that GUID, and exactly one reference anywhere points at it. Any ambiguity
    /// leaves the child with its baseline role.
    /// </summary>
    private static void VisitReachable(
        WorkflowSettingEntry parent,
        HashSet<Guid> visited,
        IReadOnlySet<Guid> rootIds,
        IReadOnlyDictionary<Guid, List<WorkflowSettingEntry>> settingsById,
        IReadOnlyDictionary<Guid, List<WorkflowActivityReference>> referencesByChildId)
    {
        // visited.Add returns false for an id already seen, which stops re-entry through cycles or
        // shared subtrees. Recursion depth is bounded by the longest unvisited chain.
        if (parent.SettingId is not Guid parentId || !visited.Add(parentId))
        {
            return;
        }

        // Reads the raw Activities token again rather than the collected references. Malformed
        // entries are skipped quietly because Build has already reported them.
        if (parent.Setting["Activities"] is not JArray activities)
        {
            return;
        }

        for (var index = 0; index < activities.Count; index++)
        {
            if (activities[index].Type != JTokenType.String
                || !Guid.TryParse(activities[index].Value<string>(), out var childId)
                || !settingsById.TryGetValue(childId, out var candidates)
                || candidates.Count != 1
                || !referencesByChildId.TryGetValue(childId, out var incomingReferences)
                || incomingReferences.Count != 1)
            {
                continue;
            }

            var child = candidates[0];
            // Support settings and roots are never marked as children or descended into, even when
            // referenced.
            if (child.IsSupport || rootIds.Contains(childId))
            {
                continue;
            }

            child.Role = WorkflowSettingRole.ChildActivity;
            VisitReachable(child, visited, rootIds, settingsById, referencesByChildId);
        }
    }

    /// <summary>
    /// Runs a three-colour depth-first search over parent-to-child references. Settings whose Id is
    /// shared are left out both as start points and as targets.
    /// </summary>
    private static void DetectReferenceCycles(
        IEnumerable<WorkflowSettingEntry> settings,
        IEnumerable<WorkflowActivityReference> references,
        IReadOnlyDictionary<Guid, List<WorkflowSettingEntry>> settingsById,
        ICollection<WorkflowDiagnostic> diagnostics)
    {
        // The grouping key is the WorkflowSettingEntry instance, which matches the Parent object
        // stored in each reference during Build.
        var referencesByParent = references.GroupBy(reference => reference.Parent)
            .ToDictionary(group => group.Key, group => group.ToList());
        var visitState = new Dictionary<Guid, int>();

        foreach (var setting in settings.Where(setting => setting.SettingId is not null
            && settingsById[setting.SettingId.Value].Count == 1))
        {
            VisitForCycles(setting, referencesByParent, settingsById, visitState, diagnostics);
        }
    }

    /// <summary>
    /// State 0 means unseen, 1 means on the current path, and 2 means finished. Reaching a child in
    /// state 1 is a back edge. For example, with A→B→A, A and B are in state 1 when B's reference
    /// to A is checked, so the cycle is reported at B's Activities slot.
    /// </summary>
    private static void VisitForCycles(
        WorkflowSettingEntry parent,
        IReadOnlyDictionary<WorkflowSettingEntry, List<WorkflowActivityReference>> referencesByParent,
        IReadOnlyDictionary<Guid, List<WorkflowSettingEntry>> settingsById,
        IDictionary<Guid, int> visitState,
        ICollection<WorkflowDiagnostic> diagnostics)
    {
        var parentId = parent.SettingId!.Value;
        // A setting already finished or already on the path is not expanded again, which keeps the
        // search linear in the number of references.
        if (visitState.TryGetValue(parentId, out var state) && state != 0)
        {
            return;
        }

        visitState[parentId] = 1;
        if (referencesByParent.TryGetValue(parent, out var references))
        {
            foreach (var reference in references)
            {
                if (!settingsById.TryGetValue(reference.ChildSettingId, out var candidates) || candidates.Count != 1)
                {
                    continue;
                }

                var childState = visitState.TryGetValue(reference.ChildSettingId, out var seen) ? seen : 0;
                // A self-reference counts as a cycle, since the parent is already in state 1 when
                // its own reference is checked.
                if (childState == 1)
                {
                    diagnostics.Add(new WorkflowDiagnostic(
                        "activity.reference.cycle",
                        WorkflowDiagnosticSeverity.Error,
                        $"Activity reference '{reference.ChildSettingId:D}' creates a cycle.",
                        reference.ChildSettingId,
                        reference.JsonPointer,
                        "Activities",
                        "Core"));
                }
                else if (childState == 0)
                {
                    VisitForCycles(candidates[0], referencesByParent, settingsById, visitState, diagnostics);
                }
            }
        }

        // Marking the setting finished only after all its children lets later paths reach it
        // without a false cycle report.
        visitState[parentId] = 2;
    }

    /// <summary>
    /// A setting counts as a receiver when its type name contains .Receivers. in any case, or when
    /// it has a WorkflowPatternName property at all, whatever that property's value is.
    /// </summary>
    private static bool IsReceiver(WorkflowSettingEntry entry) =>
        entry.TypeName.Contains(".Receivers.", StringComparison.OrdinalIgnoreCase)
        || entry.Setting["WorkflowPatternName"] is not null;

    /// <summary>
    /// Matching is case-insensitive substring or suffix matching on the $type string. An entry with
    /// no $type has an empty name and is never a support type.
    /// </summary>
    private static bool IsSupportType(string typeName) =>
        typeName.Contains("FilterHostSetting", StringComparison.OrdinalIgnoreCase)
        || typeName.EndsWith(".TransformerSetting, DravaZoWorkflow", StringComparison.OrdinalIgnoreCase)
        || typeName.Contains("Functions.Settings.TransformerSetting", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Command diagnostics use source Command and no JSON path, which keeps them separate from the
    /// Core diagnostics produced by Build.
    /// </summary>
    private static WorkflowDiagnostic CommandDiagnostic(string code, string message, Guid settingId, string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Command");
}

/// <summary>
/// Holds one parsed WorkflowPattern entry together with the JObject it was read from. Every member
/// except Role is fixed at construction.
/// </summary>
internal sealed class WorkflowSettingEntry
{
    internal WorkflowSettingEntry(
        int patternIndex,
        Guid? settingId,
        string rawSettingId,
        string typeName,
        string jsonPointer,
        JObject setting,
        bool isSupport)
    {
        PatternIndex = patternIndex;
        SettingId = settingId;
        RawSettingId = rawSettingId;
        TypeName = typeName;
        JsonPointer = jsonPointer;
        Setting = setting;
        IsSupport = isSupport;
    }

    internal int PatternIndex { get; }

    internal Guid? SettingId { get; }

    internal string RawSettingId { get; }

    internal string TypeName { get; }

    internal string JsonPointer { get; }

    /// <summary>
    /// This is the token from the document passed to Build, so later changes to that document are
    /// visible through this property.
    /// </summary>
    internal JObject Setting { get; }

    internal bool IsSupport { get; }

    /// <summary>
    /// Mutable because Build assigns roles in successive passes: a baseline first, then root, then
    /// child.
    /// </summary>
    internal WorkflowSettingRole Role { get; set; }
}
