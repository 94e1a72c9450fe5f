/*
 * One XMLParser.Parts entry: an element or attribute path with its 1-based line and start column,
 * serialized text length and attribute flag.
 */
namespace DravaZo.MessageParsers
{
    public class XMLPart
    {
        public XMLPart(int column, int line, int length, string path, bool isAttribute)
        {
            this.Column = column;
            this.Line = line;
            this.Length = length;
            this.Path = path;
            this.IsAttribute = isAttribute;
        }

        public int Column { get; set; }


        public int Line { get; set; }


        public int Length { get; set; }


        public string Path { get; set; }


        public bool IsAttribute { get; set; }
    }
}
