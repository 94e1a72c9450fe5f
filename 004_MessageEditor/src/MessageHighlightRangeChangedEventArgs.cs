/*
 * Carries the highlighter type and its new range, which defaults to an unscoped empty range.
 */
using System;

namespace MessageEditor
{
    public sealed class MessageHighlightRangeChangedEventArgs : EventArgs
    {
        public HighlighterType HighlighterType { get; set; }

        public MessageHighlightRange Range { get; set; } = MessageHighlightRange.Empty();
    }
}
