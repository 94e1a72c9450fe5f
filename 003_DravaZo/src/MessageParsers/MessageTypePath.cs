using DravaZo.BaseTypes;
using Newtonsoft.Json;

namespace DravaZo.MessageParsers
{
    /// <summary>
    /// Pairs a message type with the path of a field in that format.
    /// </summary>
    public class MessageTypePath
    {
        public MessageTypePath() { }
        public MessageTypePath(MessageTypes messageType, string path)
        {
            MessageType = messageType;
            Path = path;
        }

        /// <summary>
        /// The message type represented by this path
        /// </summary>
        public MessageTypes MessageType { get; set; }

        /// <summary>
        /// The path for the specified message type
        /// </summary>
        public string Path { get; set; }
    }
}
