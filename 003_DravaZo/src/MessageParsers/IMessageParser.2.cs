using System.Linq;


namespace DravaZo.MessageParsers
{
    public interface IMessageParser
    {

        /// <summary>
        /// Sets the raw message text to be parsed
        /// </summary>
        void SetMessage(string text);

        /// <summary>
        /// The raw message text
        /// </summary>
        string Text { get; }


        /// <summary>
        /// Gets a path from a specified line and column
        /// </summary>
        string GetPathAtLocation(int column, int line);

        /// <summary>
        /// Gets the location within the message text for a specified path of a part of the object
        /// </summary>
        MessageLocation GetLocationByPath(string path);

    }
}
