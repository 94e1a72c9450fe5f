/*
 * A highlighter control that can also highlight a range with a given highlight kind.
 */
using System.Threading.Tasks;

namespace MessageEditor
{
    public interface IMessageHighlighterRangeControl : IMessageHighlighterControl
    {
        Task HighlightRange(MessageHighlightRange range, HighlighterType highlighterType);
    }
}
