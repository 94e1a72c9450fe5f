/*
 * Turns a workflow's parsed settings into parts of its documentation. Condition subjects,
 * assignments and code steps fill the shared `fieldUses` and `assignments` collections. The sender
 * section and `ReceivedPathOf` later read them, so anything recorded after `BuildSenderSection`
 * runs is not listed there. Code steps are read as plain text: comments are stripped, then each
 * matched call's argument is scanned to its closing parenthesis. Message templates are split into
 * located `${...}` expressions according to the message type, and each variable in them is
 * resolved into content sources.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public static partial class WorkflowDocumentationGenerator
{
    private sealed partial class Builder
    {
        /// <summary>
        /// Each node counts itself plus all of its descendants, so two roots where one has three
        /// children give 5.
        /// </summary>
        private static int CountLogicNodes(IReadOnlyList<WorkflowDocumentLogicNode> nodes) =>
            nodes.Sum(node => 1 + CountLogicNodes(node.Children));

        /// <summary>
        /// Depth-first and pre-order, so a parent is always listed before its children; a node with
        /// no anchor of its own links to the section anchor, and each level down adds one to the
        /// depth.
        /// </summary>
        private static void AddSummaryDetails(IReadOnlyList<WorkflowDocumentLogicNode> nodes, string sectionAnchor, int depth, List<WorkflowDocumentDiagramDetail> details)
        {
            foreach (var node in nodes)
            {
                details.Add(new WorkflowDocumentDiagramDetail(node.Text, node.Anchor ?? sectionAnchor, depth));
                AddSummaryDetails(node.Children, sectionAnchor, depth + 1, details);
            }
        }

        /// <summary>
        /// Entries are keyed by the trimmed path. The friendly name is set once, from the first
        /// non-blank name that differs from the path ignoring case, and later calls never replace
        /// it. Uses are kept once each, in first-seen order.
        /// </summary>
        private FieldUse RecordFieldUse(string path, string? friendly, string use)
        {
            var cleanPath = path.Trim();
            if (!fieldUses.TryGetValue(cleanPath, out var entry))
                fieldUses[cleanPath] = entry = new FieldUse { Path = cleanPath };
            if (entry.Name is null)
                entry.Name = string.IsNullOrWhiteSpace(friendly) || friendly.Trim().Equals(cleanPath, StringComparison.OrdinalIgnoreCase) ? null : friendly.Trim();
            if (!entry.Uses.Contains(use, StringComparer.Ordinal))
                entry.Uses.Add(use);
            return entry;
        }

        private void RecordExpectedValue(WorkflowDocumentValue? subject, string shortOperator, WorkflowDocumentValue? value, string use)
        {
            // The subject counts as a received field in two cases: a plain path with no source
            // label, or text made of exactly one variable that `ReceivedPathOf` traces back to
            // such a path. Anything else records nothing.
            var path = subject?.Kind switch
            {
                WorkflowDocumentValueKind.Path when subject.SourceLabel is null => subject.PlainText,
                WorkflowDocumentValueKind.Text when subject.Parts is [var only] && only is { IsVariable: true } => ReceivedPathOf(only.Text),
                _ => null,
            };
            if (string.IsNullOrWhiteSpace(path))
                return;
            // The use is recorded even when the compared value cannot be listed.
            var entry = RecordFieldUse(path, null, use);
            // Expected values are listed only for non-blank literal text; a value containing any
            // variable part is left out.
            if (value is not { Kind: WorkflowDocumentValueKind.Text } || value.Parts.Any(part => part.IsVariable) || value.PlainText.Trim().Length == 0)
                return;
            // An "=" gives one value, and "in" splits on commas, so "A, B,,C" gives A, B and C.
            // Any other operator keeps its prefix, so ">" with 5 gives "> 5".
            var values = shortOperator switch
            {
                "=" => [value.PlainText.Trim()],
                "in" => value.PlainText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                _ => [$"{shortOperator} {value.PlainText.Trim()}"],
            };
            // Duplicates are dropped ignoring case, and the first spelling is kept.
            foreach (var item in values)
                if (!entry.Values.Contains(item, StringComparer.OrdinalIgnoreCase))
                    entry.Values.Add(item);
        }

        /// <summary>The value is this workflow's own message when it is only what an assignment copied it from.</summary>
        private string? ReceivedPathOf(string variable)
        {
            // Everything from the first colon on is dropped, so "x:y" is looked up as "x".
            var name = variable.Contains(':') ? variable[..variable.IndexOf(':')] : variable;
            if (!assignments.TryGetValue(name.Trim(), out var found))
                return null;
            // Only the first assignment in recorded order counts, and only if it is unconditional,
            // outside a loop and not from code; its value must be a path with no source label.
            var value = found.FirstOrDefault(assignment => assignment.When is null && !assignment.InLoop && !assignment.FromCode)?.Value;
            return value is { Kind: WorkflowDocumentValueKind.Path, SourceLabel: null } ? value.PlainText : null;
        }

        /// <summary>The last stage: what a system must send before this workflow treats the message.</summary>
        private WorkflowDocumentSection? BuildSenderSection(int number, WorkflowDocumentSection? response)
        {
            // Timer and database receivers give no sender section at all.
            var receiverType = ShortType(receiver);
            if (receiverType is "TimerReceiverSetting" or "DatabaseReceiverSetting")
                return null; // nothing arrives from outside to send
            var blocks = new List<WorkflowDocumentBlock>();
            if (receiverCondition is not null)
                blocks.Add(new WorkflowDocumentConditionBlock("A message is accepted only when", receiverCondition, HasResponse(receiver) ? "Anything else is rejected." : "Anything else is ignored."));
            // The "Sent" fact's first text is lowercased at its first letter and appended, so "At
            // once" becomes " It is sent at once.".
            var sent = response?.Facts.FirstOrDefault(fact => fact.Label == "Sent");
            var reply = sent is null ? "" : $" It is sent {char.ToLowerInvariant(sent.Value[0].Text[0])}{sent.Value[0].Text[1..]}.";
            blocks.Add(new WorkflowDocumentParagraphBlock("What you get back", Text(response is null ? "No reply is sent." : response.Lead + reply)));
            if (fieldUses.Count > 0)
            {
                // Fields in the order their segments appear in the received template, then everything else.
                var segmentOrder = NormalizeLines(Str(receiver, "ReceivedMessageTemplate")).Split('\n').Where(line => Hl7SegmentLine.IsMatch(line)).Select(line => line[..3]).Distinct().ToList();
                // Rows are sorted first by segment position. Paths that do not match
                // `SenderFieldPath` sort at 1000, so they come last, and matching paths whose
                // segment is absent from the template sort at 500. Ties are broken by segment
                // name, then by the two numeric groups compared as numbers (so 10 follows 2), then
                // by recording order. At most ten expected values are shown, followed by an
                // ellipsis when there are more.
                var rows = fieldUses.Values.Select((field, index) => (field, index, path: SenderFieldPath.Match(field.Path))).OrderBy(item => !item.path.Success ? 1000 : segmentOrder.FindIndex(segment => segment.Equals(item.path.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) is var pos && pos < 0 ? 500 : pos).ThenBy(item => item.path.Success ? item.path.Groups[1].Value.ToUpperInvariant() : "").ThenBy(item => item.path.Success && item.path.Groups[2].Success ? int.Parse(item.path.Groups[2].Value, CultureInfo.InvariantCulture) : 0).ThenBy(item => item.path.Success && item.path.Groups[3].Success ? int.Parse(item.path.Groups[3].Value, CultureInfo.InvariantCulture) : 0).ThenBy(item => item.index).Select(item => new WorkflowDocumentFieldRow(
                    new WorkflowDocumentValue(WorkflowDocumentValueKind.Path, Text(item.field.Path), item.field.Name),
                    DescribeFieldUse(item.field),
                    string.Join(", ", item.field.Values.Take(10)) + (item.field.Values.Count > 10 ? ", …" : ""))).ToList();
                blocks.Add(new WorkflowDocumentFieldsBlock("Fields this workflow reads", "Taken from what the workflow does with the message. A field that is not listed is not used by the workflow itself.", rows));
            }
            // A single forwarder is quoted on its own; several are combined by `JoinNames`.
            if (forwarders.Count > 0)
                blocks.Add(new WorkflowDocumentParagraphBlock("The whole message", Text("The complete message is also passed on by " + (forwarders.Count == 1 ? $"“{forwarders[0]}”" : JoinNames(forwarders)) + ", so fields not listed above can still matter to the systems that receive it.")));
            // The section number is formatted with the invariant culture so the heading does not
            // change with locale.
            return new WorkflowDocumentSection("wfdoc-senders", number.ToString(CultureInfo.InvariantCulture), WorkflowDocumentSectionKind.Sender, "Sending to this workflow", "For senders", false, "What a sending system needs to provide. " + receiverLead, receiverFacts, blocks);
        }

        /// <summary>
        /// Phrases are added in a fixed order, and each `UseRuns` entry carries the activity name
        /// after its prefix. The first phrase keeps its capital and later ones start lowercase;
        /// accept plus value gives "Must match for the message to be accepted; also passed on".
        /// </summary>
        private static string DescribeFieldUse(FieldUse field)
        {
            var parts = new List<string>();
            if (field.Uses.Contains(UseAccept)) parts.Add("Must match for the message to be accepted");
            var runs = field.Uses.Where(use => use.StartsWith(UseRuns, StringComparison.Ordinal)).Select(use => use[UseRuns.Length..]).ToList();
            if (runs.Count == 1) parts.Add($"Decides whether “{runs[0]}” runs");
            else if (runs.Count > 1) parts.Add($"Decides which of {runs.Count} activities run");
            if (field.Uses.Contains(UseLogic)) parts.Add("Changes how values are set");
            if (field.Uses.Contains(UseLoop)) parts.Add("Each occurrence is processed");
            if (field.Uses.Contains(UseValue)) parts.Add(parts.Count == 0 ? "Read and passed on" : "also passed on");
            return string.Join("; ", parts.Select((use, index) => index == 0 ? use : char.ToLowerInvariant(use[0]) + use[1..]));
        }

        /// <summary>
        /// Blank names are ignored. Each name keeps its assignments in the order added, which
        /// `ReceivedPathOf` relies on when it takes the first one.
        /// </summary>
        private void AddAssignment(string variable, Assignment assignment)
        {
            var name = variable.Trim();
            if (name.Length == 0)
                return;
            if (!assignments.TryGetValue(name, out var list))
                assignments[name] = list = [];
            list.Add(assignment);
        }

        /// <summary>A workflow's own code steps give values; writes to another message's path also become mappings.</summary>
        private void AddCodeAssignments(JObject holder, string code, string? when, bool inLoop, TraceScope trace)
        {
            // Declared `VariableNames` that no SetVariable call sets are still recorded, with an
            // empty expression. The comparison with call names ignores case, and the declared
            // names are kept once each.
            var setVariables = FindCodeCalls(code, SetVariableCall);
            foreach (var (name, expression) in setVariables.Concat((holder["VariableNames"] as JArray)?.Select(token => token.ToString()).Where(name => name.Trim().Length > 0 && !setVariables.Any(call => call.Variable.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase).Select(name => (name.Trim(), "")) ?? []))
                AddAssignment(name, new Assignment(new WorkflowDocumentValue(WorkflowDocumentValueKind.Code, Text(expression)), [], when, inLoop, trace.Origin, trace.OriginWhen, FromCode: true));
            // Mappings are only gathered when the trace scope has a list to collect them.
            if (trace.Mappings is null)
                return;
            // Each SetValueAtPath call becomes a mapping row; only paths matching `Hl7Path` get a
            // description, and only when the optional callback is set.
            foreach (var (path, expression) in FindCodeCalls(code, SetValueAtPathCall))
                trace.Mappings.Add(new WorkflowDocumentContentRow(path, Hl7Path.IsMatch(path) ? options.DescribeHl7Path?.Invoke(path) : null, [new WorkflowDocumentContentSource(null, new WorkflowDocumentValue(WorkflowDocumentValueKind.Code, Text(expression)), when, "may be written by code; which message it writes to is not verified")], []));
        }

        /// <summary>Calls found as plain source text: the call plus its written argument, collapsed to one line.</summary>
        private static IReadOnlyList<(string Variable, string Expression)> FindCodeCalls(string code, Regex call)
        {
            var list = new List<(string Variable, string Expression)>();
            if (code.Trim().Length == 0)
                return list;
            // Comments are stripped first so commented-out calls are not picked up.
            var source = StripCodeComments(code);
            foreach (Match match in call.Matches(source))
            {
                // Scanning starts right after the match. Quoted text is skipped together with
                // backslash escapes, and nested brackets raise the depth. The scan stops at an
                // unmatched closer, a semicolon, or a comma at the outer level.
                var depth = 0;
                var index = match.Index + match.Length;
                var argumentStart = index;
                var closedCall = false;
                while (index < source.Length)
                {
                    var c = source[index];
                    if (c is '"' or '\'')
                    {
                        var quote = c;
                        index++;
                        while (index < source.Length && source[index] != quote)
                            index += source[index] == '\\' ? 2 : 1;
                    }
                    else if (c is '(' or '[' or '{')
                        depth++;
                    else if (c is ')' or ']' or '}')
                    {
                        if (depth == 0)
                        {
                            closedCall = c == ')';
                            break;
                        }
                        depth--;
                    }
                    else if (c == ';' || (c == ',' && depth == 0))
                        break;
                    index++;
                }
                // A match is kept only when the scan ended on an unmatched ')'. A top-level comma,
                // a semicolon, another closer or the end of the text drops it.
                if (!closedCall || index > source.Length)
                    continue;
                // Runs of whitespace collapse to one space. Longer than 80 characters is cut to 79
                // plus an ellipsis, and group 1 of the match supplies the name.
                var expression = Regex.Replace(source[argumentStart..index].Trim(), @"\s+", " ", RegexOptions.CultureInvariant);
                if (expression.Length > 0)
                    list.Add((match.Groups[1].Value, expression.Length > 80 ? expression[..79] + "…" : expression));
            }
            return list;
        }

        private static string StripCodeComments(string code)
        {
            var builder = new StringBuilder(code.Length);
            var index = 0;
            while (index < code.Length)
            {
                var c = code[index];
                // A quoted literal is copied unchanged up to its matching quote or the end of the
                // line, so a "//" inside a string is not mistaken for a comment.
                if (c is '"' or '\'')
                {
                    var end = index + 1;
                    while (end < code.Length && code[end] != c && code[end] != '\n')
                        end += code[end] == '\\' ? 2 : 1;
                    // The extra one takes in the closing quote, capped so a literal left open at
                    // the end cannot run past the text.
                    end = Math.Min(end + 1, code.Length);
                    builder.Append(code, index, end - index);
                    index = end;
                }
                else if (c == '/' && index + 1 < code.Length && code[index + 1] == '/')
                {
                    // The newline itself is kept, so the line structure survives.
                    while (index < code.Length && code[index] != '\n')
                        index++;
                }
                else if (c == '/' && index + 1 < code.Length && code[index + 1] == '*')
                {
                    var close = code.IndexOf("*/", index + 2, StringComparison.Ordinal);
                    // An unclosed block comment removes the rest of the code.
                    index = close < 0 ? code.Length : close + 2;
                }
                else
                {
                    builder.Append(c);
                    index++;
                }
            }
            return builder.ToString();
        }

        private List<WorkflowDocumentContentRow> BuildContentRows(JObject setting, string origin)
        {
            var rows = new List<WorkflowDocumentContentRow>();
            var template = NormalizeLines(Str(setting, "MessageTemplate"));
            // A template with no `${` gives no rows, and neither does one whose whole text is a
            // single whole-message expression.
            if (!template.Contains("${", StringComparison.Ordinal) || WholeMessageExpression.IsMatch(template.Trim().TrimStart('$').TrimStart('{').TrimEnd('}')))
                return rows; // a template that is only the message makes no claim about partial content
            var kind = Int(setting, "MessageType", 0);
            // JSON and XML locators fall back to line-based location when they return null. Type 6
            // gives no rows, and unknown types are located by lines.
            var located = kind switch
            {
                1 or 8 => LocateHl7(template),
                11 or 12 => LocateJson(template) ?? LocateLines(template),
                4 or 9 => LocateXml(template) ?? LocateLines(template),
                5 or 10 => LocateCsv(template, setting["MessageTypeOptions"] as JObject),
                6 => [],
                _ => LocateLines(template),
            };
            // Numbered set-ID fields are looked up only for type 1.
            var numberedSetIdFields = kind == 1 ? NumberedSetIdFields(template) : new HashSet<string>(StringComparer.Ordinal);
            foreach (var (location, example, expression) in located)
            {
                var tokens = RawTokens(expression);
                if (tokens.Count == 0)
                    continue;
                // When the located text is exactly one `${token}`, that text is not added as its
                // own source; otherwise the whole text comes first, before the resolved variables.
                var isExpressionOnly = tokens.Count == 1 && expression.Trim() == "${" + tokens[0] + "}";
                var sources = new List<WorkflowDocumentContentSource>();
                var notes = new List<string>();
                if (!isExpressionOnly)
                    sources.Add(new WorkflowDocumentContentSource(null, new WorkflowDocumentValue(WorkflowDocumentValueKind.Text, ParseText(expression.Trim())), null));
                foreach (var token in tokens.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Whole-message and binding tokens are never resolved as variables. They
                    // appear as a source only when they make up the whole expression.
                    if (WholeMessageExpression.IsMatch(token.Trim()) || BindingExpression.IsMatch(token.Trim()))
                    {
                        if (isExpressionOnly)
                            sources.Add(new WorkflowDocumentContentSource(null, new WorkflowDocumentValue(WorkflowDocumentValueKind.Text, ParseText("${" + token + "}")), null));
                        continue;
                    }
                    // Tokens starting with a system-variable prefix keep their colon. For the
                    // others the part after the colon becomes a note, so "name:fmt" resolves
                    // "name" and describes "fmt", prefixed with "name: " when literal text
                    // surrounds the token.
                    var pipe = SystemVariablePrefixes.Any(prefix => token.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) ? -1 : token.IndexOf(':');
                    var variable = (pipe < 0 ? token : token[..pipe]).Trim();
                    // The last argument is true only when the text is exactly `${SetID}` at a
                    // location found by `NumberedSetIdFields`.
                    sources.AddRange(ResolveVariable(variable, isExpressionOnly ? null : variable, origin, 0, expression == "${SetID}" && numberedSetIdFields.Contains(location)));
                    if (pipe >= 0 && token[(pipe + 1)..].Trim().Length > 0)
                        notes.Add((isExpressionOnly ? "" : variable + ": ") + DescribeFormatters(token[(pipe + 1)..].Trim()));
                }
                rows.Add(new WorkflowDocumentContentRow(location, example, sources, notes));
            }
            return rows;
        }
    }
}
