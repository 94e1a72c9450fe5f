namespace MessageEditor;

/// <summary>
/// Absolute, zero-based offsets in the serialized text across which one semantic
/// span extends. Offsets identify text positions between characters, never array
/// elements, and a Start equal to End is an empty insertion point.
/// </summary>
public sealed record TextExpressionRange
{
    /// <summary>
    /// Creates a half-open offset range for serialized text evidence.
    /// </summary>
    public TextExpressionRange(int startOffset, int endOffset)
    {
        // Offsets are positions between characters, so 0 is valid and means before the first
        // character.
        if (startOffset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startOffset));
        }

        // An end equal to the start is allowed and gives an empty insertion point; only a reversed
        // range is rejected.
        if (endOffset < startOffset)
        {
            throw new ArgumentOutOfRangeException(nameof(endOffset));
        }

        // The range is fixed once built, so Length is never negative and IsEmpty is exactly Start
        // == End.
        StartOffset = startOffset;
        EndOffset = endOffset;
    }

    /// <summary>
    /// Inclusive zero-based serialized start.
    /// </summary>
    public int StartOffset { get; }

    /// <summary>
    /// Exclusive zero-based serialized end.
    /// </summary>
    public int EndOffset { get; }

    /// <summary>
    /// Number of serialized characters in the range.
    /// </summary>
    public int Length => EndOffset - StartOffset;

    /// <summary>
    /// True when the range is an insertion point rather than a literal span.
    /// </summary>
    public bool IsEmpty => Length == 0;

    /// <summary>
    /// Determines whether an offset falls inside the half-open range.
    /// </summary>
    public bool Contains(int offset) => offset >= StartOffset && offset < EndOffset;

    /// <summary>
    /// Determines whether an offset is after the start and no later than the end;
    /// useful for a caret immediately after a rendered value.
    /// </summary>
    public bool ContainsOrEndsAt(int offset) => offset > StartOffset && offset <= EndOffset;

    /// <summary>
    /// Determines whether two query positions intersect. An empty query position
    /// intersects only when the range contains it.
    /// </summary>
    public bool Intersects(int startOffset, int endOffset)
    {
        // Query ends may come in either order, as from a selection dragged backwards; (7, 3) is
        // handled as (3, 7).
        int rangeStart = Math.Min(startOffset, endOffset);
        int rangeEnd = Math.Max(startOffset, endOffset);

        // For an empty query Contains is half-open, so a caret at EndOffset does not intersect,
        // while one at StartOffset does unless the range is itself empty.
        return rangeStart == rangeEnd
            ? Contains(rangeStart)
            : rangeStart < EndOffset && rangeEnd > StartOffset;
    }
}

/// <summary>
/// A lexical argument with its position index, value and serialized range.
/// </summary>
public sealed record TextExpressionArgumentSnapshot(
    int Index,
    string Value,
    TextExpressionRange Range);

/// <summary>
/// One pipe-delimited formatter member. The bucket is verbatim metadata and this
/// token performs no formatting itself.
/// </summary>
public sealed record TextExpressionFormatterToken(
    string SerializedText,
    string Name,
    TextExpressionFormatterBucket Bucket,
    IReadOnlyList<string> Arguments,
    int Index)
{
    /// <summary>
    /// Exact serialized member.
    /// </summary>
    public string SerializedText { get; init; } = SerializedText;

    /// <summary>
    /// Raw token name. Names and arguments are not trimmed or case-folded
    /// by this data model.
    /// </summary>
    public string Name { get; init; } = Name;

    /// <summary>
    /// Classification of the formatter.
    /// </summary>
    public TextExpressionFormatterBucket Bucket { get; init; } = Bucket;

    /// <summary>
    /// Ordered argument segments, retained without validation.
    /// </summary>
    public IReadOnlyList<string> Arguments { get; init; } = Arguments;

    /// <summary>
    /// Zero-based position within the serialized formatter chain.
    /// </summary>
    public int Index { get; init; } = Index;
}

/// <summary>
/// An ordered formatter chain attached to one rendered expression occurrence.
/// </summary>
public sealed record TextExpressionFormatterChain
{
    /// <summary>
    /// An empty non-null chain for expressions without formatter markup.
    /// </summary>
    public static TextExpressionFormatterChain Empty { get; } = new(
        string.Empty,
        Array.Empty<TextExpressionFormatterToken>(),
        true);

    /// <summary>
    /// Creates a chain; null token collections are represented as an empty ordered chain.
    /// </summary>
    public TextExpressionFormatterChain(string serializedText, IReadOnlyList<TextExpressionFormatterToken> tokens, bool isCanonicalOrder)
    {
        // A null serialized text is stored as empty, so SerializedText is never null.
        SerializedText = serializedText ?? string.Empty;
        // A null token list becomes an empty array, so Tokens.Count and HasFormatters never throw;
        // the supplied list itself is kept, not copied.
        Tokens = tokens ?? Array.Empty<TextExpressionFormatterToken>();
        // The flag is taken on trust; the constructor never compares token order with any
        // canonical ordering.
        IsCanonicalOrder = isCanonicalOrder;
    }

    /// <summary>
    /// Exact serialized text of the chain.
    /// </summary>
    public string SerializedText { get; }

    /// <summary>
    /// Ordered tokens.
    /// </summary>
    public IReadOnlyList<TextExpressionFormatterToken> Tokens { get; }

    /// <summary>
    /// Whether the tokens are in canonical order, as supplied by the creator.
    /// </summary>
    public bool IsCanonicalOrder { get; }

    /// <summary>
    /// True when the chain holds at least one token.
    /// </summary>
    public bool HasFormatters => Tokens.Count > 0;
}

/// <summary>
/// Shared, token-neutral badge and label evidence available to editor displays.
/// These strings are descriptors only; no catalog or editor object is referenced.
/// </summary>
public sealed record TextExpressionPresentation(
    string Badge,
    string Label,
    string SecondaryLabel,
    string CssClass,
    string Detail)
{
    /// <summary>
    /// Compact visual that each consumer composes with its own link rendering.
    /// </summary>
    public string Badge { get; init; } = Badge;

    /// <summary>
    /// Primary path/name text.
    /// </summary>
    public string Label { get; init; } = Label;

    /// <summary>
    /// Optional array-index, breadcrumb, or second line for long paths.
    /// </summary>
    public string SecondaryLabel { get; init; } = SecondaryLabel;

    /// <summary>
    /// CSS class applied by the display.
    /// </summary>
    public string CssClass { get; init; } = CssClass;

    /// <summary>
    /// Tooltip text.
    /// </summary>
    public string Detail { get; init; } = Detail;
}
