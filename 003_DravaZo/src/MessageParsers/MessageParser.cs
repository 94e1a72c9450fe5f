using DravaZo.CommonFields;

namespace DravaZo.MessageParsers
{
    public static class MessageParser
    {
        /// <summary>
        /// Fetch message parser for a specific message type
        /// </summary>
        public static IMessageParser GetMessageParser(MessageEditor.IMessage message)
        {
            IMessageParser parser = null;

            switch (message.MessageType)
            {
                case BaseTypes.MessageTypes.HL7V2:
                    parser = new HL7Message(message.Text, true);
                    break;
                case BaseTypes.MessageTypes.XML:
                    parser = new XMLParser(message.Text);
                    break;
                case BaseTypes.MessageTypes.CSV:
                    parser = new CSVParser(message.Text);
                    break;
                case BaseTypes.MessageTypes.JSON:
                case BaseTypes.MessageTypes.FHIR:
                case BaseTypes.MessageTypes.DICOM:
                    parser = new JSONParser(message.Text);
                    break;
                default:
                    // The structure outline and every other type are read as an indented outline,
                    // so a caller always gets a parser.
                    parser = new MessageStructureParser(message.Text);
                    break;
                case BaseTypes.MessageTypes.Unknown:
                    parser = new HL7Message(message.Text, true);
                    break;
            }

            return parser;
        }
    }
}
