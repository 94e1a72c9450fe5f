/*
 * Turns a parsed workflow JSON document into an indexed set of settings and the parent-to-child
 * activity references between them. Along the way it records every structural problem it finds as
 * an error diagnostic. Build runs in a fixed order: it reads the entries, checks their Ids,
 * collects references, checks those references, assigns each setting a role by walking from the
 * receiver roots, and finally looks for reference cycles. The resulting projection holds read-only
 * lists and Id lookups. CreatePublicIndex, TryResolveLogicalActivity and TryGetSingleReference
 * query those lookups. Roles are stored on the shared WorkflowSettingEntry objects, so every
 * caller sees the values Build assigned.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed class WorkflowDocumentProjection
{
    private readonly ReadOnlyCollection<WorkflowSettingEntry> settings;
    private readonly ReadOnlyCollection<WorkflowActivityReference> references;
    private readonly ReadOnlyCollection<WorkflowDiagnostic> diagnostics;
    /// <summary>
    /// Several entries can share one Id, so each key maps to a list of entries rather than to a
    /// single entry; settings without a parsed Id are left out.
    /// </summary>
    private readonly Dictionary<Guid, List<WorkflowSettingEntry>> settingsById;
    /// <summary>
    /// Keyed by child Id across the whole document. A list longer than one means the child is
    /// referenced from more than one place, whether in one array or in several.
    /// </summary>
    private readonly Dictionary<Guid, List<WorkflowActivityReference>> referencesByChildId;

    private WorkflowDocumentProjection(
        IEnumerable<WorkflowSettingEntry> settings,
        IEnumerable<WorkflowActivityReference> references,
        IEnumerable<WorkflowDiagnostic> diagnostics)
    {
        this.settings = Array.AsReadOnly(settings.ToArray());
        this.references = Array.AsReadOnly(references.ToArray());
        // Diagnostics are ordered by code, then JSON pointer, then message, so the output does not
        // depend on the order Build produced them in, including its passes over Dictionary groups.
        this.diagnostics = Array.AsReadOnly(diagnostics.OrderBy(item => item.Code, StringComparer.Ordinal).ThenBy(item => item.JsonPointer, StringComparer.Ordinal).ThenBy(item => item.Message, StringComparer.Ordinal).ToArray());
        // These lookups are rebuilt from the snapshot arrays with the same rules Build uses, so
        // queries on the projection agree with the roles Build assigned.
        settingsById = this.settings.Where(entry => entry.SettingId.HasValue).GroupBy(entry => entry.SettingId!.Value).ToDictionary(group => group.Key, group => group.ToList());
        referencesByChildId = this.references.GroupBy(reference => reference.ChildSettingId).ToDictionary(group => group.Key, group => group.ToList());
    }

    internal IReadOnlyList<WorkflowDiagnostic> Diagnostics => diagnostics;
    internal IReadOnlyList<WorkflowSettingEntry> Settings => settings;

    internal static WorkflowDocumentProjection Build(JObject document)
    {
        var settings = new List<WorkflowSettingEntry>();
        var references = new List<WorkflowActivityReference>();
        var diagnostics = new List<WorkflowDiagnostic>();
        var pattern = document["WorkflowPattern"] as JArray;
        if (pattern is null)
        {
            diagnostics.Add(new WorkflowDiagnostic("document.workflowPattern.invalid", WorkflowDiagnosticSeverity.Error, "WorkflowPattern must be an array.", JsonPointer: "/WorkflowPattern", FieldKey: "WorkflowPattern"));
            // With no array to read, the projection holds only this one diagnostic and has no
            // settings or references.
            return new WorkflowDocumentProjection(settings, references, diagnostics);
        }

        for (var index = 0; index < pattern.Count; index++)
        {
            var pointer = $"/WorkflowPattern/{index}";
            // Entries that are not objects are reported and skipped, so PatternIndex keeps the
            // original array position and can leave gaps in Settings.
            if (pattern[index] is not JObject setting)
            {
                diagnostics.Add(new WorkflowDiagnostic("setting.invalid", WorkflowDiagnosticSeverity.Error, "Each WorkflowPattern entry must be an object.", JsonPointer: pointer));
                continue;
            }

            // A non-string Id is turned into text, so a numeric Id such as 123 becomes "123",
            // fails GUID parsing, and is reported as invalid rather than missing.
            var rawId = setting["Id"]?.Type == JTokenType.String ? setting["Id"]!.Value<string>() ?? string.Empty : setting["Id"]?.ToString() ?? string.Empty;
            Guid? id = Guid.TryParse(rawId, out var parsed) ? parsed : null;
            // The blank check comes first, so an empty or whitespace Id is reported as missing and
            // never also as invalid.
            if (string.IsNullOrWhiteSpace(rawId))
            {
                diagnostics.Add(new WorkflowDiagnostic("setting.id.missing", WorkflowDiagnosticSeverity.Error, "A workflow setting is missing its Id.", JsonPointer: pointer + "/Id", FieldKey: "Id"));
            }
            else if (!id.HasValue)
            {
                diagnostics.Add(new WorkflowDiagnostic("setting.id.invalid", WorkflowDiagnosticSeverity.Error, $"Workflow setting Id '{rawId}' is not a GUID.", JsonPointer: pointer + "/Id", FieldKey: "Id"));
            }
            var typeName = setting["$type"]?.ToString() ?? string.Empty;
            // The entry is kept even when its Id is bad, so it still shows up in the index; it
            // just has no SettingId and cannot be looked up or reached.
            settings.Add(new WorkflowSettingEntry(index, id, rawId, typeName, pointer, setting, IsSupportType(typeName)));
        }

        // Every entry in a duplicated group gets its own diagnostic, so two settings sharing an Id
        // produce two errors, one at each entry's Id pointer.
        foreach (var duplicate in settings.Where(item => item.SettingId.HasValue).GroupBy(item => item.SettingId!.Value).Where(group => group.Count() > 1))
        {
            foreach (var entry in duplicate)
            {
                diagnostics.Add(new WorkflowDiagnostic("setting.id.duplicate", WorkflowDiagnosticSeverity.Error, $"Setting Id '{duplicate.Key:D}' occurs more than once.", duplicate.Key, entry.JsonPointer + "/Id", "Id"));
            }
        }

        // Activities are read from every object entry, including those without a valid Id, so a
        // reference's Parent can have a null SettingId.
        foreach (var entry in settings)
        {
            var activitiesToken = entry.Setting["Activities"];
            if (activitiesToken is null) continue;
            if (activitiesToken is not JArray activities)
            {
                diagnostics.Add(new WorkflowDiagnostic("activity.references.invalid", WorkflowDiagnosticSeverity.Error, "Activities must be an array of setting IDs.", entry.SettingId, entry.JsonPointer + "/Activities", "Activities"));
                continue;
            }
            var seen = new HashSet<Guid>();
            for (var referenceIndex = 0; referenceIndex < activities.Count; referenceIndex++)
            {
                var token = activities[referenceIndex];
                var pointer = $"{entry.JsonPointer}/Activities/{referenceIndex}";
                if (token.Type != JTokenType.String || !Guid.TryParse(token.Value<string>(), out var childId))
                {
                    diagnostics.Add(new WorkflowDiagnostic("activity.reference.invalid", WorkflowDiagnosticSeverity.Error, "An Activities entry must be a GUID string.", entry.SettingId, pointer, "Activities"));
                    continue;
                }
                // The reference is recorded before the in-array duplicate check. For ["B","B"]
                // both references are kept, index 1 gets a duplicate diagnostic, and each
                // reference also gets an ambiguous diagnostic later.
                references.Add(new WorkflowActivityReference(entry, childId, referenceIndex, pointer, activities));
                if (!seen.Add(childId))
                {
                    diagnostics.Add(new WorkflowDiagnostic("activity.reference.duplicate", WorkflowDiagnosticSeverity.Error, $"Activity '{childId:D}' occurs more than once in the same Activities array.", childId, pointer, "Activities"));
                }
            }
        }

        var settingsById = settings.Where(entry => entry.SettingId.HasValue).GroupBy(entry => entry.SettingId!.Value).ToDictionary(group => group.Key, group => group.ToList());
        var referencesByChildId = references.GroupBy(reference => reference.ChildSettingId).ToDictionary(group => group.Key, group => group.ToList());
        foreach (var reference in references)
        {
            // A child Id with no setting anywhere in the pattern is reported once for each
            // reference that points to it.
            if (!settingsById.TryGetValue(reference.ChildSettingId, out var matching) || matching.Count == 0)
            {
                diagnostics.Add(new WorkflowDiagnostic("activity.reference.dangling", WorkflowDiagnosticSeverity.Error, $"Activity reference '{reference.ChildSettingId:D}' has no matching setting.", reference.ChildSettingId, reference.JsonPointer, "Activities"));
            }
        }
        // This covers references to the same child from different parents as well as repeats
        // within one array, and each such reference is reported.
        foreach (var (childId, referencesForChild) in referencesByChildId)
        {
            if (referencesForChild.Count <= 1) continue;
            foreach (var reference in referencesForChild)
            {
                diagnostics.Add(new WorkflowDiagnostic("activity.reference.ambiguous", WorkflowDiagnosticSeverity.Error, $"Activity '{childId:D}' is referenced more than once.", childId, reference.JsonPointer, "Activities"));
            }
        }

        // The indexer cannot throw here because an entry with a SettingId always has its key in
        // settingsById. A receiver whose Id is shared is not used as a root.
        var receivers = settings.Where(entry => entry.SettingId.HasValue && !entry.IsSupport && IsReceiver(entry) && settingsById[entry.SettingId.Value].Count == 1).ToList();
        // More than one root is allowed; the error is raised only when no receiver qualifies at
        // all.
        if (receivers.Count == 0)
        {
            diagnostics.Add(new WorkflowDiagnostic("activity.root.missing", WorkflowDiagnosticSeverity.Error, "No unique receiver root was found in the workflow document.", JsonPointer: "/WorkflowPattern"));
        }

        // Every role is reset before marking, so anything not reached from a root ends up
        // Unreachable, unless it is a support type.
        foreach (var entry in settings)
        {
            entry.Role = entry.IsSupport ? WorkflowSettingRole.Support : WorkflowSettingRole.Unreachable;
        }
        foreach (var root in receivers)
        {
            root.Role = WorkflowSettingRole.RootActivity;
        }
        var rootIds = receivers.Where(root => root.SettingId.HasValue).Select(root => root.SettingId!.Value).ToHashSet();
        // A reference to a root is reported but not removed, and VisitReachable will not mark a
        // root as a child.
        foreach (var reference in references.Where(reference => rootIds.Contains(reference.ChildSettingId)))
        {
            diagnostics.Add(new WorkflowDiagnostic("activity.root.referenced", WorkflowDiagnosticSeverity.Error, $"Receiver root '{reference.ChildSettingId:D}' cannot be referenced as a child activity.", reference.ChildSettingId, reference.JsonPointer, "Activities"));
        }
        // A single visited set is shared by all roots, so a subtree is walked at most once even
        // when several roots are present.
        var visited = new HashSet<Guid>();
        foreach (var root in receivers)
        {
            if (root.SettingId.HasValue) VisitReachable(root, visited, rootIds, settingsById, referencesByChildId);
        }
        // Cycle detection runs over all uniquely identified settings, not just reachable ones, so
        // a cycle among Unreachable settings is still reported.
        DetectReferenceCycles(settings, references, settingsById, diagnostics);

        return new WorkflowDocumentProjection(settings, references, diagnostics);
    }

    /// <summary>
    /// Parent Ids are taken from the referencing entry and can be null when that entry's own Id did
    /// not parse.
    /// </summary>
    internal WorkflowDocumentIndex CreatePublicIndex() =>
        new(settings.Select(entry => new WorkflowSettingIndexEntry(entry.PatternIndex, entry.SettingId, entry.RawSettingId, entry.TypeName, entry.JsonPointer, entry.Role)),
            references.Select(reference => new WorkflowActivityReferenceSnapshot(reference.Parent.SettingId, reference.ChildSettingId, reference.ReferenceIndex, reference.JsonPointer)));

    /// <summary>
    /// A diagnostic is always produced: on success it is "command.target.valid" with an empty
    /// message, and on failure entry is null. The checks run in order: existence, Id uniqueness,
    /// support type, reference count, role eligibility, and the child's single parent.
    /// </summary>
    internal bool TryResolveLogicalActivity(Guid settingId, bool requireChild, out WorkflowSettingEntry entry, out WorkflowDiagnostic diagnostic)
    {
        entry = null!;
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
            diagnostic = CommandDiagnostic("command.target.support", $"Setting '{settingId:D}' is not an eligible logical activity.", settingId, candidate.JsonPointer);
            return false;
        }
        // Because this runs before the eligibility check, a non-root setting referenced twice is
        // reported as referenceAmbiguous rather than unreachable.
        if (candidate.Role != WorkflowSettingRole.RootActivity && referencesByChildId.TryGetValue(settingId, out var references) && references.Count != 1)
        {
            diagnostic = CommandDiagnostic("command.target.referenceAmbiguous", $"Activity '{settingId:D}' does not have one unambiguous parent reference.", settingId, candidate.JsonPointer);
            return false;
        }
        // With requireChild set, only ChildActivity qualifies and a root is refused; otherwise a
        // root or a child is accepted.
        var eligible = requireChild ? candidate.Role == WorkflowSettingRole.ChildActivity : candidate.Role is WorkflowSettingRole.RootActivity or WorkflowSettingRole.ChildActivity;
        if (!eligible)
        {
            diagnostic = CommandDiagnostic("command.target.unreachable", $"Setting '{settingId:D}' is not an eligible logical activity.", settingId, candidate.JsonPointer);
            return false;
        }
        // A child must also have a reference at all; the earlier check passes when no references
        // exist, so this one catches that case.
        if (candidate.Role == WorkflowSettingRole.ChildActivity && (!referencesByChildId.TryGetValue(settingId, out var childReferences) || childReferences.Count != 1))
        {
            diagnostic = CommandDiagnostic("command.target.referenceAmbiguous", $"Activity '{settingId:D}' does not have one unambiguous parent reference.", settingId, candidate.JsonPointer);
            return false;
        }
        entry = candidate;
        diagnostic = CommandDiagnostic("command.target.valid", string.Empty, settingId);
        return true;
    }

    /// <summary>
    /// Succeeds only when exactly one reference names the child; zero or several references give
    /// false and a null reference.
    /// </summary>
    internal bool TryGetSingleReference(Guid childId, out WorkflowActivityReference reference)
    {
        if (referencesByChildId.TryGetValue(childId, out var references) && references.Count == 1)
        {
            reference = references[0];
            return true;
        }
        reference = null!;
        return false;
    }

    private static void VisitReachable(WorkflowSettingEntry parent, HashSet<Guid> visited, IReadOnlySet<Guid> rootIds, IReadOnlyDictionary<Guid, List<WorkflowSettingEntry>> settingsById, IReadOnlyDictionary<Guid, List<WorkflowActivityReference>> referencesByChildId)
    {
        // The visited check stops the walk from looping forever on cyclic references, and settings
        // without an Id are never walked.
        if (!parent.SettingId.HasValue || !visited.Add(parent.SettingId.Value)) return;
        // Children are read again from the setting's JSON rather than from the collected
        // references, so invalid tokens are skipped here the same way Build skips them.
        if (parent.Setting["Activities"] is not JArray activities) return;
        for (var index = 0; index < activities.Count; index++)
        {
            if (activities[index].Type != JTokenType.String || !Guid.TryParse(activities[index].Value<string>(), out var childId)) continue;
            // A child is marked only when it matches exactly one setting and exactly one reference
            // names it; duplicated or multiply-referenced children keep the Unreachable
            // role, and so does anything reachable only through them.
            if (!settingsById.TryGetValue(childId, out var matches) || matches.Count != 1 || !referencesByChildId.TryGetValue(childId, out var references) || references.Count != 1) continue;
            var child = matches[0];
            // Support settings and roots are never turned into children, and their subtrees are
            // not walked through them.
            if (child.IsSupport || rootIds.Contains(childId)) continue;
            child.Role = WorkflowSettingRole.ChildActivity;
            VisitReachable(child, visited, rootIds, settingsById, referencesByChildId);
        }
    }

    private static void DetectReferenceCycles(IEnumerable<WorkflowSettingEntry> settings, IEnumerable<WorkflowActivityReference> references, IReadOnlyDictionary<Guid, List<WorkflowSettingEntry>> settingsById, ICollection<WorkflowDiagnostic> diagnostics)
    {
        // Groups by the entry object itself, so a parent whose Id is shared with other entries
        // still has its own outgoing list.
        var referencesByParent = references.GroupBy(reference => reference.Parent).ToDictionary(group => group.Key, group => group.ToList());
        // The state is 0 or absent for unvisited, 1 while a setting is on the current path, and 2
        // once all its descendants are done.
        var visitState = new Dictionary<Guid, int>();
        // Starting from each unique setting covers disconnected parts of the graph; settings
        // already finished return at once.
        foreach (var entry in settings.Where(setting => setting.SettingId.HasValue && settingsById[setting.SettingId!.Value].Count == 1))
            VisitForCycles(entry, referencesByParent, settingsById, visitState, diagnostics);
    }

    private static void VisitForCycles(WorkflowSettingEntry parent, IReadOnlyDictionary<WorkflowSettingEntry, List<WorkflowActivityReference>> referencesByParent, IReadOnlyDictionary<Guid, List<WorkflowSettingEntry>> settingsById, IDictionary<Guid, int> visitState, ICollection<WorkflowDiagnostic> diagnostics)
    {
        var id = parent.SettingId!.Value;
        if (visitState.TryGetValue(id, out var state) && state != 0) return;
        visitState[id] = 1;
        if (referencesByParent.TryGetValue(parent, out var outgoing))
        {
            foreach (var reference in outgoing)
            {
                // References to missing or shared Ids are skipped, since the dangling and
                // duplicate checks already report them.
                if (!settingsById.TryGetValue(reference.ChildSettingId, out var matches) || matches.Count != 1) continue;
                var targetState = visitState.TryGetValue(reference.ChildSettingId, out var value) ? value : 0;
                // Reaching a setting that is still on the path closes a cycle. For A→B→A, the walk
                // enters A, then B, then finds A in state 1 and reports B's reference to A; a
                // self-reference is reported the same way.
                if (targetState == 1) diagnostics.Add(new WorkflowDiagnostic("activity.reference.cycle", WorkflowDiagnosticSeverity.Error, $"Activity reference '{reference.ChildSettingId:D}' creates a cycle.", reference.ChildSettingId, reference.JsonPointer, "Activities"));
                else if (targetState == 0) VisitForCycles(matches[0], referencesByParent, settingsById, visitState, diagnostics);
            }
        }
        // Marking the setting done lets later starts and other parents skip it without reporting a
        // false cycle.
        visitState[id] = 2;
    }

    /// <summary>
    /// Any setting that has a WorkflowPatternName property counts as a receiver, whatever the
    /// property's value or the setting's type name.
    /// </summary>
    private static bool IsReceiver(WorkflowSettingEntry entry) =>
        entry.TypeName.Contains(".Receivers.", StringComparison.OrdinalIgnoreCase) || entry.Setting["WorkflowPatternName"] is not null;

    /// <summary>
    /// Matching is by case-insensitive substring or suffix of the $type text; a setting that
    /// matches any one of the three patterns is a support setting and can never be a root or a
    /// child.
    /// </summary>
    private static bool IsSupportType(string typeName) =>
        typeName.Contains("FilterHostSetting", StringComparison.OrdinalIgnoreCase) ||
        typeName.EndsWith(".TransformerSetting, DravaZoWorkflow", StringComparison.OrdinalIgnoreCase) ||
        typeName.Contains("Functions.Settings.TransformerSetting", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every command diagnostic is an error with no field key, and it carries the requested setting
    /// Id even when no matching setting exists.
    /// </summary>
    private static WorkflowDiagnostic CommandDiagnostic(string code, string message, Guid settingId, string? jsonPointer = null) =>
        new(code, WorkflowDiagnosticSeverity.Error, message, settingId, jsonPointer, null, "Command");
}

/// <summary>
/// Everything except Role is fixed at creation. Role keeps the enum's default until Build assigns
/// it, and it is then read through the projection and the public index.
/// </summary>
internal sealed class WorkflowSettingEntry(int patternIndex, Guid? settingId, string rawSettingId, string typeName, string jsonPointer, JObject setting, bool isSupport)
{
    internal int PatternIndex { get; } = patternIndex;
    internal Guid? SettingId { get; } = settingId;
    internal string RawSettingId { get; } = rawSettingId;
    internal string TypeName { get; } = typeName;
    internal string JsonPointer { get; } = jsonPointer;
    internal JObject Setting { get; } = setting;
    internal bool IsSupport { get; } = isSupport;
    internal WorkflowSettingRole Role { get; set; }
}
