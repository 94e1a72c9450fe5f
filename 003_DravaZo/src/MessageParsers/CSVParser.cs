using DravaZo.CommonFields;
using DravaZo.Integrations.MessageTypeOptions;
using MessageEditor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DravaZo.MessageParsers
{
    public class CSVParser: IMessageParser
    {
        /// <summary>
        /// Matches a cell's content without its surrounding quotes. The first alternative takes
        /// quote-free text that sits between a quote and a closing quote followed by a comma or the
        /// line end. The second takes text with no commas or quotes, bounded by commas or the line
        /// edges.
        /// </summary>
        private static readonly Regex CsvCellRegex = new Regex("((?<=\")[^\"]*(?=\"(,|$)+)|(?<=,|^)[^,\"]*(?=,|$))");
        private const string CsvCellPattern = "((?<=\")[^\"]*(?=\"(,|$)+)|(?<=,|^)[^,\"]*(?=,|$))";

        /// <summary>
        /// Kept only for the MessageTypeOptions property; the delimiter is copied out of it once,
        /// in the constructor.
        /// </summary>
        private DravaZo.Integrations.MessageTypeOptions.IMessageTypeOptions? _messageTypeOptions;

        /// <summary>
        /// Cached split of Text, null until EnsureLines or Load fills it. SetMessage clears it so
        /// the next lookup re-splits.
        /// </summary>
        private string[]? lines;
        private bool loaded = false;

        /// <summary>
        /// The exact value "," selects the regex-based cell reading; any other value is split
        /// character by character.
        /// </summary>
        private string delimiter = ",";
        /// <summary>
        /// Overwritten by every comma-delimited line that is scanned, so it reflects only the most
        /// recently enumerated line.
        /// </summary>
        public bool ContainsQuotes { get; set; }

        /// <summary>
        /// Filled only by Load and replaced with an empty dictionary by SetMessage. The lookup
        /// methods never read it.
        /// </summary>
        public Dictionary<string, CSVPart> Parts { get; private set; } = new Dictionary<string, CSVPart>();

        public CSVParser()
        {

        }

        /// <summary>
        /// A delimiter is taken only from CsvMessageTypeOptions with a non-empty Delimiter;
        /// otherwise the comma default stays. Text is left null here, which EnsureLines treats as
        /// empty.
        /// </summary>
        public CSVParser(DravaZo.Integrations.MessageTypeOptions.IMessageTypeOptions messageTypeOptions)
        {
            _messageTypeOptions = messageTypeOptions;
            if (messageTypeOptions is DravaZo.Integrations.MessageTypeOptions.CsvMessageTypeOptions csvOptions &&
                !string.IsNullOrEmpty(csvOptions.Delimiter))
            {
                delimiter = csvOptions.Delimiter;
            }
        }

        public DravaZo.Integrations.MessageTypeOptions.IMessageTypeOptions? MessageTypeOptions => _messageTypeOptions;

        public CSVParser(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        public string? GetPathAtLocation(int column, int line)
        {
            EnsureLines();
            // A null result also covers line numbers outside 1..lines.Length, since line is
            // one-based.
            if (lines == null || line < 1 || line > lines.Length)
            {
                return null;
            }

            var lineText = lines[line - 1];
            CSVPart? bestPart = null;
            // The caller's column is zero-based while part starts are one-based, so the column is
            // shifted by one before comparing.
            column++;
            foreach (var part in GetLineParts(lineText, line))
            {
                // The first part is always accepted, so a column before the first cell still maps
                // to column 0.
                if (bestPart != null && part.Start > column)
                {
                    break;
                }
                bestPart = part;
            }

            return bestPart?.Path;
        }

        /// <summary>
        /// Null when the path cannot be parsed, names a line that does not exist, or names a column
        /// the line lacks.
        /// </summary>
        public MessageLocation? GetLocationByPath(string path)
        {
            if (!TryGetPartByPath(path, out var part))
            {
                return null;
            }
            return new MessageLocation(part.LineNumber, part.Start, part.Length);
        }

        public List<MessageLocation> GetLocationsBySingleColumnPath(string path)
        {
            return GetLocationsBySingleColumnPath(path, null);
        }

        public List<MessageLocation> GetLocationsBySingleColumnPath(string path, int? maxLocations)
        {
            return GetLocationsBySingleColumnPath(path, maxLocations, null, null);
        }

        public List<MessageLocation> GetLocationsBySingleColumnPath(string path, int? maxLocations, int? startLine, int? endLine)
        {
            var locations = new List<MessageLocation>();
            if (!TryParsePath(path, out var columnIndex, out _))
            {
                return locations;
            }

            // A negative maxLocations counts as zero and returns an empty list; null means no
            // limit.
            var limit = maxLocations.HasValue ? Math.Max(0, maxLocations.Value) : int.MaxValue;
            if (limit == 0)
            {
                return locations;
            }

            EnsureLines();
            if (lines == null)
            {
                return locations;
            }

            var firstLine = startLine.HasValue ? Math.Max(1, startLine.Value) : 1;
            // The range is clamped to the existing lines, so an endLine past the end stops at the
            // last line.
            var lastLine = endLine.HasValue ? Math.Min(lines.Length, endLine.Value) : lines.Length;
            if (lastLine < firstLine)
            {
                return locations;
            }

            for (var pos = firstLine; pos <= lastLine && locations.Count < limit; pos++)
            {
                if (TryGetPart(lines[pos - 1], pos, columnIndex, out var part))
                {
                    locations.Add(new MessageLocation(part.LineNumber, part.Start, part.Length));
                }
            }

            return locations;
        }

        /// <summary>
        /// Caches are discarded only when the text actually changes, so setting the same text again
        /// keeps the existing split.
        /// </summary>
        public void SetMessage(string text)
        {
            if (Text != text)
            {
                Text = text;
                loaded = false;
                lines = null;
                Parts = new Dictionary<string, CSVPart>();
            }
        }

        /// <summary>
        /// Double-checked locking on the instance, so concurrent first lookups split the text only
        /// once.
        /// </summary>
        private void EnsureLines()
        {
            if (lines != null)
            {
                return;
            }

            lock (this)
            {
                if (lines == null)
                {
                    // "\r\n" is listed first so a CRLF pair counts as one break, not as a break
                    // followed by an empty line. Null Text yields a single empty line.
                    lines = (Text ?? string.Empty).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                }
            }
        }

        /// <summary>
        /// The line number comes from the path itself, defaulting to 1 when the path has no second
        /// number.
        /// </summary>
        private bool TryGetPartByPath(string path, out CSVPart part)
        {
            part = null;
            if (!TryParsePath(path, out var columnIndex, out var lineNumber))
            {
                return false;
            }

            EnsureLines();
            if (lines == null || lineNumber < 1 || lineNumber > lines.Length)
            {
                return false;
            }

            return TryGetPart(lines[lineNumber - 1], lineNumber, columnIndex, out part);
        }

        private static bool TryParsePath(string path, out int columnIndex, out int lineNumber)
        {
            columnIndex = 0;
            lineNumber = 1;
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var start = path.IndexOf('[');
            var end = path.LastIndexOf(']');
            if (start < 0 || end <= start)
            {
                return false;
            }

            var value = path.Substring(start + 1, end - start - 1).Trim();
            if (value.Length == 0)
            {
                return false;
            }

            var parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !int.TryParse(parts[0], out columnIndex))
            {
                return false;
            }

            if (parts.Length > 1 && !int.TryParse(parts[1], out lineNumber))
            {
                return false;
            }

            return columnIndex >= 0 && lineNumber >= 1;
        }

        private bool TryGetPart(string line, int lineNumber, int columnIndex, out CSVPart part)
        {
            part = null;
            var path = CreatePath(columnIndex, lineNumber);
            foreach (var linePart in GetLineParts(line, lineNumber))
            {
                if (linePart != null && linePart.Path == path)
                {
                    part = linePart;
                    return true;
                }
            }

            return false;
        }

        private static string CreatePath(int columnIndex, int lineNumber)
        {
            if (lineNumber <= 1)
            {
                return $"[{columnIndex}]";
            }

            return $"[{columnIndex} {lineNumber}]";
        }

        /// <summary>
        /// Lazy iterator: parts are built only as the caller enumerates, and GetPathAtLocation and
        /// TryGetPart stop early. Start differs by branch. The split branch is zero-based, so
        /// tab-separated "ab\tcd" gives [0] at 0 and [1] at 3. The comma branch adds one to the
        /// match index.
        /// </summary>
        private IEnumerable<CSVPart> GetLineParts(string line, int lineNumber)
        {
            var delimLength = delimiter.ToCharArray().Length;
            var linepath = lineNumber > 1 ? $" {lineNumber}" : "";
            if (delimiter != ",")
            {
                var start = 0;
                var delimitedColumn = 0;
                // Split treats every character of the delimiter string as a separator.
                foreach (var delimitedField in (line ?? string.Empty).Split(delimiter.ToCharArray()))
                {
                    var length = delimitedField.Length;
                    var path = $"[{delimitedColumn}{linepath}]";
                    yield return new CSVPart(start, length, path, lineNumber);
                    // The next field starts after this field and the delimiter that follows it.
                    start += length + delimLength;
                    delimitedColumn++;
                }
            }
            else
            {
                // Assigned only when enumeration reaches the comma branch, not when GetLineParts
                // is called.
                ContainsQuotes = (line ?? string.Empty).Contains("\"");
                var matches = CsvCellRegex.Matches(line ?? string.Empty);
                var commaColumn = 0;
                foreach (Match m in matches)
                {
                    // For a quoted cell the match index points after the opening quote, so Start
                    // and Length cover the content only.
                    var commaStart = m.Index + delimLength;
                    var commaLength = (m.ToString()).Length;
                    var path = $"[{commaColumn}{linepath}]";
                    yield return new CSVPart(commaStart, commaLength, path, lineNumber);
                    commaColumn++;
                }
            }
        }

        /// <summary>
        /// Builds the full Parts dictionary for every line in one pass under the instance lock,
        /// using the same Start and path rules as GetLineParts. Unlike EnsureLines, it splits Text
        /// without a null guard.
        /// </summary>
        private void Load()
        {
            lock (this)
            {
                if (!loaded)
                {
                    var delimLength = delimiter.ToCharArray().Length;
                    lines = Text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    Parts = new Dictionary<string, CSVPart>();

                    var lineNumber = 0;
                    var linepath = "";
                    foreach (var line in lines)
                    {
                        lineNumber++;
                        if (lineNumber > 1)
                        {
                            linepath = $" {lineNumber}";
                        }

                        if (delimiter != ",")
                        {
                            var start = 0;
                            var delimitedColumn = 0;
                            foreach (var delimitedField in line.Split(delimiter.ToCharArray()))
                            {
                                var length = delimitedField.Length;
                                string path = $"[{delimitedColumn}{linepath}]";
                                Parts[path] = new CSVPart(start, length, path, lineNumber);
                                start += length + delimLength;
                                delimitedColumn++;
                            }
                        }
                        else
                        {
                            ContainsQuotes = line.Contains("\"");
                            var matches = CsvCellRegex.Matches(line);
                            var oldindex = 0;
                            var commaColumn = 0;
                            foreach (Match m in matches)
                            {
                                var s = m.ToString();
                                oldindex = m.Index;
                                var index = m.Index + delimLength;
                                var length = s.Length;
                                string path = $"[{commaColumn}{linepath}]";
                                Parts[path] = new CSVPart(index, length, path, lineNumber);
                                commaColumn++;
                            }
                        }
                    }

                    loaded = true;
                }
            }
        }

        /// <summary>
        /// Writes an optional header, then sample rows, then an optional footer, joined by the line
        /// delimiter (CRLF by default). Any exception is caught, including the cast check below or
        /// a null fields list, and the returned message then carries the exception text as its
        /// content.
        /// </summary>
        public static MessageEditor.IMessage BuildSample(List<StructureField> fields, IMessageTypeOptions? messageTypeOptions)
        {
            try
            {
                string delimiter = ",";
                string lineDelimiter = "\r\n";

                StringBuilder sampleBuilder = new StringBuilder();

                CsvMessageTypeOptions csvMessageTypeOptions = null;
                if (messageTypeOptions != null)
                {
                    if (messageTypeOptions is not CsvMessageTypeOptions)
                    {
                        throw new InvalidCastException("Only CsvMessageTypeOptions are accepted as the message type option");
                    }

                    csvMessageTypeOptions = (CsvMessageTypeOptions)messageTypeOptions;

                    if (!string.IsNullOrEmpty(csvMessageTypeOptions.Delimiter))
                    {
                        delimiter = csvMessageTypeOptions.Delimiter;
                    }
                    if (!string.IsNullOrEmpty(csvMessageTypeOptions.LineDelimiter))
                    {
                        lineDelimiter = csvMessageTypeOptions.LineDelimiter;
                    }
                    if (csvMessageTypeOptions.HasHeader)
                    {
                        // Writes the generated header back into the caller's options object, so
                        // later users of those options see it.
                        if (csvMessageTypeOptions.CreateHeaderFromFieldNames)
                        {
                            StringBuilder headerBuilder = new StringBuilder();
                            for (int i = 0; i < fields.Count; i++)
                            {
                                var f = fields[i];
                                headerBuilder.Append(CsvFieldMessageTypeOptions.NameWithSpacesGet(f));
                                if (i < fields.Count - 1)
                                {
                                    headerBuilder.Append(delimiter);
                                }
                            }
                            csvMessageTypeOptions.Header = headerBuilder.ToString();
                        }
                        sampleBuilder.Append(csvMessageTypeOptions.Header);
                        sampleBuilder.Append(lineDelimiter);
                    }
                }
                

                if (fields.Count > 0)
                {
                    // One row per sample index; fields with fewer samples give empty cells in the
                    // later rows.
                    var rowCount = GetSampleRowCount(fields);
                    for (int r = 0; r < rowCount; r++)
                    {
                        if (r > 0)
                        {
                            sampleBuilder.Append(lineDelimiter);
                        }

                        for (int i = 0; i < fields.Count; i++)
                        {
                            var f = fields[i];
                            var val = f?.SampleValueGet(r);
                            // Delimiters are still appended for null fields and empty values, so
                            // every row keeps the same number of columns.
                            if (f != null && !string.IsNullOrEmpty(val))
                            {
                                // Values containing the delimiter or a quote are wrapped in
                                // quotes, with inner quotes doubled; for example a"b becomes
                                // "a""b".
                                if (val.Contains(delimiter) || val.Contains("\""))
                                {
                                    sampleBuilder.Append("\"" + val.Replace("\"", "\"\"") + "\"");
                                }
                                else
                                {
                                    sampleBuilder.Append(val);
                                }
                                // Sets the field's CSV path to its column; this runs again for
                                // every row where the field has a value, with the same result.
                                f.MessageTypePathSet($"[{i}]", BaseTypes.MessageTypes.CSV);
                            }
                            if (i < fields.Count - 1)
                            {
                                sampleBuilder.Append(delimiter);
                            }
                        }
                    }
                }

                if (csvMessageTypeOptions != null)
                {
                    if (csvMessageTypeOptions.HasFooter)
                    {
                        sampleBuilder.Append(lineDelimiter);
                        sampleBuilder.Append(csvMessageTypeOptions.Footer);
                    }
                }
                

                return new MessageEditor.Message(sampleBuilder.ToString(), BaseTypes.MessageTypes.CSV);
            }
            catch (Exception ex)
            {
                return new MessageEditor.Message(ex.Message, BaseTypes.MessageTypes.CSV);
            }
        }

        /// <summary>
        /// Returns at least 1, else the largest SampleRepeatCount or SampleValues count among
        /// non-null fields. Example: one field repeating 3 times and another with 5 values gives 5.
        /// A null list gives 1.
        /// </summary>
        private static int GetSampleRowCount(List<StructureField> fields)
        {
            int rowCount = 1;
            foreach (var field in fields ?? Enumerable.Empty<StructureField>())
            {
                if (field == null)
                {
                    continue;
                }
                rowCount = Math.Max(rowCount, field.SampleRepeatCount);
                if (field.SampleValues != null)
                {
                    rowCount = Math.Max(rowCount, field.SampleValues.Count);
                }
            }

            return rowCount;
        }

        static void AddField(List<StructureField> Fields, int line, int row, string value, bool hasHeaders, int? maxSampleValuesPerField)
        {
            string ln;
            if (line > 0)
            {
                ln = " " + (line+1).ToString();
            }
            else
            {
                ln = ("");
            }

            // The first line creates one field per column in order, which keeps Fields[row]
            // aligned with the column index. With headers, the cell text becomes the field name
            // and no sample is stored.
            if (line == 0)
            {
                if (hasHeaders)
                {
                    AddField(Fields, row, value);
                }
                else
                {
                    AddField(Fields, row, $"[Field{row}]");
                    Fields[row].SampleValueAdd(value, maxSampleValuesPerField);
                    Fields[row].RuntimeValueAdd(value, $"[{row}{ln}]");
                }
            }
            else if (row < Fields.Count)
            {
                Fields[row].SampleValueAdd(value, maxSampleValuesPerField);
                Fields[row].RuntimeValueAdd(value, $"[{row}{ln}]");
            }
        }

        /// <summary>
        /// New fields get path "[row]", with no line part, because a field stands for the whole
        /// column.
        /// </summary>
        static void AddField(List<StructureField> Fields, int row, string name)
        {
            var p = $"[{row}]";
            var f = new StructureFieldUI(name, "", null, "", BaseTypes.MessageTypes.CSV, p);
            CsvFieldMessageTypeOptions.NameWithSpacesSet(f, name);

            Fields.Add(f);
        }

        public static InterfaceStructure GetInterfaceStructure(string text, CsvMessageTypeOptions csvMessageTypeOptions, CommonFieldsManager commonFields)
        {
            return GetInterfaceStructure(text, csvMessageTypeOptions, commonFields, false);
        }

        public static InterfaceStructure GetInterfaceStructure(string text, CsvMessageTypeOptions csvMessageTypeOptions, CommonFieldsManager commonFields, bool forValidation)
        {
            return GetInterfaceStructure(text, csvMessageTypeOptions, commonFields, forValidation, null);
        }

        /// <summary>
        /// Infers fields from sample text: the first row sets the columns and their names, and
        /// every later row adds sample and runtime values. Example: a header row plus 3 data rows
        /// gives each field a SampleRepeatCount of 3.
        /// </summary>
        public static InterfaceStructure GetInterfaceStructure(string text, CsvMessageTypeOptions csvMessageTypeOptions, CommonFieldsManager commonFields, bool forValidation, int? maxSampleValuesPerField)
        {
            List<StructureField> Fields = new List<StructureField>();

            var delimiter = string.IsNullOrEmpty(csvMessageTypeOptions.Delimiter) ? "," : csvMessageTypeOptions.Delimiter;

            var lines = SplitCsvRows(text);
            bool containsQuotes = (text ?? string.Empty).Contains("\"");
            for (var i = 0; i < lines.Length; i++)
            {
                // The regex is used only when the delimiter is a comma and the text contains a
                // quote anywhere; otherwise each row is split plainly.
                if (delimiter == "," && containsQuotes == true)
                {
                    var matches = CsvCellRegex.Matches(lines[i]);
                    var commaColumn = 0;
                    foreach (Match m in matches)
                    {
                        AddField(Fields, i, commaColumn, m.ToString(), csvMessageTypeOptions.HasHeader, maxSampleValuesPerField);
                        commaColumn++;
                    }
                }
                else
                {

                    var delimitedColumn = 0;
                    foreach (var delimitedField in lines[i].Split(delimiter.ToCharArray()))
                    {
                        AddField(Fields, i, delimitedColumn, delimitedField.ToString(), csvMessageTypeOptions.HasHeader, maxSampleValuesPerField);
                        delimitedColumn++;
                    }
                }
            }

            foreach (var field in Fields)
            {
                field.SampleRepeatCount = lines.Count();
                if (csvMessageTypeOptions.HasHeader)
                {
                    field.SampleRepeatCount--;
                }
            }

            var s = new InterfaceStructure(Fields, BaseTypes.MessageTypes.CSV, csvMessageTypeOptions);
            // Common-field matching is delegated to XMLParser after the structure is built.
            XMLParser.DeterminCommonFields(s, commonFields);

            return s;
        }

        /// <summary>
        /// Only trailing empty rows are removed; empty rows in between are kept. Example:
        /// "a\nb\n\n" splits into ["a","b","",""] and returns ["a","b"]. Empty text gives an empty
        /// array, and so no fields.
        /// </summary>
        private static string[] SplitCsvRows(string text)
        {
            var rows = (text ?? string.Empty).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var lastContentRow = rows.Length;
            while (lastContentRow > 0 && string.IsNullOrEmpty(rows[lastContentRow - 1]))
            {
                lastContentRow--;
            }

            return lastContentRow == rows.Length
                ? rows
                : rows.Take(lastContentRow).ToArray();
        }
    }

    /// <summary>
    /// Location of one cell, as LineNumber, Start and Length in the form MessageLocation is built
    /// from, together with the cell's path.
    /// </summary>
    public class CSVPart
    {
        public CSVPart(int start, int length, string path, int linenumber)
        {
            Start = start;
            Length = length;
            Path = path;
            LineNumber = linenumber;
        }

        public int Start { get; set; }

        public int Length { get; set; }

        public string Path { get; internal set; }

        public int LineNumber { get; internal set; }
    }
}
