using DravaZo.Integrations;
using System.Linq;

namespace DravaZo
{
    /// <summary>
    /// The 'API' object.
    /// </summary>
    public class DravaZox
    {
        public HL7Message Message { get; private set; }
        public int MyProperty { get; set; }

        /// <summary>
        /// Creates an hl7 message from the string.
        /// </summary>
        /// <param name="message"></param>
        public void SetMessage(string message)
        {
            // The second argument is passed as true; its meaning is set by the HL7Message
            // constructor.
            Message = new HL7Message(message, true);
        }

        /// <summary>
        /// The raw text of a message, as a string.
        /// </summary>
        public string HL7Message { get; set; }

        /// <summary>
        /// Describes the current field, the current segment header and the current path of the message.
        /// </summary>
        /// <returns>
        /// A readable description of the current location.
        /// </returns>
        public override string ToString()
        {
            // Throws NullReferenceException if SetMessage has not been called, since Message is
            // only assigned there.
            return "Current Field = " + (Message.CurrentSegment != null && Message.CurrentSegment.CurrentField != null ? Message.CurrentSegment.CurrentField.ToString() : "null") +
                "\r\nCurrent Segment header = " + (Message.CurrentSegment != null ? Message.CurrentSegment.Header : "null") +
                "\r\nlocation Code = " + Message.GetCurrentPath();
        }
    }

    /// <summary>
    /// A character range within the document text: Start is the offset of the first character and
    /// Length is the count of characters.
    /// </summary>
    public class PositionInTheDocument
    {
        public PositionInTheDocument(int start, int length)
        {
            Start = start;
            Length = length;
        }
        public int Start { get; set; }
        public int Length { get; set; }
    }
}
