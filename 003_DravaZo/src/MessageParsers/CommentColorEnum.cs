/*
 * Six colours with implicit values from White at 0 to Grey at 5.
 */
namespace DravaZo.MessageParsers
{
    public enum CommentColorEnum
    {
        White,
        Blue,
        Green,
        Yellow,
        Red,
        Grey
    }
}
