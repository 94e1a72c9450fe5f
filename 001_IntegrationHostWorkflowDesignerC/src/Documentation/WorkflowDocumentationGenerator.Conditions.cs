/*
 * Turns a workflow's JSON filter lists into structured condition documents and renders them as
 * text. BuildCondition walks one filter array, closing off a group of rows at each FilterGroup
 * marker, and attaches the condition-set view whose group index matches. ScanConditionSets fills
 * conditionSets, conditionSetOrder and the recorded uses from the receiver's set index and the
 * workflow pattern, and ListConditionSets reads them back. ConditionSetUseFor adds to
 * driftedConditionSets while conditions are built, so ListConditionSets shows drift only for
 * conditions built before it runs. The static helpers render a built condition as prose, as
 * diagram labels, as comparison keys and as separate and-terms.
 */
using System.Collections;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public static partial class WorkflowDocumentationGenerator
{
    private sealed partial class Builder
    {
        /// <summary>
        /// Rows collect until a FilterGroup marker closes them into a group, and that marker's
        /// conjunction then joins the next group to the previous one. For example, filters [A,
        /// B(or), FilterGroup(and), C] give group "" with rows A("") and B("or"), then group "and"
        /// with row C. legacyGroup counts markers and matches each group to a condition-set view.
        /// </summary>
        private WorkflowDocumentCondition BuildCondition(
            JArray? filters,
            (System.Guid SettingId, int DefindiId) source,
            string use,
            JObject? owner = null)
        {
            // usageContext is swapped for the whole walk and put back just before returning, so
            // the caller's context is the same afterwards.
            var previousContext = usageContext;
            usageContext = use;
            var groups = new List<WorkflowDocumentConditionGroup>();
            var currentRows = new List<WorkflowDocumentConditionRow>();
            var currentConjunction = "";
            var legacyGroup = 0;
            // Set views are computed only when the owner carries a WorkflowConditionSetUses array;
            // otherwise sets stays null and no group gets a set.
            var sets = owner != null
                && owner["WorkflowConditionSetUses"] is JArray
                    ? WorkflowConditionPathNotChosen.NameSets(workflow, filters ?? new JArray(),
                        WorkflowConditionSetSemantics.GetSets(workflow, owner), IsPathNotChosen)
                    : null;
            foreach (var filter in filters?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var type = ShortType(filter);
                // Only enum index 1 reads as "or"; any other value, including a missing one
                // (default 0), reads as "and".
                var conjunction = EnumInt(filter, "Conjunction", ConjunctionNames, 0) == 1
                    ? "or"
                    : "and";
                if (type == "FilterGroup")
                {
                    // Consecutive markers leave no rows to flush, so no empty group is added, but
                    // legacyGroup still advances to stay aligned with the marker count.
                    if (currentRows.Count > 0)
                    {
                        // The first group never gets a joining conjunction, even if a leading
                        // marker set one.
                        groups.Add(new(
                            groups.Count == 0 ? "" : currentConjunction,
                            currentRows,
                            ConditionSetUseFor(sets, legacyGroup)));
                        currentRows = [];
                    }

                    legacyGroup++;
                    currentConjunction = conjunction;
                    continue;
                }

                var negated = Bool(filter, "Not", false)
                    || Str(filter, "NotString").Equals("not", StringComparison.OrdinalIgnoreCase);
                // The first row of each group carries no conjunction, so the rendered text never
                // starts with "and" or "or".
                var rowConjunction = currentRows.Count == 0 ? "" : conjunction;
                // A filter whose path counts as not chosen is shown as the text "(no field)"
                // instead of resolving the path against the source.
                var subject = IsPathNotChosen(filter)
                    ? new WorkflowDocumentValue(WorkflowDocumentValueKind.Text, Text("(no field)"))
                    : SourceValue(filter, "Path", source);
                switch (type)
                {
                    case "StringMessageFilter":
                    case "DateMessageFilter":
                    {
                        var isDate = type == "DateMessageFilter";
                        var comparers = isDate ? DateComparers : StringComparers;
                        // The comparer index is clamped to the table, so an out-of-range value
                        // uses the first or last entry instead of throwing.
                        var comparerIndex = Math.Clamp(EnumInt(
                            filter,
                            "Comparer",
                            isDate ? DateComparerNames : StringComparerNames,
                            0), 0, comparers.Length - 1);
                        var (operatorText, negatedText, hasValue) = comparers[comparerIndex];
                        var value = hasValue ? ComparisonValue(filter, source) : null;
                        var operation = negated ? negatedText : operatorText;
                        // For string comparers 4 and 5 the value gets a trailing " characters"
                        // text part; the with-expression builds a new value with the extended
                        // parts list.
                        if (!isDate && comparerIndex is 4 or 5 && value != null)
                            value = value with { Parts = value.Parts.Append(new(" characters", false)).ToList() };
                        var (shortOperator, negatedShortOperator) = (isDate ? DateShortOperators : StringShortOperators)[comparerIndex];
                        currentRows.Add(new(
                            rowConjunction,
                            subject,
                            operation,
                            value,
                            negated ? negatedShortOperator : shortOperator)
                        {
                            IsList = !isDate && comparerIndex == 12
                        });
                        // The expected value is recorded with the same short operator the row
                        // shows, so negation is applied the same way in both places.
                        RecordExpectedValue(subject, negated ? negatedShortOperator : shortOperator, value, use);
                        break;
                    }
                    case "ValidMessageFilter":
                    {
                        // wantsValid is true when Comparer is index 1 ("Invalid"); the xor with
                        // negated picks the text, so Invalid without Not gives "not valid" and
                        // Invalid with Not gives "valid".
                        var wantsValid = EnumInt(filter, "Comparer", ["Valid", "Invalid"], 0) == 1;
                        currentRows.Add(new(
                            rowConjunction,
                            null,
                            wantsValid ^ negated
                                ? "the message is not valid"
                                : "the message is valid",
                            null,
                            ""));
                        break;
                    }
                    // An unknown filter type still produces a row naming the type, so it shows up
                    // in the text instead of being dropped.
                    default:
                        currentRows.Add(new(
                            rowConjunction,
                            null,
                            $"a condition this document does not recognise ({type})",
                            null,
                            ""));
                        break;
                }
            }

            // Rows after the last marker, or all rows when there is no marker, form the final
            // group.
            if (currentRows.Count > 0)
            {
                groups.Add(new(
                    groups.Count == 0 ? "" : currentConjunction,
                    currentRows,
                    ConditionSetUseFor(sets, legacyGroup)));
            }
            usageContext = previousContext;
            return new(groups);
        }

        /// <summary>
        /// Direction 2, the default when the field is missing, never counts as path-not-chosen, nor
        /// does a filter without the default path text. Otherwise the check gets the source setting
        /// (or null), whether that setting is the receiver, and whether direction is 1.
        /// </summary>
        private bool IsPathNotChosen(JObject filter)
        {
            var direction = EnumInt(filter, "FromDirection", DirectionNames, 2);
            if (direction == 2 || !WorkflowConditionPathNotChosen.HasDefaultPathText(filter)) return false;
            var source = TryGuid(filter, "FromSetting", out var sourceId)
                && settingsById.TryGetValue(sourceId, out var setting) ? setting : null;
            return WorkflowConditionPathNotChosen.IsNotChosen(
                filter,
                source,
                source != null && sourceId == receiverId,
                direction == 1);
        }

        private void ScanConditionSets()
        {
            // The index is read only when Version is an integer equal to 1 and Sets is an array;
            // any other shape leaves no sets.
            if (receiver?["WorkflowConditionSets"] is JObject index
                && index["Version"]?.Type == JTokenType.Integer
                && Int(index, "Version", 0) == 1
                && index["Sets"] is JArray sets)
            {
                // A repeated set Id keeps its first entry, and conditionSetOrder keeps first-seen
                // order for listing.
                foreach (var set in sets.OfType<JObject>())
                    if (TryGuid(set, "Id", out var id) && conditionSets.TryAdd(id, set))
                        conditionSetOrder.Add(id);
            }
            // With no sets there is nothing to attribute, so no uses are recorded.
            if (conditionSets.Count == 0) return;

            // Maps each guid held in a setting's Filters, Transformers or VariableTransformers
            // property back to that setting; if two settings share a guid, the first one wins.
            var owners = new Dictionary<System.Guid, JObject>();
            foreach (var item in settingsById.Values)
                foreach (var property in new[] { "Filters", "Transformers", "VariableTransformers" })
                    if (TryGuid(item, property, out var id)) owners.TryAdd(id, item);
            foreach (var assignment in (workflow["WorkflowPattern"] as JArray)?.OfType<JObject>()
                ?? Enumerable.Empty<JObject>())
            {
                var owner = TryGuid(assignment, "Id", out var id) && owners.TryGetValue(id, out var value) ? value : null;
                var owningSetting = owner == null ? "" : SettingName(owner);
                // Each pattern assignment is labelled by its owning setting, with the receiver
                // named specially and unmatched ones described generically; its transformers get
                // labels naming the same setting.
                RecordConditionSetUse(assignment, owner == null ? "a filter" : owner == receiver ? "the receiver's filter" : $"the filter of “{owningSetting}”");
                foreach (var transformer in (assignment["Transformers"] as JArray)?.OfType<JObject>()
                    ?? Enumerable.Empty<JObject>())
                    RecordConditionSetUse(transformer, owner == null ? "a condition" : $"a condition in “{owningSetting}”");
            }
        }

        /// <summary>
        /// Takes the first view whose GroupIndex equals the group's marker count, and returns null
        /// when there is none or it has no set id. As a side effect it notes drifted sets for
        /// ListConditionSets.
        /// </summary>
        private WorkflowDocumentConditionSetUse? ConditionSetUseFor(
            IReadOnlyList<WorkflowConditionSetView>? views,
            int legacyGroup)
        {
            var view = views?.FirstOrDefault(candidate => candidate.GroupIndex == legacyGroup);
            if (view?.SetId is not { } id) return null;
            if (view.HasDrift) driftedConditionSets.Add(id);
            // A full name is kept only for generated names, because a custom name is shown as it
            // stands.
            var fullName = view.CustomName == null && !string.IsNullOrWhiteSpace(view.FullName)
                ? view.FullName
                : null;
            return new(
                id,
                view.Name,
                view.CustomName != null,
                string.IsNullOrWhiteSpace(view.Description) ? null : view.Description.Trim(),
                view.UseCount,
                view.HasDrift,
                view.IsReceiverOnly)
            {
                FullName = fullName
            };
        }

        /// <summary>
        /// Wraps the criteria in a synthetic filter-host setting so GetSets can analyse them like a
        /// real owner. It returns the full name only when exactly one non-blank view results, and
        /// null for missing or empty criteria.
        /// </summary>
        private string? DefinitionFullName(JObject set)
        {
            if (set["Criteria"] is not JArray criteria || criteria.Count == 0) return null;
            var carrier = new JObject
            {
                ["$type"] = "DravaZo.Functions.Settings.Filters.FilterHostSetting, DravaZoWorkflow",
                ["Filters"] = ((JToken)WorkflowConditionPathNotChosen.Describe(criteria, IsPathNotChosen)).DeepClone(),
            };
            var views = WorkflowConditionSetSemantics.GetSets(workflow, carrier);
            return views.Count == 1 && !string.IsNullOrWhiteSpace(views[0].FullName)
                ? views[0].FullName
                : null;
        }

        /// <summary>
        /// Lists sets in scan order, skipping any set never used and any unnamed set used once
        /// without drift. So only named, shared or drifted sets appear; for example, an unnamed set
        /// used twice is listed under a generated name with its full name.
        /// </summary>
        private IReadOnlyList<WorkflowDocumentConditionSet> ListConditionSets()
        {
            var result = new List<WorkflowDocumentConditionSet>();
            foreach (var id in conditionSetOrder)
            {
                var set = conditionSets[id];
                var uses = conditionSetUses.TryGetValue(id, out var names) ? names : [];
                var name = Str(set, "CustomName").Trim();
                var description = Str(set, "Description").Trim();
                var hasDrift = driftedConditionSets.Contains(id);
                if (uses.Count == 0) continue;
                if (name.Length == 0 && uses.Count < 2 && !hasDrift) continue;
                var displayName = name.Length > 0
                    ? name
                    : WorkflowConditionSetSemantics.GenerateName(workflow,
                        WorkflowConditionPathNotChosen.Describe(set["Criteria"] as JArray ?? [], IsPathNotChosen));
                result.Add(new(
                    id,
                    displayName,
                    name.Length > 0,
                    description.Length == 0 ? null : description,
                    Bool(set, "ReceiverOnly", false),
                    uses,
                    hasDrift)
                {
                    FullName = name.Length == 0 ? DefinitionFullName(set) : null
                });
            }
            return result;
        }

        private WorkflowDocumentValue ComparisonValue(
            JObject filter,
            (System.Guid SettingId, int DefindiId) source)
        {
            // A non-null ToPath takes precedence over Value as the literal text.
            var literal = filter["ToPath"] is JValue { Value: not null }
                ? Str(filter, "ToPath")
                : Str(filter, "Value");
            var toDirection = EnumInt(filter, "ToDirection", DirectionNames, 2);
            // With direction 2 (the default) or no ToSetting guid, the literal is shown as parsed
            // text; otherwise it is resolved as a path in the target setting.
            if (toDirection == 2 || !TryGuid(filter, "ToSetting", out var toSetting))
            {
                return new(WorkflowDocumentValueKind.Text, ParseText(literal));
            }
            return PathValue(
                literal,
                toSetting,
                toDirection,
                Int(filter, "ToType", 0),
                source);
        }

        /// <summary>
        /// Builds prose for a condition and folds runs of "=" rows on the same subject joined by
        /// "or" into one "in" term. Example: "X = 1", "or X = 2", "or Y = 3" becomes "X in 1, 2 or
        /// Y = 3". A run must not start with "and", must hold at least two values, and must not be
        /// followed by an "and" row, since that row would bind to its last term.
        /// </summary>
        private static string ConditionText(
            WorkflowDocumentCondition condition,
            bool shortenLists = false)
        {
            var groups = new List<string>();
            foreach (var group in condition.Groups)
            {
                var terms = new List<string>();
                for (var index = 0; index < group.Rows.Count; index++)
                {
                    var row = group.Rows[index];
                    var listValues = new List<string>();
                    var nextIndex = index;
                    if (row != null
                        && row.ShortOperator == "="
                        && row.Subject != null
                        && row.Value != null
                        && row.Conjunction != "and")
                    {
                        listValues.Add(row.Value.ShortText);
                        nextIndex = index + 1;
                        while (nextIndex < group.Rows.Count)
                        {
                            var next = group.Rows[nextIndex];
                            if (next == null
                                || next.Conjunction != "or"
                                || next.ShortOperator != "="
                                || next.Subject == null
                                || next.Value == null
                                || next.Subject.ShortText != row.Subject.ShortText)
                            {
                                break;
                            }
                            listValues.Add(next.Value.ShortText);
                            nextIndex++;
                        }
                        // Clearing the list makes the row fall through to the ordinary single-term
                        // rendering below.
                        if (listValues.Count < 2
                            || nextIndex < group.Rows.Count && group.Rows[nextIndex].Conjunction == "and")
                            listValues.Clear();
                    }
                    if (listValues.Count > 1)
                    {
                        terms.Add((row.Conjunction.Length == 0 ? "" : row.Conjunction + " ")
                            + row.Subject!.ShortText + " in "
                            + string.Join(", ", listValues));
                        // Skips the rows folded into the list; the loop increment moves to the
                        // first row after the run.
                        index = nextIndex - 1;
                        continue;
                    }
                    var valueText = shortenLists && row.HasLongList
                        ? WorkflowDocumentConditionRow.AbbreviateList(row.Value!.ShortText)
                        : row.Value?.ShortText;
                    // Empty parts are dropped, and rows without a short operator (validity and
                    // unknown rows) fall back to their long operator text.
                    terms.Add(string.Join(" ", new[]
                        {
                            row.Conjunction,
                            row.Subject?.ShortText,
                            row.ShortOperator.Length > 0 ? row.ShortOperator : row.Operator,
                            valueText,
                        }.Where(part => !string.IsNullOrEmpty(part))));
                }
                var joined = string.Join(" ", terms);
                groups.Add((group.Conjunction.Length == 0 ? "" : group.Conjunction + " ")
                    + (condition.Groups.Count > 1 && group.Rows.Count > 1 ? $"({joined})" : joined));
            }
            return string.Join(" ", groups);
        }

        /// <summary>
        /// A group that has a named set is labelled by that set, quoted when the name is custom and
        /// suffixed when its criteria drift. full asks for the generated full name and turns off
        /// list shortening for groups shown row by row.
        /// </summary>
        private static string DiagramConditionText(WorkflowDocumentCondition condition, bool full = false)
        {
            var parts = new List<string>();
            foreach (var group in condition.Groups)
            {
                string text;
                if (group.Set is { } set && set.Name.Trim().Length > 0)
                {
                    var name = full && !set.IsCustomName && set.FullName != null
                        ? set.FullName.Trim()
                        : set.Name.Trim();
                    text = (set.IsCustomName ? $"“{name}”" : name)
                        + (set.HasDrift ? " (criteria differ here)" : "");
                    // Custom names are quoted, so only generated names get parentheses.
                    if (!set.IsCustomName && condition.Groups.Count > 1 && group.Rows.Count > 1)
                        text = $"({text})";
                }
                else
                {
                    // The group's own conjunction is cleared here because it is prefixed once when
                    // the part is added.
                    text = ConditionText(new(new WorkflowDocumentConditionGroup[] { group with { Conjunction = "" } }), !full);
                    if (condition.Groups.Count > 1 && group.Rows.Count > 1)
                        text = $"({text})";
                }
                parts.Add((group.Conjunction.Length == 0 ? "" : group.Conjunction + " ") + text);
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Builds a comparison key from plain texts and long operators. When all rows after the
        /// first share one conjunction, rows are sorted ordinally, so "A and B" and "B and A" give
        /// the same key; mixed conjunctions keep row order. Each group's key starts with its own
        /// conjunction, and groups are joined with " || ".
        /// </summary>
        private static string ConditionKey(WorkflowDocumentCondition condition)
            => string.Join(" || ", condition.Groups.Select(group =>
            {
                var rows = group.Rows.Select(row => $"{row.Subject?.PlainText}~{row.Operator}~{row.Value?.PlainText}").ToList();
                var secondConjunctions = group.Rows.Skip(1).Select(row => row.Conjunction).Distinct().ToList();
                if (secondConjunctions.Count > 1)
                    return group.Conjunction + ":" + string.Join(" ; ", group.Rows.Select((row, index) => $"{row.Conjunction} {rows[index]}"));
                return group.Conjunction + ":" + secondConjunctions.FirstOrDefault() + ":" + string.Join(" ; ", rows.OrderBy(row => row, StringComparer.Ordinal));
            }));

        /// <summary>
        /// Collects variable names used in text-kind subjects and values, cutting each at its first
        /// colon and trimming; for example, "Total: format" gives "Total". Matching ignores case.
        /// </summary>
        private static HashSet<string> ConditionVariables(WorkflowDocumentCondition condition)
            => condition.Groups
                .SelectMany(group => group.Rows)
                .SelectMany(row => new[] { row.Subject, row.Value })
                .Where(value => value != null && value.Kind == WorkflowDocumentValueKind.Text)
                .SelectMany(value => value!.Parts.Where(part => part.IsVariable))
                .Select(part =>
                {
                    var colon = part.Text.IndexOf(':');
                    return (colon < 0 ? part.Text : part.Text[..colon]).Trim();
                })
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Splits a condition into separately keyed and-terms. Groups all joined by "and" become
        /// one term each; a single group without a set whose rows are all "and" becomes one term
        /// per row. Anything else stays one term, whose group is the sole group or an empty
        /// placeholder when there are several.
        /// </summary>
        private static List<(string Key, WorkflowDocumentConditionGroup Group)> AndTerms(
            WorkflowDocumentCondition condition)
        {
            if (condition.Groups.Count > 1
                && condition.Groups.Skip(1).All(group => group.Conjunction == "and"))
            {
                return condition.Groups.Select(group => (ConditionKey(new(new[] { group with { Conjunction = "" } })), group with { Conjunction = "" })).ToList();
            }
            if (condition.Groups.Count == 1
                && condition.Groups[0].Rows.Count > 1
                && condition.Groups[0].Set == null
                && condition.Groups[0].Rows.Skip(1).All(row => row.Conjunction == "and"))
            {
                return condition.Groups[0].Rows
                    .Select(row => new WorkflowDocumentConditionGroup("", new[] { row with { Conjunction = "" } }, null))
                    .Select(group => (ConditionKey(new(new[] { group })), group))
                    .ToList();
            }
            return
            [
                (
                    ConditionKey(condition),
                    condition.Groups.Count == 1
                        ? condition.Groups[0] with { Conjunction = "" }
                        : new("", Array.Empty<WorkflowDocumentConditionRow>(), null)
                )
            ];
        }

        /// <summary>
        /// Rejoins terms with "and" in the given order and renders them as diagram text; it returns
        /// null when there are no terms.
        /// </summary>
        private static string? TermsText(
            IEnumerable<(string Key, WorkflowDocumentConditionGroup Group)> terms,
            bool full = false)
        {
            var groups = terms.Select((term, index) => term.Group with { Conjunction = index == 0 ? "" : "and" }).ToList();
            return groups.Count == 0 ? null : DiagramConditionText(new(groups), full);
        }

    }
}
