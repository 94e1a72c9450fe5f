/*
 * Shortens text for a hover preview by normalizing line endings to "\n" and keeping at most ten
 * lines. Each line is clipped to 200 characters, and all lines share a 1500-character budget. A
 * clipped line ends in "…", and a final "…" line marks lines left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MessageEditor;

public static class EditorHoverAdornerTextPreview
{
    public const int MaximumVisibleLines = 10;
    public const int MaximumCharactersPerLine = 200;
    public const int MaximumCharacters = 1500;

    public static string Format(string? value)
    {
        string source = (value ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        if (source.Length == 0)
            return string.Empty;

        string[] lines = source.Split('\n');
        bool moreLines = lines.Length > MaximumVisibleLines;
        // With more than ten lines, one slot is kept for the trailing "…" line; for example, 12
        // lines show 9 lines plus "…".
        int linesToRead = moreLines ? MaximumVisibleLines - 1 : MaximumVisibleLines;
        var preview = new List<string>(MaximumVisibleLines);
        // Holds the characters still allowed and counts down from 1500.
        int charactersRead = MaximumCharacters;

        foreach (string line in lines.Take(linesToRead))
        {
            int count = Math.Min(Math.Min(line.Length, MaximumCharactersPerLine), charactersRead);
            string visibleLine = line[..count];
            if (count < line.Length)
                visibleLine = visibleLine.TrimEnd() + "…";
            preview.Add(visibleLine);
            charactersRead -= count;
            if (charactersRead == 0)
            {
                // Example: with eight 200-character lines, the eighth gets 100 characters and the
                // budget reaches 0; all eight lines are shown, so no "…" line is added.
                moreLines = lines.Length > preview.Count;
                break;
            }
        }

        if (moreLines && preview.Count < MaximumVisibleLines)
            preview.Add("…");

        return string.Join("\n", preview.Take(MaximumVisibleLines));
    }
}
