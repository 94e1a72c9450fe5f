/*
 * Declares the handler signature for events that carry TextUpdatedEventArgs, with the sender
 * passed first.
 */
namespace DravaZo
{
    public delegate void TextUpdatedEventHandler(object sender, TextUpdatedEventArgs e);
}
