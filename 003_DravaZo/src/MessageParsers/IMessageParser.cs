/*
 * Gives read access to a parsed message's header text, as HL7Message's MSH line.
 */
using DravaZo.BaseTypes;
using DravaZo.CommonFields;
using DravaZo.Integrations.MessageTypeOptions;
using DravaZo.MessageParsers;
using MessageEditor;

namespace DravaZo.MessageParsers
{
    public interface IMessageParser
    {
        string Header { get; }
    }
}
