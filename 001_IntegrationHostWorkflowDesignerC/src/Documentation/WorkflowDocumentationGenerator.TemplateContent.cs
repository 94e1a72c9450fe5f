/*
 * Turns message templates and variable assignments into readable documentation text. The Locate
 * methods for HL7, JSON, XML, CSV and plain lines each find the places in a template that hold a
 * ${...} token. For each place they report a location, an optional column name and the raw
 * content. JSON and XML templates would not parse with tokens in them, so each token is first
 * swapped for a private-use marker carrying its index, and RestoreTokens puts it back afterwards.
 * ResolveVariable explains where a variable's value comes from, while SourceValue, PathValue,
 * ColumnName and MessageLabel describe message paths. ParseText and DescribeExpression split text
 * into literal parts and described variable parts.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

public static partial class WorkflowDocumentationGenerator
{
    private sealed partial class Builder
    {
        /// <summary>
        /// Returns the parts that document a variable: first the conditional alternatives that can
        /// replace its value, then the base value they override. The numberedSetId flag only
        /// changes the wording for SetID when it has no assignment.
        /// </summary>
        private List<WorkflowDocumentContentSource> ResolveVariable(string name, string label, string origin, int depth, bool numberedSetId = false)
        {
            var parts = new List<WorkflowDocumentContentSource>();
            // A missing variable and a variable with an empty entry list are treated alike: a
            // single part names the variable, and its summary depends on SetID, on system names
            // and on system prefixes.
            if (!assignments.TryGetValue(name, out var entries) || entries.Count == 0)
            {
                var systemValue = SystemVariables.Contains(name) || SystemVariablePrefixes.Any(name.StartsWith);
                var summary = name == "SetID"
                    ? numberedSetId
                        ? "Integration Soup system variable that numbers this field automatically, starting at 1, unless a global variable named SetID is set. Numbering is separate for each supported segment type and restarts within supported parent groups."
                        : "no assignment found in this workflow; it may be a global variable. Integration Soup numbers ${SetID} automatically only when the exact token is the complete value of a field in an outgoing HL7 segment that supports it, inside any parent group that segment needs."
                    : systemValue ? "provided by Integration Soup" : "no assignment found in this workflow; it may be a global variable";
                parts.Add(new(
                    label,
                    new(WorkflowDocumentValueKind.Variable, Text(name), null, null),
                    null,
                    summary));
                return parts;
            }

            var lookup = new VariableLookup { name = name, origin = origin, depth = depth, builder = this, label = label };
            // The last entry that is a fixed value or has no condition replaces everything
            // assigned before it, so only later entries can still change the result. Example:
            // entries [A unconditional, B when x, C when y] give activeIndex 0, and B and C are
            // listed as alternatives before A.
            var activeIndex = entries.FindLastIndex(e => lookup.IsFixedValue(e) || e.When == null);
            // When no entry qualifies, activeIndex is -1 and every entry becomes an alternative.
            var selectedEntries = entries.Skip(activeIndex + 1).ToList();
            foreach (var alternative in selectedEntries.Take(2))
            {
                // The origin's own condition is added only when the entry comes from a different
                // origin than the one being documented. Null pieces are dropped, so an entry with
                // neither condition gets a null condition.
                var conditions = string.Join(" and ", new[]
                {
                    alternative.Origin == origin ? null : alternative.OriginWhen,
                    alternative.When
                }.Where(p => p != null));
                parts.Add(lookup.SourceOf(alternative, conditions.Length == 0 ? null : conditions, false));
            }
            // At most two alternatives are spelled out. With five alternatives the remaining three
            // are summarised in one part, which also notes when any of them comes from code.
            if (selectedEntries.Count > 2)
            {
                parts.Add(new(
                    label, null, null,
                    "and " + Count(selectedEntries.Count - 2, "more alternative") +
                    " in the step-by-step detail" +
                    (selectedEntries.Skip(2).Any(t => t.FromCode) ? ", including code" : ""),
                    false));
            }
            if (activeIndex >= 0)
            {
                // The last argument tells SourceOf whether any alternatives were listed before
                // this base value.
                parts.Add(lookup.SourceOf(entries[activeIndex], null, selectedEntries.Count > 0));
            }
            else
            {
                // With every entry conditional, the variable keeps its earlier value whenever none
                // of the conditions holds.
                parts.Add(new(label, null, null, "left as it was", true));
            }
            return parts;
        }
        /// <summary>
        /// Describes a colon-separated formatter chain one step at a time. If any single step is
        /// not recognised, the whole chain falls back to "formatted as" followed by the raw chain,
        /// so no partial description is ever returned.
        /// </summary>
        private static string DescribeFormatters(string chain)
        {
            var parts = new List<string>();
            foreach (var item in chain.Split(':'))
            {
                // Group 1 of the match is the formatter name and group 2 its argument. Without a
                // match, the trimmed item itself is the name and there is no argument, so
                // formatters that need one fall through to null.
                var match = FormatterFunction.Match(item.Trim());
                string name = match.Success ? match.Groups[1].Value : item.Trim();
                string argument = match.Success ? match.Groups[2].Value : "";
                string? text = name.ToLowerInvariant() switch
                {
                    "uppercase" => "upper case",
                    "lowercase" => "lower case",
                    "titlecase" => "title case",
                    "mcnamecase" => "name case (McName)",
                    "trim" => "spaces trimmed",
                    "hl7encode" or "hl7decode" or "xmlencode" or "xmldecode" or
                    "csvencode" or "urlencode" or "urldecode" or "jsonencode" or
                    "base64encode" or "base64decode" or "hl7quotesencode" or "hl7quotesdecode"
                        => SplitWords(item.Trim()).Replace("Encode", "encoded", StringComparison.Ordinal)
                                                .Replace("Decode", "decoded", StringComparison.Ordinal),
                    "lookup" when match.Success => "looked up in the table “" + argument + "”",
                    "truncate" when match.Success => "cut to " + argument + " characters",
                    "truncatewithdotdotdot" when match.Success
                        => "cut to " + argument + " characters ending with …",
                    "padding" when match.Success => "padded to " + argument + " characters",
                    "remove" when match.Success => "“" + argument + "” removed",
                    "replace" when match.Success && argument.Contains(',')
                        => $"“{argument[..argument.LastIndexOf(',')]}” replaced with “" +
                           $"{argument[(argument.LastIndexOf(',') + 1)..]}”",
                    _ => null
                };
                if (text == null) return "formatted as " + chain;
                parts.Add(text);
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Collects the text between each "${" and the next '}'. Scanning stops at the first token
        /// that is not closed, and nesting is not understood: "${a{b}c}" yields "a{b".
        /// </summary>
        private static List<string> RawTokens(string text)
        {
            var result = new List<string>();
            for (int i = 0; i < text.Length;)
            {
                int start = text.IndexOf("${", i, StringComparison.Ordinal);
                int end = start < 0 ? -1 : text.IndexOf('}', start + 2);
                if (start < 0 || end < 0) break;
                result.Add(text.Substring(start + 2, end - start - 2));
                i = end + 1;
            }
            return result;
        }

        /// <summary>
        /// Splits literal template text without splitting separator characters
        /// that belong to value tokens. Segment, component and column
        /// headers use this so ^, | and , remain part of expressions.
        /// </summary>
        private static List<string> SplitOutsideTokens(string text, char separator)
        {
            var parts = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length;)
            {
                // Inside a token, scanning jumps past the closing brace. An unclosed token runs to
                // the end of the text, so nothing after it is split.
                if (text[i] == '$' && i + 1 < text.Length && text[i + 1] == '{')
                {
                    int end = text.IndexOf('}', i);
                    i = end < 0 ? text.Length : end + 1;
                    continue;
                }
                if (text[i] == separator)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
                i++;
            }
            // The last part is always added, so empty text gives one empty part, and "a||b" split
            // on '|' gives "a", "" and "b".
            parts.Add(text.Substring(start));
            return parts;
        }

        private IEnumerable<(string Location, string? Column, string RawContent)> LocateHl7(string template)
        {
            // Lines are split on '\n' and the trailing '\r' is removed, so CRLF templates match
            // the segment pattern too. The location is the first three characters of the line.
            foreach (var originalLine in template.Split('\n'))
            {
                var line = originalLine.TrimEnd('\r');
                if (!Hl7SegmentLine.IsMatch(line)) continue;
                string location = line[..3];
                // Field numbers count from 1 after the segment name, so the first field of PID is
                // PID-1; the MSH field separator itself is MSH-1, so the first split field of MSH is
                // MSH-2. Only fields holding a token are reported.
                foreach (var component in SplitOutsideTokens(line, '|').Skip(1).Select((value, index) => (value, index)))
                    if (component.value.Contains("${", StringComparison.Ordinal))
                        yield return (location + "-" + (component.index + (location == "MSH" ? 2 : 1)), null, component.value);
            }
        }

        /// <summary>
        /// Finds the fields whose complete value is ${SetID} and that
        /// Integration Soup numbers automatically for their segment.
        /// </summary>
        private static HashSet<string> NumberedSetIdFields(string template)
        {
            // First pass: counts each segment type, so that only types appearing more than once
            // get a position suffix. Two OBX lines become "OBX[1]" and "OBX[2]"; a single PID
            // stays "PID".
            var result = new HashSet<string>(StringComparer.Ordinal);
            var lines = template.Split('\n');
            var typeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string line in lines)
                if (Hl7SegmentLine.IsMatch(line))
                    typeCounts[line[..3]] = typeCounts.GetValueOrDefault(line[..3]) + 1;

            var sequence = new Dictionary<string, int>(StringComparer.Ordinal);
            var context = new List<string>();
            // Becomes true once any non-blank line that is not a segment has been seen, and it
            // never resets. After that, only segments whose rules set AlwaysWrite can qualify.
            bool lineContent = false;
            foreach (string line in lines)
            {
                if (!Hl7SegmentLine.IsMatch(line))
                {
                    lineContent |= line.Trim().Length > 0;
                    continue;
                }
                string segment = line[..3];
                // Position counts occurrences of this segment type so far, matching the suffix
                // scheme used in the identity.
                int position = sequence[segment] = sequence.GetValueOrDefault(segment) + 1;
                // Segments without SetID rules are only recorded as possible parents of later
                // segments.
                if (!SetIdSegments.TryGetValue(segment, out var rules))
                {
                    context.Add(segment);
                    continue;
                }

                // Context models the current nesting. The first owner in rule order that is
                // present is found at its latest position, and everything after it is removed. If
                // no owner is present, ownerIndex stays 0 and the context is cleared.
                int ownerIndex = 0;
                foreach (string owner in rules.Owners)
                {
                    int found = context.FindLastIndex(header => header.Equals(owner, StringComparison.OrdinalIgnoreCase));
                    if (found < 0) continue;
                    ownerIndex = found + 1;
                    break;
                }
                context.RemoveRange(ownerIndex, context.Count - ownerIndex);
                // Checks whether any of the names in the rules' second item remain in the trimmed
                // context, ignoring case.
                bool presentOwner = rules.Item2.Any(owner => context.Contains(owner, StringComparer.OrdinalIgnoreCase));
                if (rules.AlwaysWrite || (!lineContent && presentOwner))
                {
                    string identity = typeCounts[segment] > 1 ? $"{segment}[{position}]" : segment;
                    var components = SplitOutsideTokens(line, '|');
                    // Component 0 is the segment name, so the component index is used directly as
                    // the field number. Only a field whose whole value is exactly "${SetID}"
                    // counts, with no surrounding spaces.
                    for (int index = 1; index < components.Count; index++)
                        if (components[index] == "${SetID}")
                            result.Add(identity + "-" + index.ToString(CultureInfo.InvariantCulture));
                }
                // The segment is pushed after it has been handled, so it can act as a parent for
                // the segments that follow.
                context.Add(segment);
            }
            return result;
        }

        /// <summary>
        /// Produces text that parses as JSON by replacing each token with an indexed marker.
        /// Outside a string the marker is wrapped in quotes so it becomes a string value; inside a
        /// string it is inserted bare. Example: {"a": ${x}} becomes {"a": "&lt;marker 0&gt;"},
        /// which is reported at path "a" with content "${x}".
        /// </summary>
        private static List<(string Location, string? Column, string RawContent)>? LocateJson(string template)
        {
            var tokens = new List<string>();
            var json = new StringBuilder();
            bool inString = false;
            for (int i = 0; i < template.Length; i++)
            {
                char c = template[i];
                if (c == '$' && i + 1 < template.Length && template[i + 1] == '{')
                {
                    int end = template.IndexOf('}', i);
                    // An unclosed token, or text that fails to parse, returns null instead of a
                    // partial list.
                    if (end < 0) return null;
                    string marker = $"\uE000{tokens.Count}\uE001";
                    tokens.Add(template.Substring(i, end + 1 - i));
                    json.Append(inString ? marker : "\"" + marker + "\"");
                    // Setting i to the closing brace lets the loop's increment step past it.
                    i = end;
                }
                else if (c == '\\' && inString && i + 1 < template.Length)
                    json.Append(c).Append(template[++i]);
                else
                {
                    if (c == '"') inString = !inString;
                    json.Append(c);
                }
            }

            JToken root;
            try { root = JToken.Parse(json.ToString()); }
            catch (Newtonsoft.Json.JsonException) { return null; }
            var locations = new List<(string, string?, string)>();
            // A root that is a bare value rather than an object or array is still checked on its
            // own.
            var values = (root as JContainer)?.DescendantsAndSelf().OfType<JValue>()
                         ?? new[] { root }.OfType<JValue>();
            foreach (var value in values)
            {
                // Markers were only ever written into strings, so values of any other type are
                // skipped.
                if (value.Type != JTokenType.String) continue;
                string? text = value.Value<string>();
                if (text == null || !text.Contains('\uE000')) continue;
                // An empty path means the root itself is the string, for example a template that
                // is only "${x}".
                locations.Add((value.Path.Length == 0 ? "(whole message)"
                                : WorkflowJsonPaths.FromEditorPath(value.Path), null, RestoreTokens(text, tokens)));
            }
            return locations;
        }

        private static List<(string Location, string? Column, string RawContent)>? LocateXml(string template)
        {
            var tokens = new List<string>();
            // Every ${...} is swapped for a marker carrying its index, so tokens in text and in
            // attribute values survive XML parsing.
            string protectedText = Regex.Replace(template, @"\$\{[^}]*\}", match =>
            {
                tokens.Add(match.Value);
                return $"\uE000{tokens.Count - 1}\uE001";
            }, RegexOptions.CultureInvariant);
            XDocument document;
            try { document = XDocument.Parse(protectedText); }
            catch (System.Xml.XmlException) { return null; }

            var locations = new List<(string, string?, string)>();
            foreach (var element in document.Descendants())
            {
                // The path gets a positional index only when siblings share the same name. Two
                // <item> elements under <list> give /list[...]/item[1] and /list/item[2], while a
                // single one stays /list/item.
                string path = "/" + string.Join("/", element.AncestorsAndSelf().Reverse().Select(ancestor =>
                {
                    int index = ancestor.ElementsBeforeSelf(ancestor.Name).Count() + 1;
                    bool includeIndex = index > 1 || ancestor.ElementsAfterSelf(ancestor.Name).Any();
                    return ancestor.Name.LocalName + (includeIndex ? $"[{index}]" : "");
                }));
                foreach (var attribute in element.Attributes().Where(attribute => attribute.Value.Contains('\uE000')))
                    locations.Add((path + "/@" + attribute.Name.LocalName, null, RestoreTokens(attribute.Value, tokens)));

                // Only the element's direct text nodes are read, not those of its descendants, so
                // each token is reported once, at its nearest element. The content is trimmed
                // before it is restored.
                string content = string.Concat(element.Nodes().OfType<XText>().Select(node => node.Value));
                if (content.Contains('\uE000'))
                    locations.Add((path, null, RestoreTokens(content.Trim(), tokens)));
            }
            return locations;
        }

        /// <summary>
        /// Puts back the original token text, including "${" and "}", for each marker, using the
        /// index stored in the marker.
        /// </summary>
        private static string RestoreTokens(string content, List<string> tokens) =>
            Regex.Replace(content, "\uE000(\\d+)\uE001", match =>
                tokens[int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)],
                RegexOptions.CultureInvariant);

        private IEnumerable<(string Location, string? Column, string RawContent)> LocateCsv(
            string template, JObject? messageOptions)
        {
            var lines = template.Split('\n');
            string headerText = messageOptions?["Header"]?.ToString() ?? "";
            var headerTokens = RawTokens(headerText);
            // When the header option is exactly one token whose variable has a single
            // unconditional plain-text assignment, that text is used as the header.
            if (headerTokens.Count == 1 && headerText.Trim() == "${" + headerTokens[0] + "}"
                && assignments.TryGetValue(headerTokens[0].Trim(), out var headerEntries)
                && headerEntries.Count == 1
                && headerEntries[0].When == null
                && headerEntries[0].Value is { Kind: WorkflowDocumentValueKind.Text } headerValue
                && headerValue.Parts.All(part => !part.IsVariable))
                headerText = headerValue.PlainText; // reveals the final column order

            string firstLine = lines.FirstOrDefault(line => line.Contains("${", StringComparison.Ordinal)) ?? "";
            // A configured delimiter contributes only its first character. Otherwise the candidate
            // that splits the first token line into the most cells wins, and a tie keeps the
            // earlier candidate because the ordering is stable. Example: "${a}|${b}|${c}" gives 3
            // cells for '|' and 1 for the others, so '|' is chosen.
            char delimiter = messageOptions != null && Str(messageOptions, "Delimiter").Length > 0
                ? Str(messageOptions, "Delimiter")[0]
                : new[] { ',', '|', '\t', ';' }.OrderByDescending(candidate =>
                    SplitOutsideTokens(firstLine, candidate).Count).First();
            var header = WorkflowCsvColumnNames.FromHeader(headerText, delimiter);

            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                var cells = SplitOutsideTokens(lines[lineIndex], delimiter);
                for (int cell = 0; cell < cells.Count; cell++)
                {
                    if (!cells[cell].Contains("${", StringComparison.Ordinal)) continue;
                    // The column name is taken from the header by position. Cells past the end of
                    // the header, or under an empty header name, get no name.
                    string? name = cell < header.Count ? header[cell] : null;
                    // A line number is included only when more than one line holds a token.
                    // Surrounding quotes are trimmed from the reported content.
                    yield return (lines.Count(line => line.Contains("${", StringComparison.Ordinal)) > 1
                            ? $"line {lineIndex + 1}, column {cell + 1}"
                            : $"column {cell + 1}",
                        name?.Length == 0 ? null : name,
                        cells[cell].Trim().Trim('"'));
                }
            }
        }

        /// <summary>
        /// Fallback locator: reports each line holding a token, with a 1-based line number.
        /// </summary>
        private static IEnumerable<(string Location, string? Column, string RawContent)> LocateLines(string template)
        {
            var lines = template.Split('\n');
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
                if (lines[lineIndex].Contains("${", StringComparison.Ordinal))
                    yield return ($"line {lineIndex + 1}", null, lines[lineIndex].Trim());
        }

        private WorkflowDocumentValue SourceValue(
            JObject row, string pathProperty, (Guid Setting, int Direction) defaultSource,
            bool alwaysNameSource = false)
        {
            string path = Str(row, pathProperty);
            int direction = EnumInt(row, "FromDirection", DirectionNames, 2);
            // Direction 2 is handled as literal template text rather than a message path.
            if (direction == 2)
                return new(WorkflowDocumentValueKind.Text, ParseText(path), null, null);
            TryGuid(row, "FromSetting", out var setting);
            // With alwaysNameSource set, the default source becomes Guid.Empty with direction -1,
            // so PathValue names the source message whenever the row's pair differs from that.
            return PathValue(path, setting, direction, Int(row, "FromType", 0),
                alwaysNameSource ? (Guid.Empty, -1) : defaultSource);
        }

        private WorkflowDocumentValue PathValue(
            string path, Guid setting, int direction, int type,
            (Guid Setting, int Direction) defaultSource)
        {
            // A path whose token is a whole-message expression is described as text, so
            // DescribeExpression can label the message. The "${" check stops a bare expression
            // without a token from taking this branch.
            if (WholeMessageExpression.IsMatch(path.Trim().TrimStart('$').TrimStart('{').TrimEnd('}')) &&
                path.Contains("${", StringComparison.Ordinal))
            {
                return new(WorkflowDocumentValueKind.Text, ParseText(path.Trim()), null, null);
            }
            // HL7 paths are described through the optional callback, and other paths through the
            // CSV column lookup.
            string? column = Hl7Path.IsMatch(path) ? options.DescribeHl7Path?.Invoke(path)
                : ColumnName(path, setting, direction);
            // Reads from the received inbound message are recorded as field uses under the current
            // usage context.
            if (setting == receiverId && direction == 0)
                RecordFieldUse(path, column, usageContext);
            // The source label is left out when the path reads from the default source.
            string? connection = setting == defaultSource.Setting && direction == defaultSource.Direction
                ? null : MessageLabel(setting, direction);
            // A column description that is blank, or the same as the path ignoring case, is
            // dropped.
            return new(WorkflowDocumentValueKind.Path, Text(path),
                string.IsNullOrWhiteSpace(column) || column.Trim().Equals(path.Trim(), StringComparison.OrdinalIgnoreCase)
                    ? null : column.Trim(),
                connection);
        }

        private string? ColumnName(string path, Guid setting, int direction)
        {
            var match = CsvColumnPath.Match(path.Trim());
            if (!match.Success || !settingsById.TryGetValue(setting, out var row)) return null;
            string type = ShortType(row);
            bool isReceiver = setting == receiverId;
            // For the receiver, direction 1 reads the response template and other directions read
            // the received template. For other activities, direction 1 reads the message template
            // and other directions read the response template.
            string template = Str(row, isReceiver
                ? direction == 1 ? "ResponseMessageTemplate" : "ReceivedMessageTemplate"
                : direction == 1 ? "MessageTemplate" : "ResponseMessageTemplate");
            int index = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            // For messages that other activities send, a name from the file-writer columns takes
            // precedence when one is found.
            if (!isReceiver && direction == 1)
            {
                string? writerColumn = WorkflowCsvColumnNames.ForFileWriterColumn(row, template, index);
                if (writerColumn != null) return writerColumn;
            }
            // Because && binds tighter than ||, there are three cases: database receivers and
            // database senders with direction 0 count as having a header, and otherwise the
            // HasHeader option decides.
            bool hasCsvHeader = type == "DatabaseReceiverSetting" && direction == 0 ||
                                type == "DatabaseSenderSetting" && direction == 0 ||
                                row["MessageTypeOptions"] is JObject options &&
                                Bool(options, "HasHeader", false);
            if (!hasCsvHeader)
                return null;

            string delimiter = row["MessageTypeOptions"] is JObject messageOptions
                ? FirstNonEmpty(Str(messageOptions, "Delimiter"), ",")
                : ",";
            // The header is the first line of the normalised template, split on the whole
            // delimiter string. The path's number is used directly as an index into it; an index
            // out of range or a blank name gives null.
            string[] columns = NormalizeLines(template).Split('\n')[0].Split(delimiter);
            return index >= columns.Length || columns[index].Trim().Length == 0
                ? null : columns[index].Trim();
        }

        private string MessageLabel(Guid setting, int direction)
        {
            // Direction 1 means the reply for the receiver and the sent message for other
            // activities. Any other direction means the received message or the response.
            if (setting == receiverId)
            {
                return direction == 1 ? "reply to the sender" : "received message";
            }
            if (!settingsById.TryGetValue(setting, out var row))
                return "message of an activity that no longer exists";
            return direction == 1
                ? "message sent by “" + SettingName(row) + "”"
                : "response from “" + SettingName(row) + "”";
        }

        /// <summary>
        /// Splits text into literal parts and described variable parts. Example: "Hi ${a} x" gives
        /// "Hi ", the description of a, and " x". An unclosed "${" stays inside the final literal
        /// part.
        /// </summary>
        private IReadOnlyList<WorkflowDocumentTextPart> ParseText(string text)
        {
            var parts = new List<WorkflowDocumentTextPart>();
            int index = 0;
            while (index < text.Length)
            {
                int start = text.IndexOf("${", index, StringComparison.Ordinal);
                int end = start < 0 ? -1 : text.IndexOf('}', start + 2);
                if (start < 0 || end < 0) break;

                if (start > index) parts.Add(new(text[index..start], false));
                parts.Add(new(DescribeExpression(text[(start + 2)..end]), true));
                index = end + 1;
            }
            if (index < text.Length) parts.Add(new(text[index..], false));
            return parts;
        }

        private string DescribeExpression(string expression)
        {
            var whole = WholeMessageExpression.Match(expression.Trim());
            if (whole.Success)
            {
                // Group 2 equal to "inbound", ignoring case, selects direction 0; any other value
                // selects 1. Group 3 is appended unchanged after the label.
                return MessageLabel(Guid.Parse(whole.Groups[1].Value),
                    whole.Groups[2].Value.Equals("inbound", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    + whole.Groups[3].Value;
            }

            var binding = BindingExpression.Match(expression.Trim());
            if (binding.Success)
            {
                string left = binding.Groups[1].Value;
                string title;
                Guid setting;
                // When the left side is not a GUID, TryParse leaves setting as Guid.Empty, so the
                // binding reads as belonging to the received message.
                if (Guid.TryParse(left, out setting)) title = binding.Groups[2].Value;
                else title = left;

                // For the received message, only a "response" title adds a suffix. Other
                // activities get " from the " plus their label, with a "sent" title selecting
                // direction 1.
                string source = setting == Guid.Empty || setting == receiverId
                    ? title.Equals("response", StringComparison.OrdinalIgnoreCase) ? " from the reply to the sender" : ""
                    : " from the " + MessageLabel(setting,
                        title.Equals("sent", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                return binding.Groups[3].Value + source;
            }
            // Expressions matching neither pattern are returned as written.
            return expression;
        }

        /// <summary>
        /// Flattens parsed text into one string with each described variable in braces, so "Hi
        /// ${a}" becomes "Hi {" plus the description of a plus "}".
        /// </summary>
        private string PlainText(string text) =>
            string.Concat(ParseText(text).Select(part => part.IsVariable ? "{" + part.Text + "}" : part.Text));

    }
}
