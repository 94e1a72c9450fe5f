/*
 * Turns a workflow's saved step rows (JSON) into nested document steps, short logic summaries and
 * shared-condition branches for the stage diagram. BuildSteps walks the rows in order, keeping a
 * stack of open conditions and loops in a GroupScope. When tracing, it also records mappings and
 * variable assignments. SummarizeSteps folds a step tree into logic boxes, labelling plain runs
 * with DescribeRun and trimming text with Shorten. GroupSharedFilters reads the builder's
 * filteredStages and assignments to rewrite diagram entries in place. groupCounter and
 * usageContext are builder state that these calls read and change.
 */
using System.Text.RegularExpressions;
using DravaZo.MessageParsers;
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

/// <summary>
/// Turns a saved workflow settings file into text that a person can read.
/// </summary>
public static partial class WorkflowDocumentationGenerator
{
    private sealed partial class Builder
    {
        /// <summary>
        /// Marks runs of adjacent filtered stages that test the same leading condition groups as one
        /// branch, so the diagram draws the shared part once and each stage keeps only what is its own.
        /// A run stops where a stage tests a field that an earlier stage of the run assigns.
        /// </summary>
        private void GroupSharedFilters(List<WorkflowDocumentDiagramStage> diagram)
        {
            // Returns the keys of every assignment entry that has at least one assignment from the
            // given origin, compared without regard to case.
            HashSet<string> AssignedBy(string origin) => assignments
                .Where(pair => pair.Value.Any(assignment => assignment.Origin == origin))
                .Select(pair => pair.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // branches numbers the runs found, so the first branch is 1; group marks where the
            // next run starts, and the outer loop jumps there, so each stage belongs to exactly
            // one run.
            var branches = 0;
            var group = 0;
            for (var stage = 0; stage < filteredStages.Count; stage = group)
            {
                // Starts with what the run's first stage assigns and grows as later stages join
                // the run.
                var assigned = AssignedBy(filteredStages[stage].Origin);
                // Only blocks on adjacent diagram stages belong together.
                var members = filteredStages[stage].Groups.Count;
                var member = stage + 1;
                // The run goes on only while the next stage sits at the next diagram index and the
                // first stage's tested fields overlap nothing the run has assigned so far.
                while (member < filteredStages.Count
                       && filteredStages[member].Index == filteredStages[member - 1].Index + 1
                       && !filteredStages[stage].Fields.Overlaps(assigned))
                {
                    // A later block still belongs while its leading groups are the very groups this
                    // one tests.
                    var shared = 0;
                    // Positions match on group key and set id, where two missing sets count as
                    // equal, and only while the first stage's group has rows. Example: if the
                    // first stage tests [A,B,C] and the next tests [A,B,D], then shared ends at 2.
                    while (shared < members && shared < filteredStages[member].Groups.Count
                           && filteredStages[member].Groups[shared].Key == filteredStages[stage].Groups[shared].Key
                           && (filteredStages[member].Groups[shared].Group.Set?.SetId == filteredStages[stage].Groups[shared].Group.Set?.SetId)
                           && filteredStages[stage].Groups[shared].Group.Rows.Count > 0)
                    {
                        shared++;
                    }
                    // With no common leading group this stage starts a new run, so it is left for
                    // the outer loop.
                    if (shared == 0)
                    {
                        break;
                    }
                    // Narrows the shared prefix for the whole run; a third stage testing [A,X]
                    // after [A,B] leaves members at 1.
                    members = shared;
                    // Later members are checked against the assignments of every stage already in
                    // the run, not just the first.
                    assigned.UnionWith(AssignedBy(filteredStages[member].Origin));
                    member++;
                }
                group = member;
                // A run of a single stage gets no branch and its diagram entry is left as it was.
                if (group - stage < 2)
                {
                    continue;
                }

                // Branch numbers follow the order in which the runs appear.
                var number = ++branches;
                // The first stage's leading groups stand for the whole run, because every member
                // matched them by key and set.
                var sharedCondition = TermsText(filteredStages[stage].Groups.Take(members));
                var sharedFull = TermsText(filteredStages[stage].Groups.Take(members), full: true);
                for (var index = stage; index < member; index++)
                {
                    // Each entry is replaced by a `with` copy. The stage keeps only the groups
                    // after the shared prefix as its own condition, and this is empty when it has
                    // no more than the shared groups.
                    diagram[filteredStages[index].Index] = diagram[filteredStages[index].Index] with
                    {
                        Branch = number,
                        BranchCondition = sharedCondition,
                        BranchConditionFull = sharedFull,
                        Condition = TermsText(filteredStages[index].Groups.Skip(members)),
                        ConditionFull = TermsText(filteredStages[index].Groups.Skip(members), full: true)
                    };
                }
            }
        }

        // ----- step list ------------------------------------------------- //

        private IReadOnlyList<WorkflowDocumentStep> BuildSteps(
            JArray rows,
            string anchor,
            (Guid SettingId, int Direction) source,
            (Guid SettingId, int Direction) target,
            TraceScope? trace = null)
        {
            // New steps go to scope.CurrentBody(). Open entries hold kind, anchor, condition, loop
            // source and their own step list.
            var root = new List<WorkflowDocumentStep>();
            var scope = new GroupScope { open = new(), root = root, builder = this };
            var open = scope.open;

            foreach (var row in rows.OfType<JObject>())
            {
                // The row's short type name picks the handling below; any name not listed falls to
                // the default case.
                var type = ShortType(row);
                switch (type)
                {
                    case "BeginConditionalTransformerAction":
                        // A Filters value that is not an array reaches BuildCondition as null.
                        open.Push((WorkflowDocumentGroupKind.When, NextGroupAnchor(anchor), BuildCondition(row["Filters"] as JArray, source, UseLogic, row), null, []));
                        break;
                    case "ForEachTransformerAction":
                        // The loop context is set only while the loop's source value is built,
                        // then set back to UseValue for the rows that follow.
                        usageContext = UseLoop;
                        open.Push((WorkflowDocumentGroupKind.ForEach, NextGroupAnchor(anchor), null, SourceValue(row, "FromPath", source, alwaysNameSource: true), []));
                        usageContext = UseValue;
                        break;
                    // Both end rows close only the innermost open group; an end row with nothing
                    // open is ignored.
                    case "EndConditionalTransformerAction":
                    case "NextTransformerAction":
                        if (open.Count > 0)
                        {
                            scope.CloseGroup();
                        }
                        break;
                    case "CreateMappingTransformerAction":
                        // An absent or empty ToSetting falls back to the target setting, and a
                        // missing ToDirection falls back to the target's direction.
                        TryGuid(row, "ToSetting", out var toSetting);
                        var mappingNotes = FormattingNotes(row);
                        if (Bool(row, "AllowMessageStructureToChange", false))
                        {
                            mappingNotes.Add("can change the message structure");
                        }
                        var toValue = PathValue(
                            Str(row, "ToPath"),
                            toSetting == Guid.Empty ? target.SettingId : toSetting,
                            EnumInt(row, "ToDirection", DirectionNames, target.Direction),
                            Int(row, "ToType", 0),
                            target);
                        var fromValue = SourceValue(row, "FromPath", source, alwaysNameSource: false);
                        scope.CurrentBody().Add(new WorkflowDocumentValueStep(toValue, fromValue, mappingNotes));
                        // Only plain path targets without a source label become content rows. Each
                        // row records its source, the active condition and whether it is repeated
                        // inside a loop.
                        if (trace?.Mappings != null && toValue.SourceLabel == null && toValue.Kind == WorkflowDocumentValueKind.Path)
                        {
                            trace.Mappings.Add(new WorkflowDocumentContentRow(
                                toValue.PlainText,
                                toValue.FriendlyName,
                                [new WorkflowDocumentContentSource(null, fromValue, scope.ActiveCondition(), scope.InLoop() ? "repeated for each item" : null)],
                                mappingNotes));
                        }
                        break;
                    case "CreateVariableTransformerAction":
                        var variableNotes = FormattingNotes(row);
                        var sample = Str(row, "SampleVariableValue");
                        // The sample counts as a default only when the flag is set and the sample
                        // is not empty.
                        if (Bool(row, "SampleValueIsDefaultValue", false) && sample.Length > 0)
                        {
                            variableNotes.Add($"“{sample}” when empty");
                        }
                        var variableFrom = SourceValue(row, "FromPath", source, alwaysNameSource: false);
                        scope.CurrentBody().Add(new WorkflowDocumentValueStep(
                            new WorkflowDocumentValue(WorkflowDocumentValueKind.Variable, Text(Str(row, "VariableName")), null, null),
                            variableFrom,
                            variableNotes));
                        // Variable assignments are recorded only while tracing, and they carry the
                        // trace's origin and its condition.
                        if (trace is not null)
                        {
                            AddAssignment(Str(row, "VariableName"),
                                new Assignment(variableFrom, variableNotes, scope.ActiveCondition(), scope.InLoop(), trace.Origin, trace.OriginWhen));
                        }
                        break;
                    case "AppendLineTransformerAction":
                        scope.CurrentBody().Add(new WorkflowDocumentTextStep(WorkflowDocumentTextStepKind.AppendLine,
                            "Adds a line to the message",
                            ParseText(Str(row, "FromPath")),
                            null));
                        break;
                    case "NotificationTransformerAction":
                        var critical = Bool(row, "Critical", false);
                        scope.CurrentBody().Add(new WorkflowDocumentTextStep(WorkflowDocumentTextStepKind.Notification,
                            critical ? "Raises a critical notification" : "Raises a notification",
                            ParseText(Str(row, "FromPath")),
                            null));
                        break;
                    case "CommentTransformerAction":
                        var comment = Str(row, "Comment");
                        // A blank or whitespace-only comment adds no step.
                        if (comment.Trim().Length == 0)
                        {
                            break;
                        }
                        scope.CurrentBody().Add(new WorkflowDocumentTextStep(WorkflowDocumentTextStepKind.Comment, "", Text(comment.Trim()), null));
                        break;
                    case "CodeTransformerAction":
                        var (title, detail) = DescribeCode(row);
                        scope.CurrentBody().Add(new WorkflowDocumentTextStep(WorkflowDocumentTextStepKind.Code, "Runs custom code", Text(title), detail));
                        if (trace is not null)
                        {
                            AddCodeAssignments(row, detail, scope.ActiveCondition(), scope.InLoop(), trace);
                        }
                        break;
                    case "CustomTransformerAction":
                        // Falls back to the type name when no display name is set.
                        var customName = FirstNonEmpty(Str(row, "CustomTransformerName"), Str(row, "CustomTransformerTypeName"));
                        var settings = row["Parameters"] as JObject;
                        // Only parameters whose value is an object are listed, each formatted by
                        // scope.MappingText and joined with "; ".
                        var parameters = settings is null
                            ? ""
                            : string.Join("; ", settings.Properties()
                                .Where(p => p.Value is JObject)
                                .Select(scope.MappingText));
                        scope.CurrentBody().Add(new WorkflowDocumentTextStep(WorkflowDocumentTextStepKind.Custom,
                            $"Runs the custom transformer “{customName}”",
                            Text(parameters),
                            null));
                        break;
                    // Unrecognised rows are still shown, with their type name as the text.
                    default:
                        scope.CurrentBody().Add(new WorkflowDocumentTextStep(WorkflowDocumentTextStepKind.Unknown,
                            "A step this document does not recognise",
                            Text(type),
                            null));
                        break;
                }
            }

            // Groups left open at the end are closed here, so a missing end row does not leave a
            // group on the stack.
            while (open.Count > 0)
            {
                scope.CloseGroup();
            }
            return root;
        }

        /// <summary>
        /// groupCounter is shared by the whole builder, so anchors stay distinct across calls: "s3"
        /// gives "s3-logic-1", then "s3-logic-2".
        /// </summary>
        private string NextGroupAnchor(string anchor) => $"{anchor}-logic-{++groupCounter}";

        /// <summary>What a row also does to the message, besides writing it: case, padding, truncation and so on.</summary>
        private static List<string> FormattingNotes(JObject row)
        {
            // Notes come out in the order of the checks below.
            var notes = new List<string>();
            var format = Str(row, "Format");
            if (format.Length > 0)
            {
                notes.Add($"formatted as {format}");
            }
            // Value 0 means no text format, and values outside the notes table add nothing.
            var textFormat = EnumInt(row, "TextFormat", TextFormatNames, 0);
            if (textFormat > 0 && textFormat < TextFormatNotes.Length)
            {
                notes.Add(TextFormatNotes[textFormat]);
            }
            // The length defaults to 50 when the row gives none.
            var length = Int(row, "TruncationLength", 50);
            // Modes 1 and 2 cut to the length, mode 3 trims spaces, and any other mode adds
            // nothing.
            switch (EnumInt(row, "Truncation", TruncationNames, 0))
            {
                case 1: notes.Add($"cut to {Count(length, "character")}"); break;
                case 2: notes.Add($"cut to {Count(length, "character")} ending with …"); break;
                case 3: notes.Add("spaces trimmed"); break;
            }
            if (Str(row, "Remove").Length > 0)
            {
                notes.Add($"“{Str(row, "Remove")}” removed");
            }
            if (Str(row, "Replace").Length > 0)
            {
                notes.Add($"“{Str(row, "Replace")}” replaced with “{Str(row, "ReplaceWith")}”");
            }
            if (Str(row, "Lookup").Length > 0)
            {
                notes.Add($"looked up in the table “{Str(row, "Lookup")}”");
            }
            // A padding length of zero or less adds no note.
            var padding = Int(row, "PaddingLength", 0);
            if (padding > 0)
            {
                notes.Add($"padded to {Count(padding, "character")}");
            }
            var encoding = EnumInt(row, "Encoding", EncodingNames, 0);
            if (encoding > 0 && encoding < EncodingNotes.Length)
            {
                notes.Add(EncodingNotes[encoding]);
            }
            return notes;
        }

        /// <summary>
        /// Returns the description to show and the normalised code as detail.
        /// </summary>
        private static (string Title, string? Detail) DescribeCode(JObject row)
        {
            // A Code value that is absent or JSON null becomes empty text.
            var code = row["Code"] is JValue { Value: not null } ? NormalizeLines(Str(row, "Code")) : "";
            // Code that is missing or still starts with the editor's sample counts as unedited.
            var sample = row["Code"] is null || code.StartsWith(SampleCodePrefix, StringComparison.Ordinal);
            var comment = Str(row, "Comment").Trim();
            // Unedited code shows the comment when there is one, otherwise a placeholder. The
            // detail is empty when Code is absent, otherwise it is the code.
            if (sample)
            {
                return ((comment.Length > 0 ? comment : "Still contains the unedited sample code."),
                    sample && row["Code"] is null ? "" : code);
            }

            // The editor keeps description and code separate now. Older workflows put the
            // description in leading `// …` lines, so honour those when no description was given.
            if (comment.Length == 0)
            {
                // Collects the run of `//` lines at the top, skipping blank lines before it and
                // stopping at the first blank or other line after it. Example: "\n// Sums
                // totals\n// per line\nx = 1" gives "Sums totals per line".
                var leading = new List<string>();
                foreach (var line in code.Split('\n'))
                {
                    var t = line.Trim();
                    if (t.StartsWith("//", StringComparison.Ordinal))
                    {
                        // TrimStart also strips the extra slashes of `///` lines.
                        leading.Add(t.TrimStart('/').Trim());
                    }
                    else if (t.Length > 0 || leading.Count > 0)
                    {
                        break;
                    }
                }
                // Comment lines that were empty after trimming are dropped.
                comment = string.Join(" ", leading.Where(line => line.Length > 0));
            }
            return (comment, code);
        }

        /// <summary>
        /// Counts value steps whose target is of the given kind, recursing into conditions and
        /// loops.
        /// </summary>
        private static int CountValueSteps(IReadOnlyList<WorkflowDocumentStep> steps, WorkflowDocumentValueKind kind) =>
            steps.Sum(step => step switch
            {
                WorkflowDocumentValueStep value => value.Target.Kind == kind ? 1 : 0,
                WorkflowDocumentGroupStep group => CountValueSteps(group.Steps, kind),
                _ => 0
            });

        // Consecutive steps outside conditions and loops are summarized together as one box; each
        // condition or loop gets a box of its own with its steps nested under it.
        private static List<WorkflowDocumentLogicNode> SummarizeSteps(IReadOnlyList<WorkflowDocumentStep> steps)
        {
            // run collects plain steps waiting to become one box, and label holds the text of the
            // latest code step.
            var nodes = new List<WorkflowDocumentLogicNode>();
            var run = new List<WorkflowDocumentStep>();
            string? label = null;

            void Flush()
            {
                if (run.Count > 0)
                {
                    nodes.Add(new WorkflowDocumentLogicNode(WorkflowDocumentLogicKind.Step,
                        Shorten(label ?? DescribeRun(run)),
                        null,
                        []));
                }
                run.Clear();
                label = null;
            }

            foreach (var step in steps)
            {
                // A code step makes no box itself. Its text names the next run of plain steps, or
                // the next group as a prefix; if another code step or the end comes first, the
                // text is dropped.
                if (step is WorkflowDocumentTextStep { Kind: WorkflowDocumentTextStepKind.Code } code)
                {
                    Flush();
                    label = string.Concat(code.Text.Select(part => part.Text)).Trim();
                    continue;
                }

                if (step is not WorkflowDocumentGroupStep group)
                {
                    run.Add(step);
                    continue;
                }

                // A code step's description right before reads as a title for the logic that follows, so its logic box keeps it.
                var prefix = run.Count == 0 ? label : null;
                if (prefix is null)
                {
                    Flush();
                }
                label = null;

                var hasCondition = group.Condition is { IsEmpty: false };
                // A When group with no condition still gets a box; a loop names its source by its
                // short text.
                var over = group.Kind == WorkflowDocumentGroupKind.When
                    ? (hasCondition ? "When " + DiagramConditionText(group.Condition) : "When (no condition set)")
                    : $"For each {group.Over?.ShortText}";
                var title = string.IsNullOrEmpty(prefix) ? "" : prefix + ": ";
                var detail = $"{title}{over}";
                // Only a When group with a condition has a longer full text.
                var fullOver = group.Kind == WorkflowDocumentGroupKind.When && hasCondition
                    ? "When " + DiagramConditionText(group.Condition, full: true)
                    : over;
                var fullDetail = $"{title}{fullOver}";
                // The full text is kept only when the shown one differs from it.
                nodes.Add(new WorkflowDocumentLogicNode(
                    group.Kind == WorkflowDocumentGroupKind.When ? WorkflowDocumentLogicKind.When : WorkflowDocumentLogicKind.ForEach,
                    Shorten(detail, 170),
                    group.Anchor,
                    SummarizeSteps(group.Steps))
                {
                    FullText = string.Equals(fullDetail, Shorten(detail, 170), StringComparison.Ordinal) ? null : fullDetail
                });
            }

            // Emits any plain steps left after the last group.
            Flush();
            return nodes;
        }

        private static string DescribeRun(List<WorkflowDocumentStep> run)
        {
            var parts = new List<string>();
            // Variable targets: the name is the target and the value is the source.
            var presets = run.OfType<WorkflowDocumentValueStep>().Where(step => step.Target.Kind == WorkflowDocumentValueKind.Variable).ToList();
            if (presets.Count > 0)
            {
                // Literal means every source is fixed text with no variable parts in it.
                var allLiteral = presets.All(step => step.Source.Kind == WorkflowDocumentValueKind.Text && step.Source.Parts.All(part => !part.IsVariable));
                var names = presets.Select(step => step.Target.PlainText.Trim()).Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var onlyValue = allLiteral && presets.Count == 1 ? presets[0].Source.PlainText.Trim() : "";
                // One name with a literal value gives "Clears X" when the value is empty, "Sets X
                // to V" when it is up to 24 characters, otherwise "Sets X". Other cases name one
                // or two variables or give a count, and use "Presets" when all are literal.
                parts.Add(names.Count == 1 && allLiteral
                    ? onlyValue.Length == 0 ? $"Clears {names[0]}" : onlyValue.Length <= 24 ? $"Sets {names[0]} to {onlyValue}" : $"Sets {names[0]}"
                    : $"{(allLiteral ? "Presets " : "Sets ")}{names.Count switch { 1 => names[0], 2 => $"{names[0]} and {names[1]}", _ => Count(presets.Count, "variable") }}");
            }
            var fields = run.OfType<WorkflowDocumentValueStep>().Where(step => step.Target.Kind == WorkflowDocumentValueKind.Path).ToList();
            // Up to four field targets are listed by name.
            if (fields.Count > 0 && fields.Count <= 4)
            {
                parts.Add($"Maps {string.Join(", ", fields.Select(step => step.Target.PlainText.Trim()))}");
            }
            else if (fields.Count > 4)
            {
                // Above four, targets are grouped by source: non-path sources are "fixed values",
                // paths matching SenderFieldPath use their first capture in upper case, and the
                // rest are "other fields".
                var bySource = fields
                    .Select(step => step.Source.Kind != WorkflowDocumentValueKind.Path
                        ? "fixed values"
                        : WorkflowDocumentationGenerator.SenderFieldPath.Match(step.Source.PlainText.Trim()) is { Success: true } match
                            ? match.Groups[1].Value.ToUpperInvariant()
                            : "other fields")
                    .GroupBy(source => source, StringComparer.Ordinal)
                    .Select(group => (Source: group.Key, Count: group.Count()))
                    .ToList();
                var named = bySource.Where(source => source.Source is not ("fixed values" or "other fields")).ToList();
                // Only the first named source uses the Count wording; the rest show a bare number,
                // as in Count(5, "field") from ABC, 2 from DEF.
                var sources = named
                    .Select((source, index) => index == 0 ? $"{Count(source.Count, "field")} from {source.Source}" : $"{source.Count} from {source.Source}")
                    .ToList();
                sources.AddRange(bySource.Where(source => source.Source == "other fields").Select(source => Count(source.Count, "other field")));
                sources.AddRange(bySource.Where(source => source.Source == "fixed values").Select(source => Count(source.Count, "fixed value")));
                // Sources are joined with commas, with "and" before the last one.
                parts.Add($"Maps {(sources.Count == 1 ? sources[0] : $"{string.Join(", ", sources.Take(sources.Count - 1))} and {sources[^1]}")}");
            }
            // A code step is named by its description when it has one.
            foreach (var text in run.OfType<WorkflowDocumentTextStep>())
            {
                var gist = string.Concat(text.Text.Select(part => part.Text)).Trim();
                // Placeholder code text starting "Still contains" falls back to the generic
                // phrase; comments and unknown steps become "Other steps".
                var part = text.Kind switch
                {
                    WorkflowDocumentTextStepKind.Code => gist.Length > 0 && !gist.StartsWith("Still contains", StringComparison.Ordinal) ? gist : "Runs custom code",
                    WorkflowDocumentTextStepKind.Notification => "Raises a notification",
                    WorkflowDocumentTextStepKind.AppendLine => "Adds a line to the message",
                    WorkflowDocumentTextStepKind.Custom => text.Title,
                    _ => "Other steps"
                };
                // Equal phrases appear once, so several notifications give a single "Raises a
                // notification".
                if (!parts.Contains(part, StringComparer.Ordinal))
                {
                    parts.Add(part);
                }
            }
            // Every part after the first starts in lower case, as in "Maps A; raises a
            // notification"; an empty run gives "Steps".
            var summary = string.Join("; ", parts.Select((part, index) => index == 0 || part.Length == 0 ? part : char.ToLowerInvariant(part[0]) + part[1..]));
            return summary.Length > 0 ? summary : "Steps";
        }

        private static string Shorten(string text, int length = MaximumSummaryLength)
        {
            // Whitespace runs collapse to single spaces. Longer text is cut to length-1 characters
            // plus an ellipsis, so with length 10, "abcdefghijkl" gives "abcdefghi…".
            var collapsed = Regex.Replace(text.Trim(), @"\s+", " ", RegexOptions.CultureInvariant);
            return collapsed.Length <= length ? collapsed : collapsed[..(length - 1)].TrimEnd() + "…";
        }
    }
}
