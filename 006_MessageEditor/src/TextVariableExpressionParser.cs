/*
 * Finds "${...}" expressions in editor text and parses each into a TextVariableExpression of kind
 * binding, data table, HL7, activity message, variable or unknown. The locating methods find an
 * opener and the first "}" after it, either around a cursor or as whole closed spans. They pass
 * the text slices and absolute offsets to Create, which classifies the body, splits target from
 * formatter at a colon chosen per kind, and for variables parses a parenthesised argument list. A
 * list of known names can turn an unknown closed expression into a variable. The remaining methods
 * rewrite formatters and data table value markers, extract references, and build display tokens
 * from every closed expression, with no state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravaZo.WorkflowExpressions;

namespace MessageEditor;

public static class TextVariableExpressionParser
{
    /// <summary>
    /// Classify matches this word only when it stands alone or is followed by ':' or '['.
    /// BindingPrefix, with its colon, is used only when searching for a formatter colon.
    /// </summary>
    private const string BindingToken = "Binding";
    private const string BindingPrefix = "Binding:";
    private const string DataTablePrefix = "DataTable:";
    private const string Hl7Prefix = "HL7:";

    /// <summary>
    /// Finds the expression that the cursor is in or is still typing. It returns false for empty
    /// text, when no opener lies before the cursor, and when the first '}' after that opener comes
    /// before the cursor. An expression with no closing brace runs to the end of the text.
    /// </summary>
    public static bool TryParseAtOffset(string? text, int offset, out TextVariableExpression expression)
    {
        var value = text ?? string.Empty;
        expression = TextVariableExpression.None(offset);

        if (value.Length == 0)
        {
            return false;
        }

        // Clamps the offset to 0..Length, so an offset past either end acts as the nearest end.
        var cursorOffset = Math.Max(0, Math.Min(offset, value.Length));
        // LastIndexOf searches backward and only matches text that ends at or before searchFrom.
        // Starting at cursor - 1 therefore requires both characters of "${" to lie before the
        // cursor. In "ab${x}", offset 3 (between '$' and '{') finds nothing, while offset 4 finds
        // the opener at 2.
        var searchFrom = Math.Max(0, Math.Min(cursorOffset - 1, value.Length - 1));
        var expressionStart = value.LastIndexOf("${", searchFrom, StringComparison.Ordinal);

        if (expressionStart < 0)
        {
            return false;
        }

        var bodyStart = expressionStart + 2;
        // The first '}' after the opener ends the expression; braces are not paired or nested.
        var closingBrace = value.IndexOf('}', bodyStart);

        // A brace at exactly the cursor offset still counts as inside, because the cursor then
        // sits just before the '}'.
        if (closingBrace >= 0 && closingBrace < cursorOffset)
        {
            return false;
        }

        var hasClosingBrace = closingBrace >= 0 && closingBrace >= cursorOffset;
        // Example: in "Hi ${Name:upper} x" with offset 9, the opener is at 3, bodyStart is 5 and
        // the brace is at 15. That gives endOffset 16, body "Name:upper", bodyToCursor "Name" and
        // rawExpression "${Name:upper}".
        var endOffset = hasClosingBrace ? closingBrace + 1 : value.Length;
        var bodyEndForCursor = hasClosingBrace ? closingBrace : value.Length;
        // Clamps the cursor into [bodyStart, body end], so bodyToCursor can never have a negative
        // length.
        var cursorInBody = Math.Min(Math.Max(cursorOffset, bodyStart), bodyEndForCursor);
        var body = value.Substring(bodyStart, Math.Max(0, bodyEndForCursor - bodyStart));
        var bodyToCursor = value.Substring(bodyStart, Math.Max(0, cursorInBody - bodyStart));
        var rawExpression = value.Substring(expressionStart, Math.Max(0, endOffset - expressionStart));

        expression = Create(expressionStart, endOffset, bodyStart, rawExpression, body, bodyToCursor, hasClosingBrace);
        return true;
    }

    /// <summary>
    /// Parses one complete expression string whose position in the surrounding text is given. Blank
    /// input gives None at startOffset. Anything not shaped "${...}" comes back as Unknown, with
    /// every text field set to the raw value and no closing brace.
    /// </summary>
    public static TextVariableExpression ParseExpression(string? expression, int startOffset, int endOffset)
    {
        var value = expression ?? string.Empty;

        if (string.IsNullOrWhiteSpace(value))
        {
            return TextVariableExpression.None(startOffset);
        }

        var start = Math.Max(0, startOffset);
        // When no usable end offset is supplied, the end is derived from the string's length.
        var end = endOffset > start ? endOffset : start + value.Length;

        if (!value.StartsWith("${", StringComparison.Ordinal) ||
            !value.EndsWith("}", StringComparison.Ordinal) ||
            value.Length < 3)
        {
            return new TextVariableExpression
            {
                Kind = TextVariableExpressionKind.Unknown,
                ExpressionStartOffset = start,
                EndOffset = end,
                BodyStartOffset = start,
                Expression = value,
                Body = value,
                BodyToCursor = value,
                Target = value,
                HasClosingBrace = false
            };
        }

        // Strips "${" and "}". The body is also passed as bodyToCursor, so classification and
        // formatter splitting behave as if the cursor were at the end.
        var body = value.Substring(2, value.Length - 3);
        return Create(start, end, start + 2, value, body, body, true);
    }


    /// <summary>
    /// Same as the plain overload, then lets PromoteKnownVariable turn an unknown closed expression
    /// into a variable.
    /// </summary>
    public static TextVariableExpression ParseExpression(
        string? expression,
        int startOffset,
        int endOffset,
        IReadOnlyList<string>? knownVariableNames)
    {
        var parsed = ParseExpression(expression, startOffset, endOffset);
        return PromoteKnownVariable(parsed, knownVariableNames);
    }

    /// <summary>
    /// True for a bare opener typed to start an expression: "${", "{", or those closed with
    /// nothing inside ("${}", "{ }"). Such text activates the menu, it is no expression to act on.
    /// </summary>
    public static bool IsActivationOnlyBraceSyntax(string? expression)
    {
        // Leading and trailing spaces and one leading '$' are dropped before the brace test. For
        // example, " ${ } " reduces to "{ }" and counts, while "$" alone does not.
        var value = (expression ?? string.Empty).Trim();
        if (value.StartsWith("$", StringComparison.Ordinal))
        {
            value = value.Substring(1);
        }

        // TrimEnd removes every trailing '}', so "{}}" also counts as activation-only.
        return value.StartsWith("{", StringComparison.Ordinal) &&
               value.Substring(1).TrimEnd('}').Trim().Length == 0;
    }

    /// <summary>
    /// True when a closed expression names something the editor knows: a binding, data table, HL7
    /// or activity message reference, or a variable from the known names or the function catalog.
    /// </summary>
    public static bool IsKnownVariableExpression(string? expression, IReadOnlyList<string>? knownVariableNames)
    {
        var value = expression ?? string.Empty;
        var parsed = ParseExpression(value, 0, value.Length, knownVariableNames);
        // Offsets 0..Length mean the whole string must be one closed "${...}". Text around an
        // expression fails this test.
        if (!parsed.HasExpression || !parsed.HasClosingBrace)
        {
            return false;
        }

        // Binding, data table, HL7 and activity message kinds count as known from their syntax
        // alone. Unknown and None kinds return false here.
        if (parsed.Kind != TextVariableExpressionKind.Variable)
        {
            return parsed.Kind is TextVariableExpressionKind.Binding or TextVariableExpressionKind.DataTable
                or TextVariableExpressionKind.HL7 or TextVariableExpressionKind.ActivityMessage;
        }

        // A variable counts when its name, without any argument list, matches a trimmed known name
        // ignoring case, or when the function catalog resolves it.
        var name = GetVariableName(parsed);
        return (knownVariableNames ?? Array.Empty<string>()).Any(known =>
                   string.Equals(known?.Trim(), name, StringComparison.OrdinalIgnoreCase)) ||
               TextVariableFunctionCatalog.TryGetArgumentFunction(name, out _);
    }

    /// <summary>
    /// Finds a closed expression whose span [start, end) contains the cursor. It walks openers
    /// backward from the cursor and returns false as soon as an opener has no '}' after it, or a
    /// span ends before the cursor.
    /// </summary>
    public static bool TryParseClosedExpressionAtOffset(string? text, int offset, out TextVariableExpression expression)
    {
        var value = text ?? string.Empty;
        expression = TextVariableExpression.None(offset);

        if (value.Length == 0)
        {
            return false;
        }

        var cursorOffset = Math.Max(0, Math.Min(offset, value.Length));
        // Searching up to cursor + 1 lets an opener that starts exactly at the cursor be found. A
        // cursor placed just before "$" still selects that expression.
        var searchFrom = Math.Max(0, Math.Min(cursorOffset + 1, value.Length - 1));
        var expressionStart = value.LastIndexOf("${", searchFrom, StringComparison.Ordinal);

        while (expressionStart >= 0)
        {
            var bodyStart = expressionStart + 2;
            var closingBrace = value.IndexOf('}', bodyStart);

            if (closingBrace < 0)
            {
                return false;
            }

            var endOffset = closingBrace + 1;

            // A cursor just after the '}' (offset == endOffset) is not inside. Such a span neither
            // matches nor stops the walk, so earlier openers are still tried.
            if (cursorOffset >= expressionStart && cursorOffset < endOffset)
            {
                expression = ParseExpression(value.Substring(expressionStart, endOffset - expressionStart), expressionStart, endOffset);
                return expression.HasExpression && expression.HasClosingBrace;
            }

            // Spans found later in the walk start further left and end no later than this one, so
            // once a span ends before the cursor none can contain it.
            if (endOffset < cursorOffset)
            {
                return false;
            }

            // The next search range ends at expressionStart - 1, so the next opener lies wholly
            // before the current '$'. The guard at 0 avoids passing a negative start index to
            // LastIndexOf, which is out of range.
            expressionStart = expressionStart == 0
                ? -1
                : value.LastIndexOf("${", expressionStart - 1, StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>
    /// Promotion is applied only when a closed expression was found, so a false result leaves the
    /// None value from the plain overload.
    /// </summary>
    public static bool TryParseClosedExpressionAtOffset(
        string? text,
        int offset,
        IReadOnlyList<string>? knownVariableNames,
        out TextVariableExpression expression)
    {
        var found = TryParseClosedExpressionAtOffset(text, offset, out expression);

        if (found)
        {
            expression = PromoteKnownVariable(expression, knownVariableNames);
        }

        return found;
    }

    /// <summary>
    /// Classify marks any body containing whitespace as Unknown, so names such as "Patient Name"
    /// would never parse as variables. This method matches such closed bodies against the known
    /// names, either exactly or followed directly by ':'.
    /// </summary>
    private static TextVariableExpression PromoteKnownVariable(
        TextVariableExpression expression,
        IReadOnlyList<string>? knownVariableNames)
    {
        // Only unknown, closed expressions with a name list are changed; anything else is returned
        // as given.
        if (expression.Kind != TextVariableExpressionKind.Unknown ||
            !expression.HasClosingBrace ||
            knownVariableNames == null)
        {
            return expression;
        }

        var body = expression.Body ?? string.Empty;
        var trimmedBody = body.Trim();
        // Blank names are dropped and the rest trimmed and de-duplicated ignoring case. Sorting
        // longest first makes "Patient Name" win over "Patient" when both would match "Patient
        // Name:upper".
        var variableName = knownVariableNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(name => name.Length)
            .FirstOrDefault(name =>
                string.Equals(trimmedBody, name, StringComparison.OrdinalIgnoreCase) ||
                (trimmedBody.StartsWith(name, StringComparison.OrdinalIgnoreCase) &&
                 trimmedBody.Length > name.Length &&
                 trimmedBody[name.Length] == ':'));

        // No matching name leaves the Unknown expression unchanged.
        if (string.IsNullOrWhiteSpace(variableName))
        {
            return expression;
        }

        var normalizedVariableName = variableName.Trim();
        // The separator index is measured in the untrimmed body. For " Patient Name:upper " there
        // is 1 leading space and a 12-character name, so the ':' is at 13 and the formatter is
        // "upper".
        var leadingWhitespace = body.Length - body.TrimStart().Length;
        var hasFullFormatter = trimmedBody.Length > normalizedVariableName.Length &&
            trimmedBody[normalizedVariableName.Length] == ':';
        var formatterSeparatorIndexInBody = hasFullFormatter
            ? leadingWhitespace + normalizedVariableName.Length
            : -1;

        // A promoted variable has no argument list and no binding. Both separator indexes come
        // from the full body, so the cursor position plays no part here.
        return new TextVariableExpression
        {
            Kind = TextVariableExpressionKind.Variable,
            ExpressionStartOffset = expression.ExpressionStartOffset,
            EndOffset = expression.EndOffset,
            BodyStartOffset = expression.BodyStartOffset,
            Expression = expression.Expression,
            Body = expression.Body ?? string.Empty,
            BodyToCursor = expression.BodyToCursor,
            Target = normalizedVariableName,
            Formatter = hasFullFormatter
                ? trimmedBody.Substring(normalizedVariableName.Length + 1).Trim()
                : string.Empty,
            VariableName = normalizedVariableName,
            VariableArgumentText = string.Empty,
            VariableArguments = Array.Empty<TextVariableArgument>(),
            ActiveVariableArgumentIndex = -1,
            HasVariableArgumentList = false,
            HasClosedVariableArgumentList = false,
            FormatterSeparatorIndexInBody = hasFullFormatter
                ? formatterSeparatorIndexInBody
                : -1,
            FullFormatterSeparatorIndexInBody = hasFullFormatter
                ? formatterSeparatorIndexInBody
                : -1,
            HasClosingBrace = expression.HasClosingBrace
        };
    }

    /// <summary>
    /// Returns new expression text with the given formatter, or the original Expression when
    /// nothing can be applied.
    /// </summary>
    public static string ApplyFormatter(TextVariableExpression expression, string formatter)
    {
        // Bindings are rewritten through their own BindingExpression, and only when that binding
        // is valid and the formatter is not blank.
        if (expression.Kind == TextVariableExpressionKind.Binding)
        {
            var binding = expression.Binding;
            if (binding == null || !binding.IsValid || string.IsNullOrWhiteSpace(formatter))
            {
                return expression.Expression;
            }

            return binding.WithFormatter(formatter.Trim()).ToExpression();
        }

        // Only variable, data table, HL7 and activity message kinds are rebuilt here; Unknown and
        // None return the original text.
        if (!CanFormat(expression) || string.IsNullOrWhiteSpace(formatter))
        {
            return expression.Expression;
        }

        var body = expression.UnformattedBody;

        if (string.IsNullOrWhiteSpace(body))
        {
            return expression.Expression;
        }

        // The result is always closed with '}' and carries exactly one formatter after
        // UnformattedBody. UnformattedBody "Name" with formatter " upper " gives "${Name:upper}".
        return "${" + body + ":" + formatter.Trim() + "}";
    }

    /// <summary>
    /// Mirrors ApplyFormatter. When there is no formatter to drop, the original Expression is
    /// returned unchanged.
    /// </summary>
    public static string RemoveFormatter(TextVariableExpression expression)
    {
        if (expression.Kind == TextVariableExpressionKind.Binding)
        {
            var binding = expression.Binding;
            if (binding == null || !binding.IsValid || !binding.HasFormatter)
            {
                return expression.Expression;
            }

            return binding.WithoutFormatter().ToExpression();
        }

        // Non-binding kinds must be formattable and report a formatter; the result is "${" +
        // UnformattedBody + "}".
        if (!CanFormat(expression) || !expression.HasFormatter)
        {
            return expression.Expression;
        }

        var body = expression.UnformattedBody;

        return string.IsNullOrWhiteSpace(body)
            ? expression.Expression
            : "${" + body + "}";
    }

    /// <summary>
    /// Prefers the parsed VariableName. Otherwise it cuts Target at the first '(', so a Target of
    /// "Age(3)" gives "Age".
    /// </summary>
    public static string GetVariableName(TextVariableExpression expression)
    {
        if (!string.IsNullOrWhiteSpace(expression.VariableName))
        {
            return expression.VariableName.Trim();
        }

        var target = expression.Target;
        // Without a '(' the whole trimmed Target is the name.
        var argumentStart = target.IndexOf('(');

        if (argumentStart >= 0)
        {
            target = target.Substring(0, argumentStart);
        }

        return target.Trim();
    }

    /// <summary>
    /// Accepts null and succeeds only for the ActivityMessage kind. The id and direction are read
    /// again from Target, and both outputs are empty on failure.
    /// </summary>
    public static bool TryGetActivityMessageReference(
        TextVariableExpression? expression,
        out string settingId,
        out string direction)
    {
        settingId = string.Empty;
        direction = string.Empty;

        return expression != null &&
            expression.Kind == TextVariableExpressionKind.ActivityMessage &&
            TryParseActivityMessageTarget(expression.Target, out settingId, out direction);
    }

    /// <summary>
    /// Splits a DataTable: target into table path, field and value marker. All three outputs are
    /// empty on any failure.
    /// </summary>
    public static bool TryGetDataTableReference(
        TextVariableExpression? expression,
        out string dataTablePath,
        out string field,
        out string valueMarker)
    {
        dataTablePath = string.Empty;
        field = string.Empty;
        valueMarker = string.Empty;

        if (expression == null || expression.Kind != TextVariableExpressionKind.DataTable)
        {
            return false;
        }

        // Backslashes become '/', and outer spaces and slashes are removed. "DataTable:
        // Lookups\Codes ?.Value" becomes "Lookups/Codes ?.Value".
        var raw = TrimPrefix(expression.Target, DataTablePrefix)
            .Replace('\\', '/')
            .Trim()
            .Trim('/');

        // A marker may sit at the very end, as in "Codes.Value?", or before the field, which is
        // handled below.
        if (raw.EndsWith("?", StringComparison.Ordinal) || raw.EndsWith(">", StringComparison.Ordinal))
        {
            valueMarker = raw.Substring(raw.Length - 1);
            raw = raw.Substring(0, raw.Length - 1).TrimEnd();
        }

        // The first '.' separates table path from field, so "Lookups/Codes ?.Value" gives path
        // "Lookups/Codes ?" and field "Value".
        var tableSeparator = raw.IndexOf('.');
        var rawTablePath = tableSeparator >= 0 ? raw.Substring(0, tableSeparator).Trim() : raw;
        field = tableSeparator >= 0 ? raw.Substring(tableSeparator + 1).Trim() : string.Empty;

        // A marker just before the field is taken from the path, turning "Lookups/Codes ?" into
        // "Lookups/Codes" with marker "?". When markers are present in both places, this one is
        // the one kept.
        if (rawTablePath.EndsWith("?", StringComparison.Ordinal) ||
            rawTablePath.EndsWith(">", StringComparison.Ordinal))
        {
            valueMarker = rawTablePath.Substring(rawTablePath.Length - 1);
            rawTablePath = rawTablePath.Substring(0, rawTablePath.Length - 1).TrimEnd();
        }

        // An empty table path, as in "DataTable:.Value", clears the field and marker as well and
        // returns false.
        if (string.IsNullOrWhiteSpace(rawTablePath))
        {
            field = string.Empty;
            valueMarker = string.Empty;
            return false;
        }

        dataTablePath = rawTablePath;
        return true;
    }

    /// <summary>
    /// Sets or clears the '?' or '&gt;' value marker of a data table expression and returns the new
    /// full expression text. Any other marker string, including empty, only removes the existing
    /// one.
    /// </summary>
    public static string ApplyDataTableValueMarker(TextVariableExpression expression, string valueMarker)
    {
        if (expression == null ||
            expression.Kind != TextVariableExpressionKind.DataTable ||
            !TryGetDataTableReference(expression, out _, out _, out _))
        {
            return expression?.Expression ?? string.Empty;
        }

        // Anything other than "?" or ">" becomes the empty marker, which means remove.
        var marker = valueMarker == "?" || valueMarker == ">"
            ? valueMarker
            : string.Empty;

        // Only the value before the formatter colon is edited, so a formatter such as ":upper" is
        // carried over untouched.
        var body = expression.Body ?? string.Empty;
        var valueEnd = expression.HasFullFormatter
            ? expression.FullFormatterSeparatorIndexInBody
            : body.Length;

        // The prefix is searched ignoring case and must end no later than the value end; otherwise
        // the original text is returned.
        var dataTablePrefixIndex = body.IndexOf(DataTablePrefix, StringComparison.OrdinalIgnoreCase);

        if (dataTablePrefixIndex < 0 || dataTablePrefixIndex + DataTablePrefix.Length > valueEnd)
        {
            return expression.Expression;
        }

        var valueStart = dataTablePrefixIndex + DataTablePrefix.Length;
        var rawValue = body.Substring(valueStart, valueEnd - valueStart);
        // The existing marker is located in the untrimmed value and removed by position, so
        // whitespace around it stays in place.
        var existingMarkerIndex = FindDataTableValueMarkerIndex(rawValue);

        if (existingMarkerIndex >= 0)
        {
            rawValue = rawValue.Remove(existingMarkerIndex, 1);
        }

        // The new marker goes right after the table path, before the first '.' and before any
        // spaces ahead of it, or at the end when there is no field.
        if (marker.Length > 0)
        {
            var fieldSeparatorIndex = rawValue.IndexOf('.');
            var insertAt = fieldSeparatorIndex >= 0
                ? fieldSeparatorIndex
                : rawValue.Length;

            // Walks back over spaces so that "Codes .Value" becomes "Codes> .Value" and not "Codes
            // >.Value".
            while (insertAt > 0 && char.IsWhiteSpace(rawValue[insertAt - 1]))
            {
                insertAt--;
            }

            rawValue = rawValue.Insert(insertAt, marker);
        }

        // Example: the body "DataTable:Codes.Value:upper" has its formatter colon at 21 and the
        // value at 10..21. Marker ">" makes the value "Codes>.Value" and the body
        // "DataTable:Codes>.Value:upper".
        var updatedBody = body.Substring(0, valueStart) + rawValue + body.Substring(valueEnd);
        // This holds the body's position inside Expression, 2 for a normal "${" opener. The
        // updated body is spliced in at that position so the text around it is kept.
        var belongsToFullExpression = expression.BodyStartOffset - expression.ExpressionStartOffset;

        // The splice is used only when the old body fits inside Expression at that position.
        if (belongsToFullExpression >= 0 &&
            belongsToFullExpression + body.Length <= expression.Expression.Length)
        {
            return expression.Expression.Substring(0, belongsToFullExpression) +
                   updatedBody +
                   expression.Expression.Substring(belongsToFullExpression + body.Length);
        }

        // Otherwise the text is rebuilt from "${", adding "}" only when the expression was closed.
        return "${" + updatedBody + (expression.HasClosingBrace ? "}" : string.Empty);
    }

    /// <summary>
    /// Accepts data table references whose path is "HL7/" (any case) followed by more path. It
    /// returns the path with its prefix spelled "HL7/" and no slashes around the rest.
    /// </summary>
    public static bool TryGetLegacyHl7DataTableReference(
        TextVariableExpression expression,
        out string dataTablePath,
        out string field,
        out string valueMarker)
    {
        if (!TryGetDataTableReference(expression, out dataTablePath, out field, out valueMarker) ||
            !dataTablePath.StartsWith("HL7/", StringComparison.OrdinalIgnoreCase) ||
            dataTablePath.Length <= "HL7/".Length)
        {
            dataTablePath = string.Empty;
            field = string.Empty;
            valueMarker = string.Empty;
            return false;
        }

        // "hl7/ADT" becomes "HL7/ADT"; the final length check requires something to remain after
        // the prefix.
        dataTablePath = "HL7/" + dataTablePath.Substring("HL7/".Length).Trim('/');
        return dataTablePath.Length > "HL7/".Length;
    }

    /// <summary>
    /// Same as the two-argument overload with no known names, so names containing spaces are not
    /// promoted.
    /// </summary>
    public static IReadOnlyList<TextVariableDisplayToken> GetDisplayTokens(string? text)
    {
        return GetDisplayTokens(text, null);
    }

    /// <summary>
    /// Scans left to right for closed expressions and returns a token for each recognised one.
    /// Unknown kinds and expressions with a blank label produce no token.
    /// </summary>
    public static IReadOnlyList<TextVariableDisplayToken> GetDisplayTokens(
        string? text,
        IReadOnlyList<string>? knownVariableNames)
    {
        var value = text ?? string.Empty;

        if (value.Length == 0)
        {
            return Array.Empty<TextVariableDisplayToken>();
        }

        var tokens = new List<TextVariableDisplayToken>();
        var searchFrom = 0;

        while (searchFrom < value.Length)
        {
            // Each "${" is paired with the first '}' after it. Scanning resumes after that brace,
            // so an opener inside an earlier span is never considered on its own.
            var start = value.IndexOf("${", searchFrom, StringComparison.Ordinal);

            if (start < 0)
            {
                break;
            }

            var bodyStart = start + 2;
            var closingBrace = value.IndexOf('}', bodyStart);

            // An unclosed opener ends the scan: in "a ${x} b ${y" only "${x}" yields a token.
            if (closingBrace < 0)
            {
                break;
            }

            var end = closingBrace + 1;
            var expression = ParseExpression(
                value.Substring(start, end - start),
                start,
                end,
                knownVariableNames);
            var token = CreateDisplayToken(expression);

            if (token != null)
            {
                tokens.Add(token);
            }

            // Offsets in each token are absolute positions in the text, passed into
            // ParseExpression as start and end.
            searchFrom = end;
        }

        return tokens;
    }

    /// <summary>
    /// Holds the name and argument details parsed from a variable target. The constructor turns
    /// null strings and lists into empty values.
    /// </summary>
    private readonly struct VariableParseResult
    {
        public VariableParseResult(
            string name,
            string argumentText,
            IReadOnlyList<TextVariableArgument> arguments,
            int activeArgumentIndex,
            bool hasArgumentList,
            bool hasClosedArgumentList)
        {
            Name = name ?? string.Empty;
            ArgumentText = argumentText ?? string.Empty;
            Arguments = arguments ?? Array.Empty<TextVariableArgument>();
            ActiveArgumentIndex = activeArgumentIndex;
            HasArgumentList = hasArgumentList;
            HasClosedArgumentList = hasClosedArgumentList;
        }

        /// <summary>
        /// Empty uses -1 as the active argument index and reports no argument list.
        /// </summary>
        public static VariableParseResult Empty =>
            new(string.Empty, string.Empty, Array.Empty<TextVariableArgument>(), -1, false, false);

        public string Name { get; }

        public string ArgumentText { get; }

        public IReadOnlyList<TextVariableArgument> Arguments { get; }

        public int ActiveArgumentIndex { get; }

        public bool HasArgumentList { get; }

        public bool HasClosedArgumentList { get; }
    }

    /// <summary>
    /// Builds every parsed expression. It classifies the text, splits target from formatter and
    /// parses variable arguments. Kind, target and formatter come from the text before the cursor,
    /// while the full separator index and the argument list come from the whole body.
    /// </summary>
    private static TextVariableExpression Create(
        int expressionStartOffset,
        int endOffset,
        int bodyStartOffset,
        string expression,
        string body,
        string bodyToCursor,
        bool hasClosingBrace)
    {
        var safeBodyToCursor = bodyToCursor ?? string.Empty;
        var safeBody = body ?? string.Empty;
        // The binding parser sees the whole raw expression, braces included, and takes precedence
        // over Classify.
        BindingExpression? binding = BindingExpressionParser.TryParse(expression, out var parsedBinding)
            ? parsedBinding
            : null;
        // Classify sees only the text before the cursor, so while "${Data" is being typed the kind
        // is still Variable.
        var kind = binding != null
            ? TextVariableExpressionKind.Binding
            : Classify(safeBodyToCursor);
        // When Classify says Binding but the binding parser rejected the text, binding is null.
        // Both separators then stay -1 and the target is all the text before the cursor.
        var fullFormatterSeparatorIndex = kind == TextVariableExpressionKind.Binding
            ? GetBindingFormatterSeparatorIndex(safeBody, binding)
            : GetFormatterSeparatorIndex(safeBody, kind);
        // For bindings the formatter counts as active only once the cursor has passed its colon;
        // other kinds search bodyToCursor directly.
        var formatterSeparatorIndex = kind == TextVariableExpressionKind.Binding
            ? GetActiveBindingFormatterSeparatorIndex(safeBodyToCursor, fullFormatterSeparatorIndex)
            : GetFormatterSeparatorIndex(safeBodyToCursor, kind);
        // The target stops at the active colon. With the cursor in "Name:up", the target is "Name"
        // and the formatter "up".
        var targetRaw = formatterSeparatorIndex >= 0
            ? safeBodyToCursor.Substring(0, formatterSeparatorIndex)
            : safeBodyToCursor;
        var fullTargetRaw = fullFormatterSeparatorIndex >= 0
            ? safeBody.Substring(0, fullFormatterSeparatorIndex)
            : safeBody;
        var target = formatterSeparatorIndex >= 0
            ? targetRaw.Trim()
            : targetRaw.Trim();
        var formatter = formatterSeparatorIndex >= 0
            ? safeBodyToCursor.Substring(formatterSeparatorIndex + 1).Trim()
            : string.Empty;

        // The absolute cursor position is the body start plus the text before the cursor, 5 + 4 =
        // 9 in the "Hi ${Name:upper}" example.
        var cursorOffset = Math.Max(0, bodyStartOffset) + safeBodyToCursor.Length;

        // Only variables get argument parsing. The full target is used so arguments past the
        // cursor are included, and cursorOffset selects the active one.
        var variableParse = kind == TextVariableExpressionKind.Variable
            ? ParseVariableTarget(fullTargetRaw, Math.Max(0, bodyStartOffset), cursorOffset)
            : VariableParseResult.Empty;

        return new TextVariableExpression
        {
            Kind = kind,
            ExpressionStartOffset = Math.Max(0, expressionStartOffset),
            EndOffset = Math.Max(expressionStartOffset, endOffset),
            BodyStartOffset = Math.Max(0, bodyStartOffset),
            Expression = expression ?? string.Empty,
            Body = body ?? string.Empty,
            BodyToCursor = safeBodyToCursor,
            Target = target,
            Formatter = formatter,
            Binding = binding,
            VariableName = variableParse.Name,
            VariableArgumentText = variableParse.ArgumentText,
            VariableArguments = variableParse.Arguments,
            ActiveVariableArgumentIndex = variableParse.ActiveArgumentIndex,
            HasVariableArgumentList = variableParse.HasArgumentList,
            HasClosedVariableArgumentList = variableParse.HasClosedArgumentList,
            FormatterSeparatorIndexInBody = formatterSeparatorIndex,
            FullFormatterSeparatorIndexInBody = fullFormatterSeparatorIndex,
            HasClosingBrace = hasClosingBrace
        };
    }

    /// <summary>
    /// Splits "Name(args)" into the name, the raw argument text and argument entries with absolute
    /// offsets, and finds which argument holds activeOffset.
    /// </summary>
    private static VariableParseResult ParseVariableTarget(string targetRaw, int bodyStartOffset, int activeOffset)
    {
        var value = targetRaw ?? string.Empty;
        var trimmed = value.Trim();

        if (trimmed.Length == 0)
        {
            return VariableParseResult.Empty;
        }

        var leadingWhitespace = CountLeadingWhitespace(value);
        var argumentStart = trimmed.IndexOf('(');

        // No '(' or a '(' as the first character means no argument list; the whole trimmed text is
        // the name.
        if (argumentStart <= 0)
        {
            return new VariableParseResult(
                trimmed,
                string.Empty,
                Array.Empty<TextVariableArgument>(),
                -1,
                false,
                false);
        }

        var variableName = trimmed.Substring(0, argumentStart).Trim();
        // The last ')' closes the list. Without one after '(', the arguments run to the end of the
        // target and the list counts as open.
        var closingArgument = trimmed.LastIndexOf(')');
        var hasClosedArgumentList = closingArgument > argumentStart;
        var argumentEndExclusive = hasClosedArgumentList ? closingArgument : trimmed.Length;
        var argumentText = trimmed.Substring(argumentStart + 1, Math.Max(0, argumentEndExclusive - argumentStart - 1));
        // Absolute offset of the first character after '('. For " Fn(a, b)" at body offset 10,
        // this is 10 + 1 + 2 + 1 = 14, and the argument text is "a, b".
        var argumentListStartOffset =
            bodyStartOffset + leadingWhitespace + argumentStart + 1;
        var arguments = ParseVariableArguments(argumentText, argumentListStartOffset);
        var activeArgumentIndex = GetActiveVariableArgumentIndex(
            arguments,
            activeOffset,
            argumentListStartOffset,
            argumentText.Length);

        return new VariableParseResult(
            variableName,
            argumentText,
            arguments,
            activeArgumentIndex,
            true,
            hasClosedArgumentList);
    }

    /// <summary>
    /// Splits argument text on every comma, with no quoting or nesting. Each value is trimmed, and
    /// each offset is absolute and excludes the trimmed spaces.
    /// </summary>
    private static IReadOnlyList<TextVariableArgument> ParseVariableArguments(string argumentText, int argumentStartOffset)
    {
        var text = argumentText ?? string.Empty;

        // Empty text such as "()" still gives one empty argument at the list start, so a cursor
        // there has argument 0.
        if (text.Length == 0)
        {
            return new[]
            {
                new TextVariableArgument
                {
                    Index = 0,
                    StartOffset = argumentStartOffset,
                    EndOffset = argumentStartOffset
                }
            };
        }

        var arguments = new List<TextVariableArgument>();
        var tokenStart = 0;
        var index = 0;

        // Running to i == Length closes the last piece. A trailing comma therefore gives a final
        // empty argument, and "a, b" at offset 14 gives "a" at 14..15 and "b" at 17..18.
        for (var i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && text[i] != ',')
            {
                continue;
            }

            var rawEnd = i;
            var rawStart = tokenStart;

            // A piece made only of spaces ends up as an empty value at the position after those
            // spaces.
            while (rawStart < rawEnd && char.IsWhiteSpace(text[rawStart]))
            {
                rawStart++;
            }

            var rawTextEnd = rawEnd;

            while (rawTextEnd > rawStart && char.IsWhiteSpace(text[rawTextEnd - 1]))
            {
                rawTextEnd--;
            }

            arguments.Add(new TextVariableArgument
            {
                Index = index,
                Value = text.Substring(rawStart, rawTextEnd - rawStart),
                StartOffset = argumentStartOffset + rawStart,
                EndOffset = argumentStartOffset + rawTextEnd
            });

            index++;
            // The next piece begins after the comma; indexes count up from 0 in text order.
            tokenStart = i + 1;
        }

        return arguments;
    }

    /// <summary>
    /// Returns the argument index that the cursor is in, or -1 when the cursor lies outside the
    /// argument text. The end of that text counts as inside.
    /// </summary>
    private static int GetActiveVariableArgumentIndex(
        IReadOnlyList<TextVariableArgument> arguments,
        int activeOffset,
        int argumentStartOffset,
        int argumentTextLength)
    {
        // The upper bound is inclusive, so a cursor just before ')' is still within the list.
        if (arguments.Count == 0 ||
            activeOffset < argumentStartOffset ||
            activeOffset > argumentStartOffset + argumentTextLength)
        {
            return -1;
        }

        for (var i = 0; i < arguments.Count; i++)
        {
            if (arguments[i].ContainsOffset(activeOffset))
            {
                return i;
            }
        }

        // A cursor that no argument's ContainsOffset claims, such as a space just after a comma,
        // falls back to the last argument.
        return arguments.Count - 1;
    }

    private static int CountLeadingWhitespace(string value)
    {
        var index = 0;

        while (index < value.Length && char.IsWhiteSpace(value[index]))
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// Picks a kind from the body text, with leading spaces ignored. Order matters: the activity
    /// message test must run before the whitespace test, because "&lt;id&gt; outbound" contains a
    /// space.
    /// </summary>
    private static TextVariableExpressionKind Classify(string body)
    {
        var normalizedBody = (body ?? string.Empty).TrimStart();

        // "Binding", "Binding:..." and "Binding[...]" match, but "BindingSource" does not and
        // falls through to Variable.
        if (normalizedBody.StartsWith(BindingToken, StringComparison.OrdinalIgnoreCase) &&
            (normalizedBody.Length == BindingToken.Length ||
             normalizedBody[BindingToken.Length] == ':' ||
             normalizedBody[BindingToken.Length] == '['))
        {
            return TextVariableExpressionKind.Binding;
        }

        if (normalizedBody.StartsWith(DataTablePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return TextVariableExpressionKind.DataTable;
        }

        if (normalizedBody.StartsWith(Hl7Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return TextVariableExpressionKind.HL7;
        }

        // A GUID, optionally followed by a direction and a formatter, marks an activity message.
        if (TryParseActivityMessageTarget(normalizedBody, out _, out _))
        {
            return TextVariableExpressionKind.ActivityMessage;
        }

        if (normalizedBody.Length == 0)
        {
            return TextVariableExpressionKind.Unknown;
        }

        // Any whitespace, including trailing spaces as in "Name ", makes the body Unknown;
        // PromoteKnownVariable can still turn it into a variable when a known name matches.
        if (!normalizedBody.Any(char.IsWhiteSpace))
        {
            return TextVariableExpressionKind.Variable;
        }

        return TextVariableExpressionKind.Unknown;
    }

    /// <summary>
    /// Finds the colon that starts the formatter. For prefixed kinds, the prefix's own colon is
    /// skipped and the next one is used, so "HL7:PID.5:upper" gives 9. Variables and activity
    /// messages use the first colon, and other kinds return -1.
    /// </summary>
    private static int GetFormatterSeparatorIndex(string body, TextVariableExpressionKind kind)
    {
        var normalizedBody = body ?? string.Empty;

        return kind switch
        {
            TextVariableExpressionKind.Binding => GetFormatterColonIndexAfterPrefix(normalizedBody, BindingPrefix, useFirstFormatterColon: true),
            TextVariableExpressionKind.DataTable => GetFormatterColonIndexAfterPrefix(normalizedBody, DataTablePrefix, useFirstFormatterColon: true),
            TextVariableExpressionKind.HL7 => GetFormatterColonIndexAfterPrefix(normalizedBody, Hl7Prefix, useFirstFormatterColon: true),
            TextVariableExpressionKind.Variable => normalizedBody.IndexOf(':'),
            TextVariableExpressionKind.ActivityMessage => normalizedBody.IndexOf(':'),
            _ => -1
        };
    }

    /// <summary>
    /// The separator is the character just before the binding's formatter text at the end of the
    /// body. An 18-character body with a 5-character formatter gives index 12. The result is -1
    /// unless that character is ':'.
    /// </summary>
    private static int GetBindingFormatterSeparatorIndex(string body, BindingExpression? binding)
    {
        if (binding == null || !binding.HasFormatter)
        {
            return -1;
        }

        var separatorIndex = body.Length - binding.FormatterText.Length - 1;

        if (separatorIndex < 0 || separatorIndex >= body.Length || body[separatorIndex] != ':')
        {
            return -1;
        }

        return separatorIndex;
    }

    /// <summary>
    /// The formatter is treated as active only when the text before the cursor extends past the
    /// colon.
    /// </summary>
    private static int GetActiveBindingFormatterSeparatorIndex(string activeBody, int fullFormatterSeparatorIndex)
    {
        if (fullFormatterSeparatorIndex < 0 || activeBody.Length <= fullFormatterSeparatorIndex)
        {
            return -1;
        }

        return fullFormatterSeparatorIndex;
    }

    /// <summary>
    /// Returns the index of a colon after the case-insensitive prefix, or -1 when the prefix or
    /// such a colon is missing.
    /// </summary>
    private static int GetFormatterColonIndexAfterPrefix(
        string value,
        string prefix,
        bool useFirstFormatterColon = false)
    {
        var index = value.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);

        if (index < 0)
        {
            return -1;
        }

        var prefixEnd = index + prefix.Length;
        // With useFirstFormatterColon false, the last colon in the whole value is used, and it
        // still has to come after the prefix.
        var formatterColon = useFirstFormatterColon
            ? value.IndexOf(':', prefixEnd)
            : value.LastIndexOf(':');

        return formatterColon >= prefixEnd
            ? formatterColon
            : -1;
    }

    /// <summary>
    /// These kinds have their formatter edited by text splicing; bindings are handled through their
    /// BindingExpression before this check is reached.
    /// </summary>
    private static bool CanFormat(TextVariableExpression expression)
    {
        return expression.Kind == TextVariableExpressionKind.Variable ||
               expression.Kind == TextVariableExpressionKind.DataTable ||
               expression.Kind == TextVariableExpressionKind.HL7 ||
               expression.Kind == TextVariableExpressionKind.ActivityMessage;
    }

    /// <summary>
    /// Returns null, despite the non-nullable type, when no token should be shown; GetDisplayTokens
    /// skips those.
    /// </summary>
    private static TextVariableDisplayToken CreateDisplayToken(TextVariableExpression expression)
    {
        if (!expression.HasClosingBrace ||
            !expression.HasExpression ||
            expression.Kind == TextVariableExpressionKind.None ||
            expression.Kind == TextVariableExpressionKind.Unknown)
        {
            // Open, empty, None and Unknown expressions get no token.
            return null!;
        }

        var badge = GetBadge(expression.Kind);
        var label = GetDisplayLabel(expression);

        if (string.IsNullOrWhiteSpace(label))
        {
            return null!;
        }

        return new TextVariableDisplayToken
        {
            Kind = expression.Kind,
            StartOffset = expression.ExpressionStartOffset,
            EndOffset = expression.EndOffset,
            Expression = expression.Expression,
            Badge = badge,
            Label = label,
            SecondaryLabel = GetSecondaryDisplayLabel(expression),
            Formatter = expression.Formatter,
            Detail = BuildDetail(expression, label)
        };
    }

    /// <summary>
    /// Short badge text per kind; other kinds get an empty badge.
    /// </summary>
    private static string GetBadge(TextVariableExpressionKind kind)
    {
        return kind switch
        {
            TextVariableExpressionKind.Variable => "V",
            TextVariableExpressionKind.Binding => "B",
            TextVariableExpressionKind.DataTable => "DT",
            TextVariableExpressionKind.HL7 => "HL7",
            TextVariableExpressionKind.ActivityMessage => "AM",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Variables show their name and data table or HL7 references show a lookup label. Activity
    /// messages always show the same fixed text.
    /// </summary>
    private static string GetDisplayLabel(TextVariableExpression expression)
    {
        return expression.Kind switch
        {
            TextVariableExpressionKind.Variable => GetVariableName(expression),
            TextVariableExpressionKind.Binding => GetBindingDisplayLabel(expression),
            TextVariableExpressionKind.DataTable => GetLookupLabel(TrimPrefix(expression.Target, DataTablePrefix)),
            TextVariableExpressionKind.HL7 => GetLookupLabel(TrimPrefix(expression.Target, Hl7Prefix)),
            TextVariableExpressionKind.ActivityMessage => "Activity Message",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Gives "Outbound Message" only for the outbound direction and "Inbound Message" for other
    /// parsed directions. Kinds that are not activity messages get no secondary label.
    /// </summary>
    private static string GetSecondaryDisplayLabel(TextVariableExpression expression)
    {
        return TryGetActivityMessageReference(expression, out _, out var direction)
            ? string.Equals(direction, "outbound", StringComparison.OrdinalIgnoreCase)
                ? "Outbound Message"
                : "Inbound Message"
            : string.Empty;
    }

    /// <summary>
    /// The prefix is matched ignoring case, and the result is trimmed whether or not the prefix was
    /// present.
    /// </summary>
    private static string TrimPrefix(string value, string prefix)
    {
        var normalized = value ?? string.Empty;

        return normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? normalized.Substring(prefix.Length).Trim()
            : normalized.Trim();
    }

    /// <summary>
    /// Shortens a lookup to its last path segment plus field. "Lookups/Codes?.Value" loses its
    /// marker, splits at the last '.', and gives "Codes.Value".
    /// </summary>
    private static string GetLookupLabel(string value)
    {
        var valueWithoutMarker = TrimValueMarker(value);
        var fieldSeparator = valueWithoutMarker.LastIndexOf('.');

        if (fieldSeparator >= 0)
        {
            var tablePath = valueWithoutMarker.Substring(0, fieldSeparator);
            var field = valueWithoutMarker.Substring(fieldSeparator + 1);
            var tableLabel = GetFinalPathSegment(tablePath);

            return string.IsNullOrWhiteSpace(field)
                ? tableLabel
                : $"{tableLabel}.{field.Trim()}";
        }

        return GetFinalPathSegment(valueWithoutMarker);
    }

    /// <summary>
    /// Removes one '?' or '&gt;' marker, either at the end or just before the last '.', and keeps
    /// the field text.
    /// </summary>
    private static string TrimValueMarker(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();

        // "Codes.Value>" becomes "Codes.Value".
        if (trimmed.EndsWith("?", StringComparison.Ordinal) ||
            trimmed.EndsWith(">", StringComparison.Ordinal))
        {
            return trimmed.Substring(0, trimmed.Length - 1).TrimEnd();
        }

        // A '.' at position 0 or missing means there is no table part that could carry a marker.
        var fieldSeparator = trimmed.LastIndexOf('.');

        if (fieldSeparator <= 0)
        {
            return trimmed;
        }

        var beforeField = trimmed.Substring(0, fieldSeparator).TrimEnd();

        if (!beforeField.EndsWith("?", StringComparison.Ordinal) &&
            !beforeField.EndsWith(">", StringComparison.Ordinal))
        {
            return trimmed;
        }

        return beforeField.Substring(0, beforeField.Length - 1).TrimEnd() +
               trimmed.Substring(fieldSeparator);
    }

    /// <summary>
    /// Returns the position of the marker in the raw value, or -1. A marker at the end, ignoring
    /// trailing spaces, is checked first, and then one just before the first '.'.
    /// </summary>
    private static int FindDataTableValueMarkerIndex(string value)
    {
        var raw = value ?? string.Empty;
        var tail = raw.Length;

        while (tail > 0 && char.IsWhiteSpace(raw[tail - 1]))
        {
            tail--;
        }

        if (tail > 0 && IsDataTableValueMarker(raw[tail - 1]))
        {
            return tail - 1;
        }

        // This uses the first '.', matching the field split in TryGetDataTableReference, while
        // TrimValueMarker uses the last.
        var fieldSeparator = raw.IndexOf('.');

        if (fieldSeparator <= 0)
        {
            return -1;
        }

        var index = fieldSeparator;

        while (index > 0 && char.IsWhiteSpace(raw[index - 1]))
        {
            index--;
        }

        return index > 0 && IsDataTableValueMarker(raw[index - 1])
            ? index - 1
            : -1;
    }

    private static bool IsDataTableValueMarker(char value)
    {
        return value == '>' || value == '?';
    }

    /// <summary>
    /// Gives the text after the last '/' or '\' once any marker is removed. A trailing separator or
    /// no separator returns the whole trimmed text, so "Lookups/" stays "Lookups/".
    /// </summary>
    private static string GetFinalPathSegment(string value)
    {
        var normalized = TrimValueMarker(value);

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // Both slash kinds are checked because this also runs on raw binding paths and HL7 targets
        // that were never normalised.
        var separatorIndex = Math.Max(normalized.LastIndexOf('/'), normalized.LastIndexOf('\\'));

        if (separatorIndex < 0 || separatorIndex + 1 >= normalized.Length)
        {
            return normalized.Trim();
        }

        return normalized.Substring(separatorIndex + 1).Trim();
    }

    /// <summary>
    /// Produces the longer form of the reference, without its marker. The result is empty when it
    /// would only repeat the label, ignoring case, so "DataTable:Codes" gives label "Codes" and no
    /// detail. Variables never get a detail.
    /// </summary>
    private static string BuildDetail(TextVariableExpression expression, string label)
    {
        var detail = expression.Kind switch
        {
            TextVariableExpressionKind.Binding => GetBindingDisplayDetail(expression),
            TextVariableExpressionKind.DataTable => TrimPrefix(expression.Target, DataTablePrefix),
            TextVariableExpressionKind.HL7 => TrimPrefix(expression.Target, Hl7Prefix),
            TextVariableExpressionKind.ActivityMessage => expression.Target,
            _ => string.Empty
        };

        // The marker is removed so that it alone cannot make the detail differ from the label.
        detail = TrimValueMarker(detail);

        return string.Equals(detail, label, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : detail;
    }

    /// <summary>
    /// Uses the last segment of the binding path. Without a path it falls back to the trimmed raw
    /// body, then to the whole Expression.
    /// </summary>
    private static string GetBindingDisplayLabel(TextVariableExpression expression)
    {
        var path = expression.Binding?.Path ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(path))
        {
            return GetFinalPathSegment(path);
        }

        // When Binding is null, the expression's own Body stands in for the raw body.
        var rawBody = expression.Binding?.RawBody ?? expression.Body;

        return string.IsNullOrWhiteSpace(rawBody)
            ? expression.Expression
            : rawBody.Trim();
    }

    /// <summary>
    /// Shows the full binding path, or the trimmed raw body when there is no path.
    /// </summary>
    private static string GetBindingDisplayDetail(TextVariableExpression expression)
    {
        var path = expression.Binding?.Path ?? string.Empty;

        return string.IsNullOrWhiteSpace(path)
            ? (expression.Binding?.RawBody ?? expression.Body).Trim()
            : path;
    }

    /// <summary>
    /// Accepts "&lt;GUID&gt;", "&lt;GUID&gt; inbound|outbound|0|1", each optionally followed by
    /// ":formatter". The direction is returned in lower case, and anything else after the GUID
    /// fails.
    /// </summary>
    private static bool TryParseActivityMessageTarget(
        string value,
        out string settingId,
        out string direction)
    {
        settingId = string.Empty;
        direction = string.Empty;

        var normalized = (value ?? string.Empty).Trim();
        // Everything from the first ':' is treated as a formatter and ignored.
        var formatterIndex = normalized.IndexOf(':');

        if (formatterIndex >= 0)
        {
            normalized = normalized.Substring(0, formatterIndex).TrimEnd();
        }

        if (normalized.Length == 0)
        {
            return false;
        }

        // The first whitespace character separates the id from the direction text.
        var boundaryIndex = -1;

        for (var i = 0; i < normalized.Length; i++)
        {
            if (char.IsWhiteSpace(normalized[i]))
            {
                boundaryIndex = i;
                break;
            }
        }

        // The id must parse with Guid.TryParse; a failed parse leaves both outputs empty.
        if (!Guid.TryParse(boundaryIndex >= 0 ? normalized.Substring(0, boundaryIndex) : normalized, out var parsedSettingId))
        {
            return false;
        }

        var directionText = boundaryIndex >= 0 ? normalized.Substring(boundaryIndex).Trim() : string.Empty;

        // A missing direction defaults to inbound; "0" and "1" are accepted as numeric forms.
        if (directionText.Length == 0 ||
            string.Equals(directionText, "inbound", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(directionText, "0", StringComparison.Ordinal))
        {
            direction = "inbound";
        }
        else if (string.Equals(directionText, "outbound", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(directionText, "1", StringComparison.Ordinal))
        {
            direction = "outbound";
        }
        else
        {
            return false;
        }

        // Re-formatting in the "D" form (lower-case hex with hyphens) lets ids written in other
        // accepted spellings compare equal.
        settingId = parsedSettingId.ToString("D");
        return true;
    }
}
