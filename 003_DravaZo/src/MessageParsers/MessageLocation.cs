namespace DravaZo.MessageParsers
{
    /// <summary>
    /// Where a part sits in a message text. HL7 gives a whole-text offset and length; the other
    /// parsers give a 1-based line and column with a length, and JSON also gives the end of an
    /// object or array.
    /// </summary>
    public class MessageLocation
    {
        public MessageLocation(int start, int length)
        {
            MessageLocationType = MessageLocationTypes.StartAndLength;
            Start = start;
            Length = length;
        }

        public MessageLocation(int line, int column, int length)
        {
            MessageLocationType = MessageLocationTypes.LineAndColumnAndLength;
            Line = line;
            Column = column;
            Length = length;
        }

        /// <summary>
        /// The end values are only used when an end line is given.
        /// </summary>
        public MessageLocation(int line, int column, int length, int endLine, int endColumn, int lengthAfterEndPosition) : this(line, column, length)
        {
            if (endLine > 0)
            {
                MessageLocationType = lengthAfterEndPosition > 0
                    ? MessageLocationTypes.LineColumnAndEndLineColumnAndLengthAfterEndPosition
                    : MessageLocationTypes.LineColumnAndEndLineColumn;
                EndLine = endLine;
                EndColumn = endColumn;
                LengthAfterEndPosition = lengthAfterEndPosition;
            }
        }

        public MessageLocationTypes MessageLocationType { get; set; }
        public int Start { get; set; }
        public int Length { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public int EndLine { get; set; }
        public int EndColumn { get; set; }
        public int LengthAfterEndPosition { get; set; }
    }
}
