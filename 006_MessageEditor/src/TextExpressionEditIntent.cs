using System;

namespace MessageEditor;

/// <summary>
/// Represents a precise proposed edit for one exact source range without applying it to a document.
/// </summary>
public sealed record TextExpressionEditIntent
{
    /// <summary>Creates an edit intent from caller-supplied values.</summary>
    /// <param name="kind">The caller-specified action type to perform.</param>
    /// <param name="target">The exact source range affected by this intent.</param>
    /// <param name="expectedText">The exact original source text expected within <paramref name="target"/>; no matching is attempted.</param>
    /// <param name="value">Optional replacement or detail text; null is normalized to an empty string.</param>
    /// <param name="argumentIndex">The caller-specified variable argument index.</param>
    /// <param name="formatterBucket">The caller-specified formatter bucket, when one is applicable.</param>
    /// <param name="formatterIndex">The caller-specified formatter index.</param>
    public TextExpressionEditIntent(
        TextExpressionActionKind kind,
        TextExpressionRange target,
        string expectedText,
        string value = "",
        int argumentIndex = -1,
        TextExpressionFormatterBucket? formatterBucket = null,
        int formatterIndex = -1)
    {
        // No checks run here; consistency between kind, range and indexes is reported later by
        // IsValid rather than enforced.
        Kind = kind;
        Target = target ?? throw new ArgumentNullException(nameof(target));
        // Null expected text becomes empty, which only passes IsValid for a zero-length target
        // range.
        ExpectedText = expectedText ?? string.Empty;
        Value = value ?? string.Empty;
        ArgumentIndex = argumentIndex;
        // The bucket stays nullable because IsValid needs HasValue to tell formatter actions
        // missing a bucket from ones that have one.
        FormatterBucket = formatterBucket;
        FormatterIndex = formatterIndex;
    }

    public TextExpressionActionKind Kind { get; }

    public TextExpressionRange Target { get; }

    public string ExpectedText { get; }

    public string Value { get; }

    public int ArgumentIndex { get; }

    public TextExpressionFormatterBucket? FormatterBucket { get; }

    public int FormatterIndex { get; }

    /// <summary>Gets a value indicating whether this intent contains consistent range, text, and caller-selected action details.</summary>
    public bool IsValid =>
        Target.Length == ExpectedText.Length &&
        (Kind != TextExpressionActionKind.ChangeVariableArgument || ArgumentIndex >= 0) &&
        ((Kind != TextExpressionActionKind.AddOrChangeFormatter && Kind != TextExpressionActionKind.RemoveFormatter) || FormatterBucket.HasValue) &&
        (Kind != TextExpressionActionKind.RemoveFormatter || FormatterIndex >= 0);

    /// <summary>Creates a delete intent for an exact token source range and its original text.</summary>
    public static TextExpressionEditIntent Delete(TextExpressionToken token) =>
        new(TextExpressionActionKind.DeleteExpression, token.Range, token.SerializedText);
}
