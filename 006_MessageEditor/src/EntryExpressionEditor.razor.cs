using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MessageEditor;

public sealed record TextExpressionActionLineModel(
    TextExpressionRange Target,
    TextExpressionActionAvailability Availability,
    IReadOnlyList<TextExpressionActionChip> Chips);

public sealed record TextExpressionDirectScalarFormatterChip(
    string Key,
    string Label,
    string Detail,
    TextExpressionFormatterBucket Bucket,
    int Index = 0);

public sealed record TextExpressionDirectScalarActionLineModel
{
    public TextExpressionDirectScalarActionLineModel(
        bool canFormat,
        IReadOnlyList<TextExpressionDirectScalarFormatterChip> formatterChips)
    {
        CanFormat = canFormat;
        // Chips with a blank Key or Label are dropped, and the rest are sorted by bucket, then
        // index, then key using ordinal comparison, so the same chips always render in the same
        // order. A null list becomes empty rather than throwing.
        FormatterChips = (formatterChips ?? Array.Empty<TextExpressionDirectScalarFormatterChip>())
            .Where(chip => !string.IsNullOrWhiteSpace(chip.Key) && !string.IsNullOrWhiteSpace(chip.Label))
            .OrderBy(chip => chip.Bucket)
            .ThenBy(chip => chip.Index)
            .ThenBy(chip => chip.Key, StringComparer.Ordinal)
            .ToArray();
    }

    public bool CanFormat { get; }
    public IReadOnlyList<TextExpressionDirectScalarFormatterChip> FormatterChips { get; }
    public bool HasActions => CanFormat || FormatterChips.Count > 0;
}

public sealed record TextExpressionDirectScalarActionIntent(
    TextExpressionDirectScalarActionKind Kind,
    string FormatterKey = "",
    TextExpressionFormatterBucket? FormatterBucket = null,
    int FormatterIndex = -1,
    double ClientX = 0,
    double ClientY = 0);

public static class TextExpressionDirectScalarActionDispatcher
{
    public static bool IsAllowed(TextExpressionDirectScalarActionLineModel? model, TextExpressionDirectScalarActionIntent? intent)
    {
        // A model that has neither CanFormat nor any chips rejects every intent, including Format.
        if (model is null || !model.HasActions || intent is null)
            return false;

        return intent.Kind switch
        {
            TextExpressionDirectScalarActionKind.Format => model.CanFormat,
            _ => model.FormatterChips.Any(chip =>
                string.Equals(chip.Key, intent.FormatterKey, StringComparison.Ordinal) &&
                (!intent.FormatterBucket.HasValue || chip.Bucket == intent.FormatterBucket.Value) &&
                (intent.FormatterIndex < 0 || chip.Index == intent.FormatterIndex))
        };
    }

    public static async ValueTask<bool> DispatchAsync(
        TextExpressionDirectScalarActionLineModel? model,
        TextExpressionDirectScalarActionIntent? intent,
        Func<TextExpressionDirectScalarActionIntent, ValueTask> applyAsync)
    {
        if (applyAsync is null)
            throw new ArgumentNullException(nameof(applyAsync));
        // Returns false without calling applyAsync when the action is not allowed. The
        // missing-delegate check runs first, so a null applyAsync throws even for a disallowed
        // intent.
        if (!IsAllowed(model, intent))
            return false;

        // The intent is non-null here because IsAllowed returns false for a null intent.
        await applyAsync(intent!);
        return true;
    }
}

public sealed class TextVariableExpression
{
    public TextVariableExpressionKind Kind { get; init; } = TextVariableExpressionKind.None;
    public int ExpressionStartOffset { get; init; }
    public int EndOffset { get; init; }
    public string Expression { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public int BodyStartOffset { get; init; }
    /// <summary>
    /// This is derived from Body.Length and not stored. For example, BodyStartOffset 5 with Body
    /// "Amount" gives 11.
    /// </summary>
    public int BodyEndOffset => BodyStartOffset + Body.Length;
    public string BodyToCursor { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    /// <summary>
    /// The actual formatter keyword (after split-expressions normalization), or string.Empty when absent.
    /// </summary>
    public string Formatter { get; init; } = string.Empty;
    public string VariableName { get; init; } = string.Empty;
    public string VariableArgumentText { get; init; } = string.Empty;
    public IReadOnlyList<TextVariableArgument> VariableArguments { get; init; } = Array.Empty<TextVariableArgument>();
    public int ActiveVariableArgumentIndex { get; init; } = -1;
    public DravaZo.WorkflowExpressions.BindingExpression? Binding { get; init; }
    /// <summary>
    /// True when this Variable placeholder has an argument list, including a partial `{$Variable(Argument` edit body.
    /// </summary>
    public bool HasVariableArgumentList { get; init; }
    /// <summary>
    /// True when the Variable placeholder's argument list is closed with `)`.
    /// </summary>
    public bool HasClosedVariableArgumentList { get; init; }
    /// <summary>
    /// True when the placeholder has its closing `}` (EndOffset is inside the wrapper); false when the
    /// expression extends to end-of-value or is otherwise still being typed.
    /// </summary>
    public bool HasClosingBrace { get; init; }
    /// <summary>The offset of the `|` formatter separator inside Body (-1 when no formatter)&#10; (short-form legacy syntax).</summary>
    public int FormatterSeparatorIndexInBody { get; init; } = -1;
    /// <summary>
    /// The offset of a *fully formed* `{F...|...}` formatter separator inside Body (-1 when absent;
    /// also -1 while the fully formed structure is still being typed). Relative to Body.
    /// </summary>
    public int FullFormatterSeparatorIndexInBody { get; init; } = -1;

    /// <summary>
    /// Requires a non-None kind, a non-empty range and a non-blank expression. The value from
    /// None(offset) therefore never counts as an expression.
    /// </summary>
    public bool HasExpression => Kind != TextVariableExpressionKind.None && EndOffset > ExpressionStartOffset && !string.IsNullOrWhiteSpace(Expression);
    public bool HasFormatter => FormatterSeparatorIndexInBody >= 0;
    /// <summary>True when the formatter section uses the fully formed `{F...|...}` structure.</summary>
    public bool HasFullFormatter => FullFormatterSeparatorIndexInBody >= 0;
    /// <summary>
    /// Offset in Value where the formatter argument text begins (just after |), or -1 when no formatter.
    /// </summary>
    public int FormatterValueStartOffset => HasFormatter ? BodyStartOffset + FormatterSeparatorIndexInBody + 1 : -1;
    /// <summary>
    /// Body text with everything from the formatter separator `|` onward stripped.
    /// This is the unformatted expression (e.g. "AuthorizedAmount|date" → "AuthorizedAmount").
    /// </summary>
    public string UnformattedBody => HasFormatter
        ? Body.Substring(0, Math.Min(FormatterSeparatorIndexInBody, Body.Length)).TrimEnd()
        : Body.TrimEnd();

    /// <summary>
    /// Body text with everything from the *fully formed* formatter separator `|` onward stripped —
    /// the expression with its full `{...|...}` formatter removed.
    /// Equal to UnformattedBody when no fully formed formatter is present.
    /// </summary>
    public string FullUnformattedBody => HasFullFormatter
        ? Body.Substring(0, Math.Min(FullFormatterSeparatorIndexInBody, Body.Length)).TrimEnd()
        : Body.TrimEnd();

    public static TextVariableExpression None(int offset)
    {
        // A negative offset is clamped to 0, so the start, end and body offsets stay non-negative.
        // The result is an empty range at that point.
        int safeOffset = Math.Max(0, offset);
        return new TextVariableExpression
        {
            Kind = TextVariableExpressionKind.None,
            ExpressionStartOffset = safeOffset,
            EndOffset = safeOffset,
            BodyStartOffset = safeOffset
        };
    }
}

public sealed class TextVariableArgument
{
    public int Index { get; init; }
    public string Value { get; init; } = string.Empty;
    public int StartOffset { get; init; }
    public int EndOffset { get; init; }

    /// <summary>
    /// Both ends are inclusive, so a caret just after the last character of an argument still
    /// counts as inside it.
    /// </summary>
    public bool ContainsOffset(int offset) => offset >= StartOffset && offset <= EndOffset;
}

public sealed class TextVariableDisplayToken
{
    public TextVariableExpressionKind Kind { get; init; } = TextVariableExpressionKind.None;
    public string KindName => Kind.ToString();
    public string CssClassOverride { get; init; } = string.Empty;
    public string CssClass
    {
        get
        {
            // A non-blank override replaces the class derived from Kind, and a whitespace-only
            // override is ignored. Any kind that is not listed, including None, maps to "unknown".
            if (!string.IsNullOrWhiteSpace(CssClassOverride))
                return CssClassOverride;

            return Kind switch
            {
                TextVariableExpressionKind.Variable => "variable",
                TextVariableExpressionKind.Binding => "binding",
                TextVariableExpressionKind.DataTable => "datatable",
                TextVariableExpressionKind.HL7 => "hl7",
                TextVariableExpressionKind.ActivityMessage => "activity-message",
                _ => "unknown"
            };
        }
    }
    public string Expression { get; init; } = string.Empty;
    public string Badge { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string SecondaryLabel { get; init; } = string.Empty;
    /// <summary>The formatter keyword (after normalization), or string.Empty when absent.</summary>
    public string Formatter { get; init; } = string.Empty;
    public bool HasFormatter => !string.IsNullOrWhiteSpace(Formatter);
    public string Detail { get; init; } = string.Empty;
    public string MessageTypePath { get; init; } = string.Empty;
    /// <summary>
    /// Absolute character offset in the value where this token's raw text begins
    /// (i.e. the `{` character itself).
    /// </summary>
    public int StartOffset { get; init; }

    /// <summary>
    /// Absolute character offset (exclusive) where this token's raw text ends
    /// (i.e. one past the closing `}`).
    /// </summary>
    public int EndOffset { get; init; }

    /// <summary>
    /// Returns true when this token's character range intersects the given
    /// active offset or selection range [activeStart, activeEnd).
    /// A caret (zero-length selection) counts as intersecting when it falls
    /// within [StartOffset, EndOffset).
    /// </summary>
    public bool Intersects(int activeStart, int activeEnd)
    {
        // The order of the arguments does not matter, so a backward selection (anchor after focus)
        // gives the same result.
        int lo = Math.Min(activeStart, activeEnd);
        int hi = Math.Max(activeStart, activeEnd);

        // Zero-length selection = caret
        if (lo == hi)
            return lo >= StartOffset && lo < EndOffset;

        // Both ends are exclusive, so a selection that only touches the token's boundary does not
        // intersect. For example, a token [4,9) with a selection [9,12) gives false, while [8,12)
        // gives true.
        return lo < EndOffset && hi > StartOffset;
    }
}
