/*
 * Describes a named field, with a display name, that keeps options and paths per message type,
 * keyed by MessageTypes.
 */
using DravaZo.BaseTypes;
using DravaZo.Integrations.MessageTypeOptions;
using System.Collections.Generic;

namespace DravaZo.MessageParsers
{
    public interface IFieldMessageTypeOptionsSupport
    {
        /// <summary>
        /// Dictionary keys are unique, so the map holds at most one IFieldMessageTypeOptions for
        /// each MessageTypes value.
        /// </summary>
        Dictionary<MessageTypes, IFieldMessageTypeOptions> MessageTypeOptions { get; set; }
        string Name { get; set; }
        string DisplayName { get; set; }
        IFieldMessageTypeOptions MessageTypeOption(MessageTypes messageType);
        IFieldMessageTypeOptions MessageTypeOptionsCreateIfNotExist(MessageTypes messageType);
        IFieldMessageTypeOptions MessageTypeOptionSet(IFieldMessageTypeOptions options, MessageTypes messageType);
        string MessageTypePath(MessageTypes messageType);
        void MessageTypePathSet(string path, MessageTypes messageType);
    }
}
