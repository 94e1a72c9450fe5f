/*
 * Finds `${...}` expressions in a plain text snapshot and turns each one that passes the atomic
 * checks into a token. Each token carries its range, kind, variable arguments, a formatter chain
 * split into buckets, a resolution state and display data. The other public methods take such a
 * token, re-parse its `SerializedText`, and then do one of three things: decide which editor chips
 * a profile may show, validate an argument value, or rebuild the serialized expression with a
 * changed Data Table row marker or formatter set. The only shared state is two read-only,
 * case-insensitive sets of formatter names. Callers should feed the mutation methods tokens
 * produced by `Parse`, since those methods trust the token's range and formatter indexes.
 */
using System.Collections.Frozen;
using System.Globalization;
using DravaZo.WorkflowExpressions;

namespace MessageEditor;

/// <summary>Pure, DOM-free parsing and validation for the editor's <c>${...}</c> token kernel.</summary>
public static class TextExpressionSemanticKernel
{
    /// <summary>
    /// Case-insensitive set of names that `GetKnownFormatterBucket` places in the Encoding bucket.
    /// For ActivityMessage tokens, only formatters in this bucket get chips in `CreateActionLine`.
    /// </summary>
    private static readonly FrozenSet<string> EncodingFormatters =
        new[] { "HL7Encode", "HL7QuotesEncode", "XMLEncode", "CSVEncode", "JSONEncode", "Base64Encode", "URLEncode", "HL7Decode", "HL7QuotesDecode", "XMLDecode", "Base64Decode", "URLDecode" }
        .ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive set of names that `GetKnownFormatterBucket` places in the TextAndName
    /// bucket.
    /// </summary>
    private static readonly FrozenSet<string> TextFormatters =
        new[] { "LowerCase", "UpperCase", "TitleCase", "McNameCase" }
        .ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parses every well-formed, atomic expression token in a text snapshot. Unknown or mixed-literal
    /// expressions are deliberately not returned as tokens; callers should leave them as editable text.
    /// </summary>
    public static TextExpressionDocument Parse(string text, IReadOnlyList<string>? knownVariableNames = null)
    {
        // A null input is treated like an empty one, so the result always has non-null text and an
        // empty token list for both.
        string safeText = text ?? string.Empty;
        if (safeText.Length == 0)
        {
            return new TextExpressionDocument(safeText, []);
        }

        List<TextExpressionToken> tokens = [];
        int searchIndex = 0;
        while (searchIndex < safeText.Length)
        {
            // The search is ordinal, so only the literal characters `$` and `{` start a candidate;
            // a lone `{` or `$` is ignored.
            int expressionStart = safeText.IndexOf("${", searchIndex, StringComparison.Ordinal);
            if (expressionStart < 0)
            {
                break;
            }

            int bodyStart = expressionStart + 2;
            // The closing brace is searched from the body start, skipping braces inside
            // parentheses; for "a ${x(}) } b" the body is "x(}) " and the brace found is the last
            // one.
            int closeBrace = FindClosingExpressionBrace(safeText, bodyStart);
            if (closeBrace < 0)
            {
                // With no closing brace after this "${", a later "${" can still close, since its
                // scan starts again outside any parentheses, so the search resumes after this one.
                searchIndex = bodyStart;
                continue;
            }

            // The body excludes both the `${` opener and the closing brace; the expression span is
            // expressionStart up to and including closeBrace.
            string bodyText = safeText[bodyStart..closeBrace];
            int expressionEnd = closeBrace + 1;
            // A cheap text check runs first so that empty, multi-line or nested bodies never reach
            // the parser.
            if (IsAtomicBody(bodyText))
            {
                // Only the expression's own substring is parsed, but it is given its absolute
                // offsets, so token ranges point into the full text.
                TextVariableExpression expression = TextVariableExpressionParser.ParseExpression(safeText[expressionStart..expressionEnd], expressionStart, expressionEnd, knownVariableNames);
                // A parsed expression can still be dropped here, for example when its formatter
                // chain has an empty segment; it then stays plain text.
                if (IsAtomicExpression(expression, knownVariableNames))
                {
                    tokens.Add(CreateToken(expression, knownVariableNames));
                }
            }

            // Scanning resumes after the closing brace even when the candidate was rejected. For
            // "${a ${b}}" the first brace closes body "a ${b", which is rejected as nested, and no
            // token is produced for `${b}` either.
            searchIndex = expressionEnd;
        }

        return new TextExpressionDocument(safeText, tokens);
    }

    /// <summary>Validates a typed editor value for one of its addressable variable-function arguments.</summary>
    public static bool TryValidateVariableArgument(TextExpressionToken token, int argumentIndex, string? value, out string validatedValue)
    {
        // validatedValue is set to the trimmed input before any check, so callers get the trimmed
        // text even when the method returns false.
        ArgumentNullException.ThrowIfNull(token);
        validatedValue = (value ?? string.Empty).Trim();
        // Only plain Variable tokens have addressable function arguments; every other kind is
        // rejected.
        if (token.Kind != TextVariableExpressionKind.Variable)
        {
            return false;
        }

        TextVariableExpression expression = TextVariableExpressionParser.ParseExpression(token.SerializedText, token.Range.StartOffset, token.Range.EndOffset);
        // The argument index must fall inside the catalog's argument list for that function, so a
        // negative index or an index past the end fails.
        if (!TextVariableFunctionCatalog.TryGetArgumentFunction(expression.VariableName, out TextVariableFunctionSpec? function) || argumentIndex < 0 || argumentIndex >= function.Arguments.Count)
        {
            return false;
        }

        // Counter arguments must parse as a 64-bit integer with the invariant culture; a leading
        // sign is allowed and digit group separators are not.
        if (string.Equals(function.Name, "Counter", StringComparison.OrdinalIgnoreCase))
        {
            return long.TryParse(validatedValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        }

        // Rand arguments use the narrower 32-bit range, so "3000000000" passes for Counter but
        // fails here.
        if (string.Equals(function.Name, "Rand", StringComparison.OrdinalIgnoreCase))
        {
            return int.TryParse(validatedValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        }

        if (string.Equals(function.Name, "RecentDate", StringComparison.OrdinalIgnoreCase)
            || string.Equals(function.Name, "UpcomingDate", StringComparison.OrdinalIgnoreCase))
        {
            // Date functions take a count plus unit such as "3 Days" or "1Month"; see
            // `IsValidDateOffsetArgument`.
            return IsValidDateOffsetArgument(validatedValue);
        }

        // Any other catalog function accepts any non-blank trimmed value.
        return validatedValue.Length > 0;
    }

    /// <summary>Profile-gates the semantic commands that a chip could expose for one token.</summary>
    public static TextExpressionActionAvailability GetActionAvailability(TextExpressionProfile profile, TextExpressionToken token)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(token);

        bool canMutate = profile.CanMutate;
        // Change, argument, row-mode and format actions all require a resolved token whose kind
        // the profile allows. A Malformed token therefore gets none of them.
        bool prefixAllowed = token.ResolutionState == TextExpressionResolutionState.Resolved && profile.AllowsExpressionKind(token.Kind);
        // The flags are passed positionally as change, edit arguments, Data Table row mode, format
        // and delete. Delete depends only on `CanMutate`, so a read-write profile can still delete
        // a malformed or disallowed expression.
        return new TextExpressionActionAvailability(
            canMutate && prefixAllowed,
            canMutate && prefixAllowed && token.VariableArguments.Count > 0,
            canMutate && prefixAllowed && TryGetDataTableRowMode(token, out _),
            canMutate && prefixAllowed && profile.HasCapability(TextExpressionCapabilities.ExpressionFormatting),
            canMutate);
    }

    /// <summary>
    /// Creates the ordered chips shown beside an action prefix. The model preserves every value a
    /// compound expression might contain and consumers must gate each chip independently.
    /// </summary>
    public static TextExpressionActionLineModel CreateActionLine(TextExpressionProfile profile, TextExpressionToken token)
    {
        // Computing availability first also applies its null checks on profile and token before
        // either is dereferenced here.
        TextExpressionActionAvailability availability = GetActionAvailability(profile, token);
        // A read-only profile still receives the availability flags and the range, but never any
        // chips.
        if (!profile.CanMutate)
        {
            return new TextExpressionActionLineModel(token.Range, availability, []);
        }

        // Chips are appended in a fixed order: change type, each argument, row mode, formatters,
        // add formatter, delete; consumers relying on position depend on this order.
        List<TextExpressionActionChip> chips = [];
        if (availability.CanChange)
        {
            chips.Add(new TextExpressionActionChip(
                TextExpressionActionChipKind.ChangeType,
                "Change",
                token.Presentation.Label));
        }

        if (availability.CanEditArguments)
        {
            // One chip is added per argument, and it carries the argument's index so an edit can
            // be routed back to `TryValidateVariableArgument`.
            foreach (TextExpressionArgumentSnapshot argument in token.VariableArguments)
            {
                chips.Add(new TextExpressionActionChip(
                    TextExpressionActionChipKind.EditArgument,
                    argument.Value,
                    "Variable argument",
                    ArgumentIndex: argument.Index));
            }
        }

        // The availability flag already implies a row mode exists; the second call is needed to
        // obtain the mode value for the label and detail.
        if (availability.CanChangeDataTableRowMode && TryGetDataTableRowMode(token, out TextExpressionDataTableRowMode rowMode))
        {
            chips.Add(new TextExpressionActionChip(
                TextExpressionActionChipKind.DataTableRowMode,
                GetDataTableRowModeLabel(rowMode),
                GetDataTableRowModeDetail(rowMode),
                DataTableRowMode: rowMode));
        }

        // ActivityMessage tokens are limited to message encoding, so their non-encoding formatters
        // get no chip and the add chip reads "Encode".
        bool restrictedMessageModifier = token.Kind == TextVariableExpressionKind.ActivityMessage;
        if (availability.CanFormat)
        {
            foreach (TextExpressionFormatterToken formatter in token.Formatters.Tokens)
            {
                if (!restrictedMessageModifier || formatter.Bucket == TextExpressionFormatterBucket.Encoding)
                {
                    // Each formatter chip keeps the formatter's chain index and bucket, which
                    // `RemoveFormatterOccurrence` and `SetFormatter` expect.
                    chips.Add(new TextExpressionActionChip(
                        TextExpressionActionChipKind.Formatter,
                        formatter.SerializedText,
                        formatter.Name,
                        FormatterIndex: formatter.Index,
                        FormatterBucket: formatter.Bucket));
                }
            }

            chips.Add(new TextExpressionActionChip(
                TextExpressionActionChipKind.AddFormatter,
                restrictedMessageModifier ? "Encode" : "Format",
                restrictedMessageModifier ? "Add or change message encoding" : "Add or change formatting"));
        }

        if (availability.CanDelete)
        {
            chips.Add(new TextExpressionActionChip(
                TextExpressionActionChipKind.Delete,
                "Delete",
                "Delete the complete expression"));
        }

        return new TextExpressionActionLineModel(token.Range, availability, chips);
    }

    /// <summary>Reads the row-mode suffix from a validated Data Table expression's final value argument.</summary>
    public static bool TryGetDataTableRowMode(TextExpressionToken token, out TextExpressionDataTableRowMode rowMode)
    {
        // rowMode is Sequential whenever the method returns false, so callers must check the
        // result rather than the out value.
        rowMode = TextExpressionDataTableRowMode.Sequential;
        // The null-conditional also turns a null token into a false result instead of an
        // exception.
        if (token?.Kind != TextVariableExpressionKind.DataTable)
        {
            return false;
        }

        TextVariableExpression expression = TextVariableExpressionParser.ParseExpression(token.SerializedText, token.Range.StartOffset, token.Range.EndOffset);
        if (!TextVariableExpressionParser.TryGetDataTableReference(expression, out _, out _, out string marker))
        {
            return false;
        }

        // Only "?" and ">" have their own modes; an empty or any other marker reads as Sequential.
        rowMode = marker switch
        {
            "?" => TextExpressionDataTableRowMode.Random,
            ">" => TextExpressionDataTableRowMode.GetNext,
            _ => TextExpressionDataTableRowMode.Sequential
        };
        return true;
    }

    /// <summary>Replaces a Data Table row-mode suffix and returns the complete expression.</summary>
    public static string SetDataTableRowMode(TextExpressionToken token, TextExpressionDataTableRowMode rowMode)
    {
        // Non-Data-Table tokens and Data Table expressions without a readable reference come back
        // unchanged; a null token yields an empty string.
        if (token is null || !TryGetDataTableRowMode(token, out _))
        {
            return token?.SerializedText ?? string.Empty;
        }

        TextVariableExpression expression = TextVariableExpressionParser.ParseExpression(token.SerializedText, token.Range.StartOffset, token.Range.EndOffset);
        // Sequential, and any enum value not listed, is written as an empty marker, which
        // `TryGetDataTableRowMode` reads back as Sequential.
        string marker = rowMode switch
        {
            TextExpressionDataTableRowMode.Random => "?",
            TextExpressionDataTableRowMode.GetNext => ">",
            _ => string.Empty
        };
        return TextVariableExpressionParser.ApplyDataTableValueMarker(expression, marker);
    }

    private static string GetDataTableRowModeLabel(TextExpressionDataTableRowMode rowMode) => rowMode switch
    {
        TextExpressionDataTableRowMode.Random => "Random",
        TextExpressionDataTableRowMode.GetNext => "Get next",
        _ => "Sequential"
    };

    private static string GetDataTableRowModeDetail(TextExpressionDataTableRowMode rowMode) => rowMode switch
    {
        TextExpressionDataTableRowMode.Random => "Pick a random Data Table row",
        TextExpressionDataTableRowMode.GetNext => "Advance to the next Data Table row",
        _ => "Use Data Table rows in sequence"
    };

    /// <summary>
    /// Removes one formatter occurrence through the field parser. The serialized expression is returned
    /// unchanged when the index is unknown or the expression cannot be rebuilt.
    /// </summary>
    public static string RemoveFormatterOccurrence(TextExpressionToken token, int formatterIndex)
    {
        ArgumentNullException.ThrowIfNull(token);
        // The index must match an existing formatter token's `Index`, which is its position in the
        // parsed chain, not a character offset.
        if (formatterIndex < 0 || !token.Formatters.Tokens.Any(formatter => formatter.Index == formatterIndex))
        {
            return token.SerializedText;
        }

        TextVariableExpression expression = TextVariableExpressionParser.ParseExpression(
            token.SerializedText,
            token.Range.StartOffset,
            token.Range.EndOffset);
        // An expression without a body or closing brace cannot be rebuilt safely, so the original
        // text is returned.
        if (!expression.HasExpression || !expression.HasClosingBrace)
        {
            return token.SerializedText;
        }

        // Binding expressions are rebuilt through their own object, so an invalid or missing
        // binding leaves the text unchanged.
        if (expression.Kind == TextVariableExpressionKind.Binding)
        {
            DravaZo.WorkflowExpressions.BindingExpression? binding = expression.Binding;
            if (binding is null || !binding.IsValid)
            {
                return token.SerializedText;
            }
        }

        // The unformatted body is needed for string rebuilding; a blank one would produce an
        // expression without a target.
        string unformattedBody = expression.FullUnformattedBody;
        if (string.IsNullOrWhiteSpace(unformattedBody))
        {
            return token.SerializedText;
        }

        // The remaining formatters are rejoined in their original order. For chain
        // "UpperCase:Trim:Padding(5)" and index 1, the result is "UpperCase:Padding(5)", giving
        // "${body:UpperCase:Padding(5)}".
        string remainingFormatter = string.Join(":", token.Formatters.Tokens
            .Where(formatter => formatter.Index != formatterIndex)
            .OrderBy(formatter => formatter.Index)
            .Select(formatter => formatter.SerializedText));

        if (expression.Kind == TextVariableExpressionKind.Binding)
        {
            return remainingFormatter.Length > 0
                ? expression.Binding!.WithFormatter(remainingFormatter).ToExpression()
                : expression.Binding!.WithoutFormatter().ToExpression();
        }

        // If nothing remains, the colon is omitted as well, so removing the only formatter yields
        // "${body}".
        return remainingFormatter.Length > 0
            ? "${" + unformattedBody + ":" + remainingFormatter + "}"
            : "${" + unformattedBody + "}";
    }

    /// <summary>
    /// Replaces or creates the formatter in one raw bucket while preserving every other bucket. An
    /// empty replacement removes only that bucket.
    /// </summary>
    public static string SetFormatter(TextExpressionToken token, TextExpressionFormatterBucket bucket, string? serializedFormatter)
    {
        ArgumentNullException.ThrowIfNull(token);
        TextVariableExpression expression = TextVariableExpressionParser.ParseExpression(
            token.SerializedText,
            token.Range.StartOffset,
            token.Range.EndOffset);
        // Missing structure or a blank body returns the original text unchanged instead of a
        // partial expression.
        if (!expression.HasExpression || !expression.HasClosingBrace || string.IsNullOrWhiteSpace(expression.FullUnformattedBody))
        {
            return token.SerializedText;
        }

        if (expression.Kind == TextVariableExpressionKind.Binding)
        {
            DravaZo.WorkflowExpressions.BindingExpression? binding = expression.Binding;
            if (binding is null || !binding.IsValid)
            {
                return token.SerializedText;
            }
        }

        // Every formatter in the target bucket is dropped, including duplicates, so the bucket
        // ends up with at most the one replacement.
        List<(TextExpressionFormatterBucket Bucket, int Index, string SerializedText)> kept = token.Formatters.Tokens
            .Where(formatter => formatter.Bucket != bucket)
            .Select(formatter => (formatter.Bucket, formatter.Index, formatter.SerializedText))
            .ToList();

        // A blank or whitespace-only replacement just clears the bucket; for "UpperCase:Trim",
        // clearing TextAndName leaves "${body:Trim}".
        string replacement = (serializedFormatter ?? string.Empty).Trim();
        if (replacement.Length > 0)
        {
            // The new entry gets the largest possible index so it sorts after anything else
            // sharing its ordering key.
            kept.Add((bucket, Index: int.MaxValue, replacement));
        }

        // The whole chain is re-sorted by the bucket enum's numeric value and then by original
        // index, so setting one bucket can reorder formatters in other buckets.
        string remainingFormatter = string.Join(":", kept.OrderBy(formatter => formatter.Bucket).ThenBy(formatter => formatter.Index).Select(formatter => formatter.SerializedText));
        if (expression.Kind == TextVariableExpressionKind.Binding)
        {
            return remainingFormatter.Length > 0
                ? expression.Binding!.WithFormatter(remainingFormatter).ToExpression()
                : expression.Binding!.WithoutFormatter().ToExpression();
        }

        return remainingFormatter.Length == 0
            ? "${" + expression.FullUnformattedBody + "}"
            : "${" + expression.FullUnformattedBody + ":" + remainingFormatter + "}";
    }

    /// <summary>
    /// Splits only formatter separator colons. Colons inside parentheses or quotes remain part of
    /// one formatter argument.
    /// </summary>
    public static TextExpressionFormatterChain ParseFormatterChain(string? formatterText)
    {
        // A null chain is treated as empty and returns the shared empty chain.
        string serializedText = formatterText ?? string.Empty;
        if (serializedText.Length == 0)
        {
            return TextExpressionFormatterChain.Empty;
        }

        // Splitting happens only at colons outside parentheses and quotes, so
        // "Replace(a:b,c):Trim" yields two segments.
        IReadOnlyList<string> segments = SplitFormatterSegments(serializedText);
        List<TextExpressionFormatterToken> tokens = [];
        for (int index = 0; index < segments.Count; index++)
        {
            string segment = segments[index];
            TextExpressionFormatterBucket? bucket = GetKnownFormatterBucket(segment);
            // For "UpperCase:HH:mm", UpperCase becomes token 0 and "HH" is unknown, so "HH:mm"
            // becomes a single token 1 in the DateNumberOrCustom bucket.
            if (bucket is null)
            {
                // A .NET date format can contain a colon. Keep the current unknown segment and the
                // remainder together instead of inventing a formatter from part of that format.
                string remainder = string.Join(":", segments.Skip(index));
                tokens.Add(CreateFormatterToken(remainder, GetFormatterName(remainder), TextExpressionFormatterBucket.DateNumberOrCustom, tokens.Count));
                break;
            }

            // Token indexes are positions in this list, counted after any merging, which keeps
            // them dense from zero.
            tokens.Add(CreateFormatterToken(segment, GetFormatterName(segment), bucket.Value, tokens.Count));
        }

        // The chain counts as applicable left to right only when bucket values never decrease
        // along it; an empty or one-token chain always qualifies.
        bool canApplyLeftToRight = true;
        int previousBucket = -1;
        foreach (TextExpressionFormatterToken token in tokens)
        {
            int bucket = (int)token.Bucket;
            if (bucket < previousBucket)
            {
                canApplyLeftToRight = false;
                break;
            }

            previousBucket = bucket;
        }

        return new TextExpressionFormatterChain(serializedText, tokens, canApplyLeftToRight);
    }

    /// <summary>
    /// Splits on colons at parenthesis depth zero and outside single or double quotes. A quote
    /// character preceded by a backslash does not close the quote.
    /// </summary>
    private static IReadOnlyList<string> SplitFormatterSegments(string serializedText)
    {
        List<string> segments = [];
        int segmentStart = 0;
        int parenthesisDepth = 0;
        char quote = '\0';
        for (int index = 0; index < serializedText.Length; index++)
        {
            char ch = serializedText[index];
            if (quote != '\0')
            {
                if (ch == quote && (index == 0 || serializedText[index - 1] != '\\'))
                {
                    quote = '\0';
                }

                continue;
            }

            if (ch is '"' or '\'')
            {
                quote = ch;
            }
            else if (ch == '(')
            {
                parenthesisDepth++;
            }
            else if (ch == ')' && parenthesisDepth > 0)
            {
                parenthesisDepth--;
            }
            else if (ch == ':' && parenthesisDepth == 0)
            {
                segments.Add(serializedText[segmentStart..index]);
                segmentStart = index + 1;
            }
        }

        // The final segment is always added, so "" gives one empty segment and a trailing colon
        // gives an empty last segment; `IsFormatterChainWellFormed` rejects both.
        segments.Add(serializedText[segmentStart..]);
        return segments;
    }

    private static bool IsAtomicBody(string body)
    {
        // Rejecting an inner "${" keeps tokens atomic; mixed or nested expressions stay editable
        // text.
        if (string.IsNullOrWhiteSpace(body) || body.IndexOf('\r') >= 0 || body.IndexOf('\n') >= 0 || body.IndexOf("${", StringComparison.Ordinal) >= 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Finds an expression-closing brace. Braces inside balanced parentheses do not terminate the
    /// expression.
    /// </summary>
    private static int FindClosingExpressionBrace(string value, int bodyStartOffset)
    {
        int argumentDepth = 0;
        for (int index = bodyStartOffset; index < value.Length; index++)
        {
            char current = value[index];
            if (current == '(')
            {
                argumentDepth++;
            }
            else if (current == ')' && argumentDepth > 0)
            {
                argumentDepth--;
            }
            else if (current == '}' && argumentDepth == 0)
            {
                return index;
            }
        }

        return -1;
    }

    private static bool IsAtomicExpression(TextVariableExpression expression, IReadOnlyList<string>? knownVariableNames)
    {
        if (!expression.HasExpression || !expression.HasClosingBrace)
        {
            return false;
        }

        // Bindings are accepted without the formatter and target checks below; their validity
        // decides the resolution state in `CreateToken` instead.
        if (expression.Kind == TextVariableExpressionKind.Binding)
        {
            return true;
        }

        if (!IsFormatterChainWellFormed(expression))
        {
            return false;
        }

        return expression.Kind switch
        {
            TextVariableExpressionKind.Variable => IsKnownVariableReference(expression, knownVariableNames) || IsVariableTargetWellFormed(expression.Target),
            TextVariableExpressionKind.DataTable => HasNonEmptyPrefixedTarget(expression.Target, "DataTable:"),
            TextVariableExpressionKind.HL7 => HasNonEmptyPrefixedTarget(expression.Target, "HL7:"),
            TextVariableExpressionKind.ActivityMessage => TextVariableExpressionParser.TryGetActivityMessageReference(expression, out _, out _),
            TextVariableExpressionKind.Unknown => true,
            _ => false
        };
    }

    /// <summary>
    /// Matches the trimmed target against trimmed known names, ignoring case; a null list or blank
    /// target never matches.
    /// </summary>
    private static bool IsKnownVariableReference(TextVariableExpression expression, IReadOnlyList<string>? knownVariableNames)
    {
        string target = (expression.Target ?? string.Empty).Trim();
        return target.Length > 0
            && knownVariableNames is not null
            && knownVariableNames.Any(name => !string.IsNullOrWhiteSpace(name)
                && string.Equals(name.Trim(), target, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsFormatterChainWellFormed(TextVariableExpression expression)
    {
        if (!expression.HasFormatter)
        {
            return true;
        }

        // A formatter marker with a blank formatter text, such as "${x:}", makes the expression
        // non-atomic.
        if (string.IsNullOrWhiteSpace(expression.Formatter))
        {
            return false;
        }

        IReadOnlyList<string> segments = SplitFormatterSegments(expression.Formatter);
        // Any empty segment, such as in "UpperCase::Trim", rejects the whole chain.
        if (segments.Any(string.IsNullOrWhiteSpace))
        {
            return false;
        }

        foreach (string segment in segments)
        {
            // Only known formatters that have an argument list are checked for shape; unknown
            // segments such as date formats pass as they are.
            if (GetKnownFormatterBucket(segment) is not null
                && segment.IndexOf('(', StringComparison.Ordinal) >= 0
                && !HasSingleTrailingArgumentList(segment))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// "Counter(1)" and "Name" pass; "(1)", "Counter(1) x" and "Name)" fail.
    /// </summary>
    private static bool IsVariableTargetWellFormed(string? target)
    {
        string safeTarget = (target ?? string.Empty).Trim();
        if (safeTarget.Length == 0)
        {
            return false;
        }

        int argumentStart = safeTarget.IndexOf('(', StringComparison.Ordinal);
        if (argumentStart >= 0)
        {
            return argumentStart > 0 && HasSingleTrailingArgumentList(safeTarget);
        }

        return safeTarget.IndexOf(')', StringComparison.Ordinal) < 0;
    }

    /// <summary>
    /// Checks only that the first `(` is past position zero and that the trimmed text ends with
    /// `)`; nothing between them is inspected.
    /// </summary>
    private static bool HasSingleTrailingArgumentList(string value)
    {
        string safeValue = (value ?? string.Empty).Trim();
        return safeValue.IndexOf('(', StringComparison.Ordinal) > 0 && safeValue.EndsWith(")", StringComparison.Ordinal);
    }

    /// <summary>
    /// The prefix comparison ignores case, and the remainder must not be blank, so "DataTable:"
    /// alone fails.
    /// </summary>
    private static bool HasNonEmptyPrefixedTarget(string? target, string prefix)
    {
        string safeTarget = (target ?? string.Empty).Trim();
        return safeTarget.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
               && !string.IsNullOrWhiteSpace(safeTarget[prefix.Length..]);
    }

    /// <summary>
    /// Expects leading digits followed by a Day, Month or Year unit, singular or plural, in any
    /// case. "3 Days" and "10months" pass; "3", "Days" and "-1 Day" fail.
    /// </summary>
    private static bool IsValidDateOffsetArgument(string value)
    {
        int digitCount = 0;
        while (digitCount < value.Length && char.IsDigit(value[digitCount]))
        {
            digitCount++;
        }

        // A count that overflows int or uses digits that `int.TryParse` does not accept fails
        // here, even though `char.IsDigit` counted it.
        if (digitCount == 0 || digitCount >= value.Length || !int.TryParse(value[..digitCount], NumberStyles.Integer, CultureInfo.InvariantCulture, out int offset) || offset < 0)
        {
            return false;
        }

        string unit = value[digitCount..].Trim();
        if (unit.EndsWith("s", StringComparison.OrdinalIgnoreCase))
        {
            // A single trailing "s" is stripped, so "Dayss" fails because "Days" is not a listed
            // unit.
            unit = unit[..^1];
        }

        return string.Equals(unit, "Day", StringComparison.OrdinalIgnoreCase)
               || string.Equals(unit, "Month", StringComparison.OrdinalIgnoreCase)
               || string.Equals(unit, "Year", StringComparison.OrdinalIgnoreCase);
    }

    private static TextExpressionToken CreateToken(TextVariableExpression expression, IReadOnlyList<string>? knownVariableNames)
    {
        // Argument snapshots are copied to an array with their absolute ranges, so the token does
        // not keep a reference to the parsed expression.
        IReadOnlyList<TextExpressionArgumentSnapshot> arguments = expression.VariableArguments
            .Select(argument => new TextExpressionArgumentSnapshot(argument.Index, argument.Value, new TextExpressionRange(argument.StartOffset, argument.EndOffset)))
            .ToArray();
        // Unknown kinds and invalid bindings are Malformed; every other kind is Resolved, which
        // `GetActionAvailability` needs for any non-delete action.
        TextExpressionResolutionState resolutionState = expression.Kind != TextVariableExpressionKind.Unknown
            && (expression.Kind != TextVariableExpressionKind.Binding || expression.Binding?.IsValid == true)
                ? TextExpressionResolutionState.Resolved
                : TextExpressionResolutionState.Malformed;
        return new TextExpressionToken(
            expression.Kind,
            new TextExpressionRange(expression.ExpressionStartOffset, expression.EndOffset),
            expression.Expression,
            expression.Body,
            expression.Target,
            arguments,
            ParseFormatterChain(expression.Formatter),
            resolutionState,
            CreatePresentation(expression, knownVariableNames));
    }

    private static TextExpressionPresentation CreatePresentation(TextVariableExpression expression, IReadOnlyList<string>? knownVariableNames)
    {
        // The first display token from the parser supplies the badge, labels, CSS class and
        // detail.
        TextVariableDisplayToken? display = TextVariableExpressionParser.GetDisplayTokens(expression.Expression, knownVariableNames).FirstOrDefault();
        if (display is not null)
        {
            return new TextExpressionPresentation(display.Badge, display.Label, display.SecondaryLabel, display.CssClass, display.Detail);
        }

        // With no display token, the label falls back to the trimmed body, or to the whole
        // expression when the body is blank, under a "?" badge.
        string fallback = string.IsNullOrWhiteSpace(expression.Body) ? expression.Expression : expression.Body.Trim();
        return new TextExpressionPresentation("?", fallback, string.Empty, "unknown", expression.Expression);
    }

    /// <summary>
    /// Classifies a segment by its name before any `(`, ignoring case. Returns null for anything
    /// unlisted, which is how date, number and custom formats are detected.
    /// </summary>
    private static TextExpressionFormatterBucket? GetKnownFormatterBucket(string serializedToken)
    {
        string name = GetFormatterName(serializedToken);
        if (EncodingFormatters.Contains(name))
        {
            return TextExpressionFormatterBucket.Encoding;
        }

        if (TextFormatters.Contains(name))
        {
            return TextExpressionFormatterBucket.TextAndName;
        }

        if (string.Equals(name, "Trim", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Truncate", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "TruncateWithDotDotDot", StringComparison.OrdinalIgnoreCase))
        {
            return TextExpressionFormatterBucket.Truncation;
        }

        if (string.Equals(name, "Padding", StringComparison.OrdinalIgnoreCase))
        {
            return TextExpressionFormatterBucket.Padding;
        }

        if (string.Equals(name, "Remove", StringComparison.OrdinalIgnoreCase))
        {
            return TextExpressionFormatterBucket.Remove;
        }

        if (string.Equals(name, "Replace", StringComparison.OrdinalIgnoreCase))
        {
            return TextExpressionFormatterBucket.Replace;
        }

        if (string.Equals(name, "Lookup", StringComparison.OrdinalIgnoreCase))
        {
            return TextExpressionFormatterBucket.Lookup;
        }

        return null;
    }

    private static TextExpressionFormatterToken CreateFormatterToken(string serializedToken, string name, TextExpressionFormatterBucket bucket, int index)
    {
        return new TextExpressionFormatterToken(
            serializedToken,
            name,
            bucket,
            ParseFormatterArguments(serializedToken, name),
            index);
    }

    private static string GetFormatterName(string serializedToken)
    {
        // " Padding (5,0) " yields "Padding"; text with no `(`, or one at position zero, is
        // returned whole after trimming.
        string safeText = (serializedToken ?? string.Empty).Trim();
        int argumentStart = safeText.IndexOf('(', StringComparison.Ordinal);
        return argumentStart > 0 ? safeText[..argumentStart].Trim() : safeText;
    }

    private static IReadOnlyList<string> ParseFormatterArguments(string serializedToken, string name)
    {
        string safeText = serializedToken ?? string.Empty;
        int argumentStart = safeText.IndexOf('(', StringComparison.Ordinal);
        // The raw token is not trimmed here, so a space after the closing parenthesis yields no
        // arguments.
        if (argumentStart < 0 || !safeText.EndsWith(")", StringComparison.Ordinal))
        {
            return Array.Empty<string>();
        }

        string arguments = safeText[(argumentStart + 1)..^1];
        // Remove and Lookup keep their whole argument text as one value, commas included.
        if (string.Equals(name, "Remove", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Lookup", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { arguments };
        }

        // A replace argument list starting with ",," replaces a comma; the first operand is the comma itself.
        if (string.Equals(name, "Replace", StringComparison.OrdinalIgnoreCase) && arguments.StartsWith(",,", StringComparison.Ordinal))
        {
            return new[] { ",", arguments[2..] };
        }

        // Other formatters split on every comma and trim each part, so "Padding(5, 0)" gives ["5",
        // "0"] and "Trim()" gives one empty argument.
        return arguments.Split(',').Select(argument => argument.Trim()).ToArray();
    }
}
