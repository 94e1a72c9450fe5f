/*
 * Names the kinds of highlight that a path or range can carry.
 */
namespace MessageEditor
{
    public enum HighlighterType
    {
        MouseMove,
        Selected,
        Navigational,
        Validation
    }
}
