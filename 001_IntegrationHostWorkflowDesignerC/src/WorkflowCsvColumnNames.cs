/*
 * Derives CSV column names from a file-writer setting's header text, using a quote-aware line
 * splitter. FromFileWriterHeader accepts only FileWriterSenderSetting entries with MessageType 5.
 * It hands the header and the delimiter chosen by Delimiter to FromHeader, which parses the last
 * non-blank header line. ForFileWriterColumn also requires the template's first non-blank line to
 * have a cell at the requested index.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace IntegrationHost.WorkflowDesigner.Core;

public static class WorkflowCsvColumnNames
{
    private static readonly Regex VariableOrBinding = new(@"\$\{[^{}]*\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Quotes toggle quoted mode and are dropped, a doubled quote inside quotes emits one quote,
    /// and delimiters inside quotes stay in the cell. For example, a,"b,""c""", gives "a", then
    /// b,"c", then an empty cell. An empty line still yields one empty value.
    /// </summary>
    public static List<string> ParseLine(string line, char delimiter)
    {
        var values = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (character == '"')
            {
                if (quoted && index + 1 < line.Length && line[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                }
                else quoted = !quoted;
            }
            else if (!quoted && character == delimiter)
            {
                values.Add(current.ToString());
                current.Clear();
            }
            else current.Append(character);
        }
        values.Add(current.ToString());
        return values;
    }

    public static IReadOnlyList<string> FromFileWriterHeader(Newtonsoft.Json.Linq.JObject? setting)
    {
        // Only file writers of message type 5 expose header column names.
        if (setting is null ||
            (setting["$type"]?.ToString() ?? string.Empty)
                .Contains("FileWriterSenderSetting", System.StringComparison.OrdinalIgnoreCase) != true ||
            setting["MessageType"] is not { } mode || int.TryParse(mode.ToString(), out var value) != true ||
            value != 5)
        {
            // Null settings, other setting types, and a non-numeric MessageType or one other than
            // 5 all give no names.
            return new string[0];
        }

        return FromHeader(
            (setting["MessageTypeOptions"] as Newtonsoft.Json.Linq.JObject)?["Header"]?.ToString(),
            Delimiter(setting));
    }

    public static IReadOnlyList<string> FromHeader(string? header, char delimiter)
    {
        // The last non-blank line of the header holds the column names.
        var line = (header ?? string.Empty)
            .Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .LastOrDefault(text => !string.IsNullOrWhiteSpace(text));
        // A line with an unterminated quote yields no column names.
        if (line == null || line.Count(character => character == '"') % 2 != 0) return new string[0];
        // Cells holding "${" become empty names rather than being removed, so the index of each
        // later column is kept.
        return ParseLine(line, delimiter)
            .Select(cell => cell.Contains("${", System.StringComparison.Ordinal) ? string.Empty : cell.Trim())
            .ToArray();
    }

    public static string? ForFileWriterColumn(
        Newtonsoft.Json.Linq.JObject? setting, string template, int columnIndex)
    {
        var names = FromFileWriterHeader(setting);
        // An out-of-range index, or a header cell blanked because it held "${", gives null.
        if (columnIndex < 0 || columnIndex >= names.Count || names[columnIndex].Length == 0) return null;

        // Variables and bindings are replaced by a placeholder; a template
        // without the requested cell yields no column name.
        var line = VariableOrBinding.Replace(template ?? string.Empty, "x")
            .Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
        if (line == null || columnIndex >= ParseLine(line, Delimiter(setting)).Count) return null;
        return names[columnIndex];
    }

    private static char Delimiter(Newtonsoft.Json.Linq.JObject? setting)
    {
        var text = (setting?["MessageTypeOptions"] as Newtonsoft.Json.Linq.JObject)?["Delimiter"]?.ToString() ?? string.Empty;
        // Only the first character is used, so ";;" gives ';'. A missing or empty Delimiter falls
        // back to a comma.
        return text.Length > 0 ? text[0] : ',';
    }
}
