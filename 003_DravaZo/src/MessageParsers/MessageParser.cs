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
                case BaseTypes.MessageTypes.Hl7:
                    parser = new HL7Message(message.Text, true);
                    break;
                case BaseTypes.MessageTypes.Xml:
                case BaseTypes.MessageTypes.SOAP:
                    parser = new XMLParser(message.Text);
                    break;
                case BaseTypes.MessageTypes.Csv:
                    parser = new CSVParser(message.Text);
                    break;
                case BaseTypes.MessageTypes.Json:
                case BaseTypes.MessageTypes.ClassicDefinition:
                case BaseTypes.MessageTypes.AdtA01:
                    parser = new JSONParser(message.Text);
                    break;
                case BaseTypes.MessageTypes.Fhir:
                case BaseTypes.MessageTypes.ChCdaR1:
                case BaseTypes.MessageTypes.ChCdaR2:
                case BaseTypes.MessageTypes.Rawtext:
                case BaseTypes.MessageTypes.JsonSchema:
                case BaseTypes.MessageTypes.P5:
                case BaseTypes.MessageTypes.P2:
                case BaseTypes.MessageTypes.Kopiefiles:
                case BaseTypes.MessageTypes.SoupLink:  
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
