using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

/// <summary>
/// One FilterGroup span of an owner's Filters, and the shared condition set it uses, if any.
/// GroupIndex counts the spans, empty ones included; StartIndex and Count address the span's rows
/// in Filters. Name is the custom name, else the generated name, shortened; FullName is the whole
/// generated text.
/// </summary>
public sealed record WorkflowConditionSetView(
    int GroupIndex,
    int StartIndex,
    int Count,
    Guid? SetId,
    string Name,
    string? CustomName,
    string? FullName,
    string? Description,
    int UseCount,
    bool HasDrift,
    bool IsReceiverOnly);

/// <summary>
/// Shared condition sets. The receiver (the first WorkflowPattern entry) holds the registry
/// WorkflowConditionSets = {Version: 1, Sets: [{Id, CustomName, Description, ReceiverOnly,
/// Criteria}]}. An owner (an object with a Filters array: a filter host, or a conditional action in
/// a host's Transformers) holds WorkflowConditionSetUses, one entry per FilterGroup span in order:
/// {SetId} links the span to a set, null links it to none. A span whose rows differ from its set's
/// Criteria has drift.
/// </summary>
public static class WorkflowConditionSetSemantics
{
    public const string RegistryPropertyName = "WorkflowConditionSets";
    public const string UsesPropertyName = "WorkflowConditionSetUses";
    private const int MaxNameLength = 60;
    private const string FilterGroupType = "DravaZo.MessageFilters.FilterGroup";

    // Indexes follow the engine's comparer enums; each pair is (operator, negated operator, needs a value).
    private static readonly string[] StringComparerNames =
    [
        "Equals", "Contains", "StartsWith", "EndsWith", "LengthGreaterThan", "LengthLessThan",
        "Empty", "InMessage", "InDataTable", "IsTitleCase", "IsUpperCase", "IsLowerCase", "InList",
    ];

    private static readonly (string Operator, string Negated, bool HasValue)[] StringOperators =
    [
        ("=", "≠", true), ("contains", "does not contain", true), ("starts with", "does not start with", true),
        ("ends with", "does not end with", true), ("longer than", "not longer than", true),
        ("shorter than", "not shorter than", true), ("is empty", "is not empty", false),
        ("exists", "does not exist", false), ("in table", "not in table", true),
        ("is title case", "is not title case", false), ("is upper case", "is not upper case", false),
        ("is lower case", "is not lower case", false), ("in", "not in", true),
    ];

    private static readonly string[] DateComparerNames =
        ["Equals", "GreaterThan", "LessThan", "GreaterThanOrEqual", "LessThanOrEqual", "Empty", "InMessage", "InvalidDate"];

    private static readonly (string Operator, string Negated, bool HasValue)[] DateOperators =
    [
        ("=", "≠", true), (">", "≤", true), ("<", "≥", true), ("≥", "<", true), ("≤", ">", true),
        ("is empty", "is not empty", false), ("exists", "does not exist", false), ("is not a date", "is a date", false),
    ];

    /// <summary>One view per FilterGroup span of the owner's Filters; none when Filters is empty.</summary>
    public static IReadOnlyList<WorkflowConditionSetView> GetSets(JObject document, JObject owner)
    {
        var sets = ReadRegistry(document);
        var uses = owner[UsesPropertyName] as JArray;
        var views = new List<WorkflowConditionSetView>();
        var spans = Spans(owner);
        for (var index = 0; index < spans.Count; index++)
        {
            var (start, count) = spans[index];
            var rows = Rows(owner, start, count);
            var fullName = Describe(document, rows);
            var set = uses is not null && index < uses.Count && TryUseId(uses[index], out var id)
                && sets.TryGetValue(id, out var found) ? found : null;
            if (set is null)
            {
                views.Add(new(index, start, count, null, Shorten(fullName), null, fullName, null, 0, false, false));
                continue;
            }
            var setId = (Guid)TryReadGuid(set["Id"])!;
            var customName = Text(set["CustomName"]);
            views.Add(new(
                index,
                start,
                count,
                setId,
                customName ?? Shorten(fullName),
                customName,
                fullName,
                Text(set["Description"]),
                CountUses(document, setId),
                !JToken.DeepEquals(set["Criteria"] as JArray ?? new JArray(), rows),
                set["ReceiverOnly"]?.Type == JTokenType.Boolean && set["ReceiverOnly"]!.Value<bool>()));
        }
        return views;
    }

    /// <summary>
    /// A readable name such as "MSH-9 = ADT and PID-8 = F", shortened with "…" past 60 characters.
    /// Rows are read left to right, so a change of conjunction brackets what came before:
    /// "(A = 1 or B = 2) and C = 3".
    /// </summary>
    public static string GenerateName(JObject document, JArray criteria) => Shorten(Describe(document, criteria));

    /// <summary>
    /// Every object with a Filters array: WorkflowPattern entries and the rows of their Transformers
    /// (conditional actions).
    /// </summary>
    public static IEnumerable<JObject> GetPredicateOwners(JObject document)
    {
        foreach (var setting in (document["WorkflowPattern"] as JArray)?.OfType<JObject>() ?? [])
        {
            if (setting["Filters"] is JArray)
            {
                yield return setting;
            }
            foreach (var row in (setting["Transformers"] as JArray)?.OfType<JObject>() ?? [])
            {
                if (row["Filters"] is JArray)
                {
                    yield return row;
                }
            }
        }
    }

    /// <summary>
    /// Keeps the uses of each set in step after a command changed <paramref name="after"/>: an edit
    /// of a use that matched its set becomes the set's criteria and is copied to every other use
    /// that matched it. When an owner whose every group used a set gains or loses groups, its uses
    /// follow the groups by content, and a new group gets a new unnamed set whose id comes from the
    /// command id, so a replay of the command gives the same id.
    /// </summary>
    public static void SynchronizeDocumentEdits(JObject before, JObject after, Guid commandId)
    {
        var sets = ReadRegistry(after);
        if (sets.Count == 0)
        {
            return;
        }
        var beforeSets = ReadRegistry(before);
        var beforeOwners = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var owner in OwnersWithKeys(before))
        {
            beforeOwners.TryAdd(owner.Key, owner.Owner);
        }

        var edits = new Dictionary<Guid, (JArray Old, JArray New)>();
        foreach (var (key, owner) in OwnersWithKeys(after).ToList())
        {
            if (owner[UsesPropertyName] is not JArray uses || !beforeOwners.TryGetValue(key, out var old)
                || old[UsesPropertyName] is not JArray oldUses)
            {
                continue;
            }
            var spans = Spans(owner);
            var oldSpans = Spans(old);
            if (spans.Count != oldSpans.Count)
            {
                if (oldUses.Count == oldSpans.Count)
                {
                    owner[UsesPropertyName] = Realign(after, key, owner, spans, old, oldSpans, oldUses, commandId);
                }
                continue;
            }
            for (var index = 0; index < Math.Min(uses.Count, spans.Count); index++)
            {
                if (!TryUseId(uses[index], out var id) || !sets.ContainsKey(id) || index >= oldUses.Count
                    || !TryUseId(oldUses[index], out var oldId) || oldId != id
                    || !beforeSets.TryGetValue(id, out var oldSet))
                {
                    continue;
                }
                var rows = Rows(owner, spans[index].Start, spans[index].Count);
                var oldRows = Rows(old, oldSpans[index].Start, oldSpans[index].Count);
                // Only an edit of a use that matched its set moves the set; a drifted use stays local.
                if (rows.Count > 0 && !JToken.DeepEquals(rows, oldRows)
                    && JToken.DeepEquals(oldRows, oldSet["Criteria"] as JArray ?? new JArray()))
                {
                    edits.TryAdd(id, (oldRows, rows));
                }
            }
        }

        foreach (var (id, (oldRows, rows)) in edits)
        {
            sets[id]["Criteria"] = rows.DeepClone();
            foreach (var owner in GetPredicateOwners(after).ToList())
            {
                if (owner[UsesPropertyName] is not JArray uses || owner["Filters"] is not JArray filters)
                {
                    continue;
                }
                var spans = Spans(owner);
                // Spans are replaced from the last, so the start of an earlier span stays valid.
                for (var index = Math.Min(uses.Count, spans.Count) - 1; index >= 0; index--)
                {
                    var (start, count) = spans[index];
                    if (TryUseId(uses[index], out var useId) && useId == id
                        && JToken.DeepEquals(Rows(owner, start, count), oldRows))
                    {
                        for (var row = 0; row < count; row++)
                        {
                            filters.RemoveAt(start);
                        }
                        foreach (var row in rows.Reverse())
                        {
                            filters.Insert(start, row.DeepClone());
                        }
                    }
                }
            }
        }
    }

    private static JArray Realign(
        JObject document,
        string key,
        JObject owner,
        List<(int Start, int Count)> spans,
        JObject old,
        List<(int Start, int Count)> oldSpans,
        JArray oldUses,
        Guid commandId)
    {
        var result = new JArray();
        var next = 0;
        for (var index = 0; index < spans.Count; index++)
        {
            var rows = Rows(owner, spans[index].Start, spans[index].Count);
            var match = -1;
            for (var candidate = next; candidate < oldSpans.Count && match < 0; candidate++)
            {
                if (JToken.DeepEquals(rows, Rows(old, oldSpans[candidate].Start, oldSpans[candidate].Count)))
                {
                    match = candidate;
                }
            }
            if (match >= 0)
            {
                result.Add(oldUses[match].DeepClone());
                next = match + 1;
            }
            else if (rows.Count > 0 && rows.OfType<JObject>().Count() == rows.Count
                     && Registry(document)?["Sets"] is JArray registry)
            {
                var bytes = MD5.HashData(Encoding.UTF8.GetBytes($"{commandId:D}|{key}|{index}"));
                var id = new Guid(bytes);
                registry.Add(new JObject
                {
                    ["Id"] = id.ToString("D"),
                    ["CustomName"] = null,
                    ["Description"] = null,
                    ["ReceiverOnly"] = false,
                    ["Criteria"] = rows.DeepClone(),
                });
                result.Add(new JObject { ["SetId"] = id.ToString("D") });
            }
            else
            {
                result.Add(JValue.CreateNull());
            }
        }
        return result;
    }

    /// <summary>The full generated text of some criteria; FilterGroup rows separate groups with " · ".</summary>
    private static string Describe(JObject document, JArray criteria)
    {
        var receiverId = TryReadGuid(Receiver(document)?["Id"]);
        var text = new StringBuilder();
        string? previousConjunction = null;
        foreach (var row in criteria.OfType<JObject>())
        {
            var type = ShortType(row);
            if (type == "FilterGroup")
            {
                text.Append(" · ");
                previousConjunction = null;
                continue;
            }
            var term = Term(document, receiverId, row, type);
            if (text.Length == 0 || text.ToString().EndsWith(" · ", StringComparison.Ordinal))
            {
                text.Append(term);
                continue;
            }
            var conjunction = ReadEnum(row["Conjunction"], ["And", "Or"]) == 1 ? "or" : "and";
            if (previousConjunction is not null && previousConjunction != conjunction)
            {
                var groupStart = text.ToString().LastIndexOf(" · ", StringComparison.Ordinal);
                text.Insert(groupStart < 0 ? 0 : groupStart + 3, '(').Append(')');
            }
            text.Append(' ').Append(conjunction).Append(' ').Append(term);
            previousConjunction = conjunction;
        }
        return text.ToString();
    }

    private static string Term(JObject document, Guid? receiverId, JObject row, string type)
    {
        var negated = row["Not"]?.Type == JTokenType.Boolean && row["Not"]!.Value<bool>()
            || string.Equals(row["NotString"]?.ToString(), "not", StringComparison.OrdinalIgnoreCase);
        if (type == "ValidMessageFilter")
        {
            // Comparer 1 is "Invalid"; with Not the two cancel out.
            return (ReadEnum(row["Comparer"], ["Valid", "Invalid"]) == 1) ^ negated
                ? "message is not valid"
                : "message is valid";
        }
        var isDate = type == "DateMessageFilter";
        if (!isDate && type != "StringMessageFilter")
        {
            return type;
        }
        var operators = isDate ? DateOperators : StringOperators;
        var comparer = Math.Clamp(ReadEnum(row["Comparer"], isDate ? DateComparerNames : StringComparerNames), 0, operators.Length - 1);
        var (operatorText, negatedText, hasValue) = operators[comparer];
        var path = row["Path"]?.ToString() ?? string.Empty;
        var subject = path.Length == 0 ? "message" : path;
        // A field read from another activity's message names that activity.
        if (ReadEnum(row["FromDirection"], ["inbound", "outbound", "variable"], 2) != 2
            && TryReadGuid(row["FromSetting"]) is { } sourceId && sourceId != receiverId
            && (document["WorkflowPattern"] as JArray)?.OfType<JObject>()
                .FirstOrDefault(setting => TryReadGuid(setting["Id"]) == sourceId) is { } source)
        {
            var name = Text(source["Name"]) ?? WorkflowActivityNameSemantics.DeriveAutomaticName(source);
            subject += $" of “{name}”";
        }
        var term = subject + " " + (negated ? negatedText : operatorText);
        if (!hasValue)
        {
            return term;
        }
        // As the documentation reads a comparison: ToPath wins when it holds a value, else Value.
        var value = row["ToPath"] is JValue { Value: not null } toPath
            ? toPath.ToString()
            : row["Value"] is JArray list ? string.Join(", ", list.Select(item => item.ToString())) : row["Value"]?.ToString() ?? string.Empty;
        return term + " " + value;
    }

    private static string Shorten(string name)
    {
        if (name.Length <= MaxNameLength)
        {
            return name;
        }
        var cut = name.LastIndexOf(' ', MaxNameLength - 1);
        return name[..(cut > 0 ? cut : MaxNameLength - 1)].TrimEnd() + "…";
    }

    private static Dictionary<Guid, JObject> ReadRegistry(JObject document)
    {
        var sets = new Dictionary<Guid, JObject>();
        if (Registry(document)?["Sets"] is JArray list)
        {
            foreach (var set in list.OfType<JObject>())
            {
                if (TryReadGuid(set["Id"]) is { } id)
                {
                    sets.TryAdd(id, set);
                }
            }
        }
        return sets;
    }

    private static JObject? Receiver(JObject document) => (document["WorkflowPattern"] as JArray)?.FirstOrDefault() as JObject;

    /// <summary>Only a version 1 registry with a Sets array is read; a string "1" is not a version.</summary>
    private static JObject? Registry(JObject document) =>
        Receiver(document)?[RegistryPropertyName] is JObject registry
        && registry["Version"]?.Type == JTokenType.Integer && registry["Version"]!.Value<int>() == 1
        && registry["Sets"] is JArray
            ? registry
            : null;

    /// <summary>
    /// Owners keyed by their setting Id, a conditional action by the setting Id and its place among
    /// the setting's conditional actions, so the keys survive settings moving in WorkflowPattern.
    /// </summary>
    private static IEnumerable<(string Key, JObject Owner)> OwnersWithKeys(JObject document)
    {
        foreach (var setting in (document["WorkflowPattern"] as JArray)?.OfType<JObject>() ?? [])
        {
            var id = setting["Id"]?.ToString() ?? string.Empty;
            if (setting["Filters"] is JArray)
            {
                yield return (id, setting);
            }
            var ordinal = 0;
            foreach (var row in (setting["Transformers"] as JArray)?.OfType<JObject>() ?? [])
            {
                if (row["Filters"] is JArray)
                {
                    yield return (id + "/" + ordinal++, row);
                }
            }
        }
    }

    private static int CountUses(JObject document, Guid setId) =>
        GetPredicateOwners(document)
            .SelectMany(owner => owner[UsesPropertyName] as JArray ?? [])
            .Count(use => TryUseId(use, out var id) && id == setId);

    /// <summary>FilterGroup rows split Filters into spans: [A, G, B, C] gives (0,1) and (2,2).</summary>
    private static List<(int Start, int Count)> Spans(JObject owner)
    {
        var spans = new List<(int Start, int Count)>();
        if (owner["Filters"] is not JArray { Count: > 0 } filters)
        {
            return spans;
        }
        var start = 0;
        for (var index = 0; index < filters.Count; index++)
        {
            if (filters[index] is JObject row && (row["$type"]?.ToString() ?? string.Empty).Split(',')[0].Trim() == FilterGroupType)
            {
                spans.Add((start, index - start));
                start = index + 1;
            }
        }
        spans.Add((start, filters.Count - start));
        return spans;
    }

    private static JArray Rows(JObject owner, int start, int count) =>
        new(((JArray)owner["Filters"]!).Skip(start).Take(count).Select(row => row.DeepClone()));

    private static bool TryUseId(JToken? use, out Guid id)
    {
        id = use is JObject entry && TryReadGuid(entry["SetId"]) is { } value ? value : Guid.Empty;
        return id != Guid.Empty;
    }

    private static Guid? TryReadGuid(JToken? token) =>
        Guid.TryParse(token?.ToString(), out var id) && id != Guid.Empty ? id : null;

    private static string? Text(JToken? token)
    {
        var text = token?.Type == JTokenType.String ? token.ToString().Trim() : string.Empty;
        return text.Length == 0 ? null : text;
    }

    /// <summary>"A.B.StringMessageFilter, Asm" gives "StringMessageFilter".</summary>
    private static string ShortType(JObject row) =>
        (row["$type"]?.ToString() ?? string.Empty).Split(',')[0].Split('.').Last().Trim();

    /// <summary>A number, or a name from the list in any case; anything else gives the fallback.</summary>
    private static int ReadEnum(JToken? token, string[] names, int fallback = 0)
    {
        var text = token?.ToString() ?? string.Empty;
        if (int.TryParse(text, out var number))
        {
            return number;
        }
        var index = Array.FindIndex(names, name => name.Equals(text, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : fallback;
    }
}
