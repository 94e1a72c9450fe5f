using System;
using System.Globalization;
using System.Linq;

namespace MessageEditor;

/// <summary>
/// Shared atomic-token editing policy for structured text expressions.
///
/// This class deliberately contains no UI, JS interop, Monaco, Radzen, Blazor component state, or host
/// integration behavior. Backspace and delete select/remove whole expression tokens, while ordinary
/// left/right movement steps over them as single editing units.
///
/// The caret/backspace rules are intentionally conservative at the exact boundary before a token. That is
/// where Monaco and host text editors can accidentally perform character deletion even though the visible
/// structured token should be treated as a single retained unit. TextElements are used for non-expression
/// fallback movement so emoji and combining-character clusters remain whole when no structured token applies.
/// </summary>
public static class TextExpressionAtomicEditing
{
    public static TextExpressionRange ExpandSelection(
        TextExpressionDocument document,
        int selectionStart,
        int selectionEnd)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // Offsets are ordered and clamped to the text length, so reversed or out-of-range
        // selections still give a valid range.
        var start = Clamp(Math.Min(selectionStart, selectionEnd), 0, document.OriginalText.Length);
        var end = Clamp(Math.Max(selectionStart, selectionEnd), 0, document.OriginalText.Length);

        if (start == end)
        {
            // A collapsed caret inside a token expands to the whole token. Otherwise the empty
            // range is returned unchanged.
            var tokenAtCaret = document.FindTokenAt(start);
            return tokenAtCaret is null
                ? new TextExpressionRange(start, end)
                : tokenAtCaret.Range;
        }

        var adjustedStart = start;
        var adjustedEnd = end;

        // This is a single pass over Tokens. A token that only intersects after an earlier token
        // widened the range is caught only if it comes later in the sequence.
        foreach (var token in document.Tokens)
        {
            if (!token.Range.Intersects(adjustedStart, adjustedEnd))
            {
                continue;
            }

            adjustedStart = Math.Min(adjustedStart, token.Range.StartOffset);
            adjustedEnd = Math.Max(adjustedEnd, token.Range.EndOffset);
        }

        return new TextExpressionRange(adjustedStart, adjustedEnd);
    }

    public static TextExpressionRange GetBackspaceRange(
        TextExpressionDocument document,
        int selectionStart,
        int selectionEnd)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (selectionStart != selectionEnd)
        {
            return ExpandSelection(document, selectionStart, selectionEnd);
        }

        var caret = Clamp(selectionStart, 0, document.OriginalText.Length);
        // At offset 0 there is nothing before the caret, so the range is empty and nothing is
        // deleted.
        if (caret == 0)
        {
            return new TextExpressionRange(caret, caret);
        }

        // ContainsOrEndsAt lets a caret sitting just after a token remove the whole token, not its
        // last character.
        var tokenEndingAtCaret = document.Tokens.FirstOrDefault(candidate => candidate.Range.ContainsOrEndsAt(caret));
        if (tokenEndingAtCaret is not null)
        {
            return tokenEndingAtCaret.Range;
        }

        return GetBackspaceTextElementRange(document.OriginalText, caret);
    }

    public static TextExpressionRange GetDeleteRange(
        TextExpressionDocument document,
        int selectionStart,
        int selectionEnd)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (selectionStart != selectionEnd)
        {
            return ExpandSelection(document, selectionStart, selectionEnd);
        }

        var caret = Clamp(selectionStart, 0, document.OriginalText.Length);
        // At the end of the text there is nothing to delete forward, so the range is empty.
        if (caret >= document.OriginalText.Length)
        {
            return new TextExpressionRange(caret, caret);
        }

        // FindTokenAt is used here instead of ContainsOrEndsAt, so a caret just after a token
        // deletes the following text, not that token.
        var tokenAtCaret = document.FindTokenAt(caret);
        if (tokenAtCaret is not null)
        {
            return tokenAtCaret.Range;
        }

        return GetDeleteTextElementRange(document.OriginalText, caret);
    }

    public static int MoveLeft(TextExpressionDocument document, int caretOffset)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        var caret = Clamp(caretOffset, 0, document.OriginalText.Length);
        var tokenEndingAtCaret = document.Tokens.FirstOrDefault(candidate => candidate.Range.ContainsOrEndsAt(caret));
        // Moving left past a token jumps to its start. Otherwise the caret steps back by one text
        // element.
        return tokenEndingAtCaret?.Range.StartOffset ?? GetBackspaceTextElementRange(document.OriginalText, caret).StartOffset;
    }

    public static int MoveRight(TextExpressionDocument document, int caretOffset)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        var caret = Clamp(caretOffset, 0, document.OriginalText.Length);
        var tokenAtCaret = document.FindTokenAt(caret);
        // Moving right onto a token jumps to its end. Otherwise the caret steps forward by one
        // text element.
        return tokenAtCaret?.Range.EndOffset ?? GetDeleteTextElementRange(document.OriginalText, caret).EndOffset;
    }

    /// <summary>
    /// Returns true if select-all or a drag-to-start/end selection should keep a token decoration in
    /// its selected state. Integrations can check this when applying faint selected-token background
    /// decorations without coupling the token policy to Monaco objects themselves.
    /// </summary>
    public static bool SelectionKeepsTokenActive(
        TextExpressionDocument document,
        int activeTokenStartOffset,
        int selectionStart,
        int selectionEnd)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        var start = Clamp(Math.Min(selectionStart, selectionEnd), 0, document.OriginalText.Length);
        var end = Clamp(Math.Max(selectionStart, selectionEnd), 0, document.OriginalText.Length);

        var activeToken = document.Tokens.FirstOrDefault(candidate => candidate.Range.StartOffset == activeTokenStartOffset);
        // This is true only when the selection matches the active token exactly, bound to bound,
        // in either direction.
        return activeToken is not null && start == activeToken.Range.StartOffset && end == activeToken.Range.EndOffset;
    }

    private static TextExpressionRange GetBackspaceTextElementRange(string text, int caret)
    {
        if (caret <= 0 || text.Length == 0)
        {
            return new TextExpressionRange(0, 0);
        }

        // ParseCombiningCharacters gives the start index of each text element, ascending and
        // starting at 0, which is what the binary search requires.
        var boundaries = StringInfo.ParseCombiningCharacters(text);
        var exactIndex = Array.BinarySearch(boundaries, caret);
        if (exactIndex >= 0)
        {
            var previousIndex = exactIndex - 1;
            // For a caret on a boundary, the range runs back to the previous element start. For
            // example, boundaries [0,2,3] with caret 3 give (2,3).
            return previousIndex >= 0
                ? new TextExpressionRange(boundaries[previousIndex], caret)
                : new TextExpressionRange(caret, caret);
        }

        if (caret == text.Length)
        {
            return new TextExpressionRange(boundaries[boundaries.Length - 1], caret);
        }

        // For a caret inside an element, ~exactIndex is the next boundary's index, so the range
        // covers the whole element the caret splits.
        var insertionPoint = ~exactIndex;
        var startIndex = Math.Max(0, insertionPoint - 1);
        var endOffset = startIndex + 1 < boundaries.Length ? boundaries[startIndex + 1] : text.Length;
        return new TextExpressionRange(boundaries[startIndex], endOffset);
    }

    private static TextExpressionRange GetDeleteTextElementRange(string text, int caret)
    {
        if (caret >= text.Length || text.Length == 0)
        {
            return new TextExpressionRange(text.Length, text.Length);
        }

        var boundaries = StringInfo.ParseCombiningCharacters(text);
        var exactIndex = Array.BinarySearch(boundaries, caret);
        // A caret inside an element snaps back to that element's start, so the whole cluster is
        // deleted.
        var stringInfoIndex = exactIndex >= 0 ? exactIndex : Math.Max(0, ~exactIndex - 1);
        var endOffset = stringInfoIndex + 1 < boundaries.Length ? boundaries[stringInfoIndex + 1] : text.Length;
        return new TextExpressionRange(boundaries[stringInfoIndex], endOffset);
    }

    private static int Clamp(int value, int minimum, int maximum)
    {
        return Math.Min(Math.Max(value, minimum), maximum);
    }
}
