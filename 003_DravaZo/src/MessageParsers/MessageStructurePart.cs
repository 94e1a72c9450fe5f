/*
 * Records where a parsed path sits in the message text: its start line and column and its name
 * length, plus, for a repeated path, where the latest repeat begins.
 */
namespace DravaZo.MessageParsers
{
    public class MessageStructurePart
    {
        public MessageStructurePart(int column, int line, int length, string path)
        {
            this.Column = column;
            this.Line = line;
            this.Length = length;
            this.Path = path;
        }

        public int Column { get; set; }
        public int Line { get; set; }
        public int EndColumn { get; set; }
        public int EndLine { get; set; }
        public int LengthAfterEndPosition { get; set; }
        public int Length { get; set; }
        public string Path { get; set; }
    }
}
