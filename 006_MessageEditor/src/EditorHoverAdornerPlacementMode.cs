namespace MessageEditor
{
    /// <summary>
    /// Which side of the pointer the editor's hover card prefers. AuthoritativeOrderSegmentFocus lets the
    /// card follow the pointer and flip sides past the middle of the editor.
    /// </summary>
    public enum EditorHoverAdornerPlacementMode
    {
        Left,
        Right,
        AuthoritativeOrderSegmentFocus
    }
}
