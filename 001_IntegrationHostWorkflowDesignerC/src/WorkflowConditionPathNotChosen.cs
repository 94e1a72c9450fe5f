/*
 * Decides whether a condition row's path still holds the "Enter Path" placeholder as an unchosen
 * field, then relabels such rows and their condition set names with "(no field)".
 * HasDefaultPathText checks only the row's shape. IsNotChosen adds checks against the source
 * message type and template, because a template can contain a real property named like the
 * placeholder. Describe and NameSets take that test as a delegate. When no row matches, they
 * return their input unchanged. Otherwise they build copies and leave the input rows untouched.
 */
using DravaZo.MessageParsers;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core;

public static class WorkflowConditionPathNotChosen
{
    public const string DefaultPathText = "Enter Path";
    public const string Words = "(no field)";

    public static bool HasDefaultPathText(JObject row)
    {
        // A row qualifies only if Path is exactly the placeholder string, $type is the string
        // filter type or a date filter, and FromDirection is present.
        if (row is null || row["Path"] is not JValue { Type: JTokenType.String } path ||
            !string.Equals(path.Value<string>(), DefaultPathText, StringComparison.Ordinal) ||
            (!ActivityTransformerHostMutationSemantics.IsExactWorkflowType(row["$type"], "DravaZo.MessageFilters.StringMessageFilter", true) && !IsDateFilter(row)) ||
            row["FromDirection"] is not JToken direction)
        {
            return false;
        }
        // FromDirection may be stored as a number or as a name. The value 2 and the text
        // "variable" (any case) are treated alike and exclude the row.
        return !(direction.Type == JTokenType.Integer ? direction.Value<int>() == 2 : string.Equals(direction.ToString(), "variable", StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsNotChosen(JObject row, JObject? source, bool sourceIsReceiver, bool outbound)
    {
        if (!HasDefaultPathText(row))
        {
            return false;
        }
        // Without a source, the row's own FromType is used, defaulting to 0 when it is missing or
        // not numeric.
        var sourceType = source is null ? Number(row["FromType"], 0) : MessageType(source, sourceIsReceiver, outbound);
        // A non-empty validation message means the placeholder is not a usable path for this
        // message type, so the row does not count as unchosen.
        if (WorkflowDesignerMessagePathValidation.GetValidationMessage(DefaultPathText, sourceType, "Source path").Length > 0)
        {
            return false;
        }
        // Only types 3 and 11 need template inspection. Any other type, or a missing source,
        // counts as unchosen at this point.
        if (source is null || sourceType is not (3 or 11))
        {
            return true;
        }
        // Template by role and direction: receiver outbound uses ResponseMessageTemplate, receiver
        // inbound uses ReceivedMessageTemplate, sender outbound uses MessageTemplate, and sender
        // inbound uses ResponseMessageTemplate.
        var template = source[sourceIsReceiver
            ? outbound ? "ResponseMessageTemplate" : "ReceivedMessageTemplate"
            : outbound ? "MessageTemplate" : "ResponseMessageTemplate"]?.ToString() ?? string.Empty;
        // Cheap text test: without the placeholder text and without a backslash (which could hide
        // it behind a JSON escape), the template cannot define such a property.
        if (!template.Contains(DefaultPathText, StringComparison.Ordinal) && !template.Contains('\\'))
        {
            return true;
        }
        try
        {
            // Counts as unchosen unless the template parses to an object with a top-level property
            // named exactly "Enter Path". A property with that name nested deeper, or a JSON
            // array, does not stop the relabel.
            return JToken.Parse(template) is not JObject path || path.Property(DefaultPathText, StringComparison.Ordinal) is null;
        }
        catch (Newtonsoft.Json.JsonException)
        {
            // An unparseable template falls back to plain text containment.
            return !template.Contains(DefaultPathText, StringComparison.Ordinal);
        }
    }

    public static JArray Describe(JArray criteria, Func<JObject, bool> isNotChosen)
    {
        // Any stops at the first match, and with no match the caller gets back the same array
        // instance.
        if (!criteria.OfType<JObject>().Any(isNotChosen))
        {
            return criteria;
        }
        return new JArray(criteria.Select(item =>
        {
            // Every item is deep-cloned, non-objects included, so the returned array shares no
            // tokens with the input.
            var clone = item.DeepClone();
            if (item is JObject row && isNotChosen(row))
            {
                clone["Path"] = Words;
            }
            return clone;
        }));
    }

    public static IReadOnlyList<WorkflowConditionSetView> NameSets(
        JObject document,
        JArray filters,
        IReadOnlyList<WorkflowConditionSetView> sets,
        Func<JObject, bool> isNotChosen)
    {
        if (!filters.OfType<JObject>().Any(isNotChosen))
        {
            return sets;
        }
        var result = new List<WorkflowConditionSetView>(sets.Count);
        foreach (var view in sets)
        {
            // Views with a custom name or an out-of-range window are kept as they are. For
            // example, StartIndex 4 with Count 3 over 6 filters gives 7 > 6, so that view is kept.
            if (view.CustomName is not null || view.StartIndex < 0 || view.StartIndex + view.Count > filters.Count)
            {
                result.Add(view);
                continue;
            }
            // Only JObject entries inside the window are considered. Other tokens in the range are
            // dropped before naming.
            var rows = filters.Skip(view.StartIndex).Take(view.Count).OfType<JObject>().ToList();
            if (!rows.Any(isNotChosen))
            {
                result.Add(view);
                continue;
            }
            var described = new JArray(rows.Select(row =>
            {
                var clone = (JObject)row.DeepClone();
                if (isNotChosen(row))
                {
                    clone["Path"] = Words;
                }
                return clone;
            }));
            var name = WorkflowConditionSetSemantics.GenerateName(document, described);
            // A distinct FullName is patched in place. The placeholder is replaced only at the
            // start, after "(", " and ", " or " or " · ", and only when a space follows it, so
            // "(Enter Path = x" becomes "((no field) = x". Otherwise the regenerated name is used
            // as the full name.
            var fullName = view.FullName is not null && !string.Equals(view.FullName, view.Name, StringComparison.Ordinal)
                ? System.Text.RegularExpressions.Regex.Replace(view.FullName, "(?<=^|\\(| and | or | · )" + System.Text.RegularExpressions.Regex.Escape(DefaultPathText) + "(?= )", Words)
                : name;
            result.Add(view with { Name = name, FullName = fullName });
        }
        return result;
    }

    private static bool IsDateFilter(JObject row)
    {
        var type = row["$type"]?.ToString() ?? string.Empty;
        // The type text must mention DateMessageFilter, in any case, without also naming
        // FilterGroup or StringMessageFilter.
        return type.Contains("DateMessageFilter", StringComparison.OrdinalIgnoreCase) && !type.Contains("FilterGroup", StringComparison.OrdinalIgnoreCase) && !type.Contains("StringMessageFilter", StringComparison.OrdinalIgnoreCase);
    }

    private static int MessageType(JObject source, bool sourceIsReceiver, bool outbound)
    {
        // When sourceIsReceiver equals outbound, a positive ResponseMessageType takes priority.
        // Otherwise MessageType is used, defaulting to 8.
        if (sourceIsReceiver == outbound)
        {
            var response = Number(source["ResponseMessageType"], 0);
            if (response > 0)
            {
                return response;
            }
        }
        return Number(source["MessageType"], 8);
    }

    /// <summary>
    /// Parses the token's text, so "11" gives 11, while a null token or text like "abc" gives the
    /// fallback.
    /// </summary>
    private static int Number(JToken? token, int fallback) => token is not null && int.TryParse(token.ToString(), out var value) ? value : fallback;
}
