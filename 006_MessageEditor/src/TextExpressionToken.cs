using System;
using System.Collections.Generic;

namespace MessageEditor;

/// <summary>
/// Represents one exact textual expression range that editor surfaces can classify without altering source text.
/// </summary>
public sealed record TextExpressionToken
{
    /// <summary>Creates a token from caller-supplied values.</summary>
    /// <param name="kind">The exact workflow expression kind supplied by the caller.</param>
    /// <param name="range">The exact source range covered by this token.</param>
    /// <param name="serializedText">The exact serialized expression text, supplied without normalization.</param>
    /// <param name="body">The exact body content supplied by the caller.</param>
    /// <param name="target">The exact target text for retain expressions, or an empty string when no target is present.</param>
    /// <param name="variableArguments">Exact variable argument snapshots associated with this token.</param>
    /// <param name="formatters">Exact formatter chain snapshot associated with this token.</param>
    /// <param name="resolutionState">The currently assigned resolution state.</param>
    /// <param name="presentation">The currently assigned display presentation.</param>
    public TextExpressionToken(
        TextVariableExpressionKind kind,
        TextExpressionRange range,
        string serializedText,
        string body,
        string target,
        IReadOnlyList<TextExpressionArgumentSnapshot> variableArguments,
        TextExpressionFormatterChain formatters,
        TextExpressionResolutionState resolutionState,
        TextExpressionPresentation presentation)
    {
        // Kind and ResolutionState are value types taken as given, so out-of-range enum values
        // pass through unchecked.
        Kind = kind;
        // Range and Presentation are required and throw on null; every other reference argument
        // falls back to an empty value instead.
        Range = range ?? throw new ArgumentNullException(nameof(range));
        // Null serialized text becomes empty, so a delete intent built from this token then
        // expects zero characters of source text.
        SerializedText = serializedText ?? string.Empty;
        Body = body ?? string.Empty;
        // Tokens other than retain expressions are expected to carry an empty target, so null and
        // "no target" look the same here.
        Target = target ?? string.Empty;
        // The caller's list is stored as is, not copied, so changes the caller makes later show
        // through this record.
        VariableArguments = variableArguments ?? Array.Empty<TextExpressionArgumentSnapshot>();
        Formatters = formatters ?? TextExpressionFormatterChain.Empty;
        ResolutionState = resolutionState;
        Presentation = presentation ?? throw new ArgumentNullException(nameof(presentation));
    }

    public TextVariableExpressionKind Kind { get; }

    public TextExpressionRange Range { get; }

    public string SerializedText { get; }

    public string Body { get; }

    public string Target { get; }

    public IReadOnlyList<TextExpressionArgumentSnapshot> VariableArguments { get; }

    public TextExpressionFormatterChain Formatters { get; }

    public TextExpressionResolutionState ResolutionState { get; }

    public TextExpressionPresentation Presentation { get; }

    /// <summary>
    /// Always true, so editors must treat the whole range as one unit and never put the caret
    /// inside it.
    /// </summary>
    public bool IsAtomic => true; // Atomicity is an invariant of every token by design.
}
