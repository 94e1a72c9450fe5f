/*
 * Four ways to express a location, from start-and-length to line and column ranges.
 */
namespace DravaZo.MessageParsers
{
    public enum MessageLocationTypes
    {
        StartAndLength,
        LineAndColumnAndLength,
        LineColumnAndEndLineColumn,
        LineColumnAndEndLineColumnAndLengthAfterEndPosition
    }
}
