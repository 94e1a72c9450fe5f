/*
 * Declares two enums. PartTypes starts at unknown and PathTypes fixes None at zero, so their
 * default values are unknown and None.
 */
namespace DravaZo
{
    public enum PartTypes
    {
        unknown,
        Segment,
        Field,
        RepeatField,
        Component,
        SubComponent
    }

    public enum PathTypes
    {
        None = 0,
        Segment,
        SegmentIndex,
        Field,
        FieldRepeatIndex,
        Component,
        SubComponent,
        Hyphen,
        Dot
    };
}
