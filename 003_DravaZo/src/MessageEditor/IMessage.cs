/*
 * Describes a message as read-write text plus its MessageTypes value.
 */
using DravaZo.BaseTypes;

namespace MessageEditor
{
	public interface IMessage
	{
		string Text { get; set; }

		MessageTypes MessageType { get; set; }
	}
}
