using System;
using System.Collections.Generic;
using System.Linq;

namespace MessageEditor;

/// <summary>
/// Holds explicit editor tokens while preserving the original text document losslessly.
/// </summary>
public sealed record TextExpressionDocument
{
    /// <summary>Creates a document from its original text and tokens.</summary>
    /// <param name="originalText">The original document text that serialization must return unchanged.</param>
    /// <param name="tokens">The tokens supplied for this document in original text order.</param>
    public TextExpressionDocument(string originalText, IReadOnlyList<TextExpressionToken> tokens)
    {
        // Null text becomes empty, so Serialize never returns null and an empty document has no
        // usable offsets.
        OriginalText = originalText ?? string.Empty;
        // Token order and non-overlap are not checked; both Find methods return the first match in
        // list order.
        Tokens = tokens ?? Array.Empty<TextExpressionToken>();
    }

    /// <summary>Gets the exact original text; this document model does not normalize or reformat it.</summary>
    public string OriginalText { get; }

    /// <summary>Gets the provided token collection without inferring any additional tokens.</summary>
    public IReadOnlyList<TextExpressionToken> Tokens { get; }

    /// <summary>Returns the unchanged original document text.</summary>
    public string Serialize() => OriginalText;

    /// <summary>Finds the token whose range contains an absolute character offset, or null when none does.</summary>
    public TextExpressionToken FindTokenAt(int offset) =>
        Tokens.FirstOrDefault(token => token.Range.Contains(offset));

    /// <summary>Finds the token whose exclusive range ends at the supplied absolute character offset.</summary>
    public TextExpressionToken FindTokenEndingAt(int offset) =>
        Tokens.FirstOrDefault(token => token.Range.EndOffset == offset);
}
