/*
 * A highlighter control that also reports whether its highlighting is active.
 */
namespace MessageEditor
{
    public interface IMessageHighlighterActivationControl : IMessageHighlighterControl
    {
        bool IsMessageHighlighterActive { get; }
    }
}
