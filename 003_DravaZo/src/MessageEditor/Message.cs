/*
 * Pairs a message's text with its format type; both stay settable after construction.
 */
using DravaZo.BaseTypes;

namespace MessageEditor
{
	public class Message : IMessage
	{
		public Message(string text, MessageTypes messageType)
		{
			Text = text;
			MessageType = messageType;
		}

		public string Text { get; set; }

		public MessageTypes MessageType { get; set; }
	}
}
