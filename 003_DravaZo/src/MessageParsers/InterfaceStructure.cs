/*
 * Holds a saved interface and converts its per-message-type options to and from JSON with
 * Newtonsoft.Json. InterfaceStructure keeps the field tree, the current message type, one options
 * object per type, comments and condition sets. MessageTypeOptionsConverter writes the options
 * keyed by enum name and, on reading, rebuilds each one as the concrete class that its key
 * selects.
 */
using DravaZo.BaseTypes;
using DravaZo.Integrations.Condition;
using DravaZo.Integrations.MessageTypeOptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace DravaZo.MessageParsers
{
    /// <summary>
    /// A saved interface: the field tree with its message type, the options of each message type,
    /// comments and condition sets.
    /// </summary>
    public class InterfaceStructure
    {
        /// <summary>
        /// Parameterless for JSON deserialization; the collections start empty from their
        /// initializers.
        /// </summary>
        public InterfaceStructure()
        {
        }

        public InterfaceStructure(List<StructureField> fields, MessageTypes messageType, IMessageTypeOptions options)
        {
            Fields = fields;
            MessageType = messageType;
            // Null options add no entry, which leaves the dictionary empty; comments and
            // conditions keep their empty defaults.
            if (options != null)
            {
                MessageTypeOptionDictionary[messageType] = options;
            }
        }

        public InterfaceStructure(List<StructureField> fields, MessageTypes messageType, Dictionary<MessageTypes, IMessageTypeOptions> options, List<Comment> comments, List<ConditionSet> conditions)
        {
            Fields = fields;
            MessageType = messageType;
            // Null arguments become empty collections, so these three properties are not null
            // after this constructor.
            MessageTypeOptionDictionary = options ?? new Dictionary<MessageTypes, IMessageTypeOptions>();
            Comments = comments ?? new List<Comment>();
            Conditions = conditions ?? new List<ConditionSet>();
        }

        public List<StructureField> Fields { get; set; } = new List<StructureField>();

        public MessageTypes MessageType { get; set; }

        [JsonConverter(typeof(MessageTypeOptionsConverter))]
        public Dictionary<MessageTypes, IMessageTypeOptions> MessageTypeOptionDictionary { get; set; } = new Dictionary<MessageTypes, IMessageTypeOptions>();

        public List<Comment> Comments { get; set; } = new List<Comment>();

        [JsonConverter(typeof(ConditionSetListConverter))]
        public List<ConditionSet> Conditions { get; set; } = new List<ConditionSet>();
    }

    /// <summary>
    /// Writes the options keyed by message type name and reads each one back as the options class
    /// of its type. Types without an options class, and null options, are skipped.
    /// </summary>
    public class MessageTypeOptionsConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(Dictionary<MessageTypes, IMessageTypeOptions>);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var option in (Dictionary<MessageTypes, IMessageTypeOptions>)value)
            {
                // Null options are left out, so a round trip drops that key rather than keeping a
                // null value.
                if (option.Value != null)
                {
                    // The key is the enum member name, e.g. "HL7V2", which ReadJson parses back.
                    writer.WritePropertyName(option.Key.ToString());
                    serializer.Serialize(writer, option.Value);
                }
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var options = new Dictionary<MessageTypes, IMessageTypeOptions>();
            // Any token other than an object, such as null, gives an empty dictionary instead of
            // failing.
            if (reader.TokenType != JsonToken.StartObject)
            {
                return options;
            }

            foreach (var property in JObject.Load(reader).Properties())
            {
                // Names are matched ignoring case, so "hl7v2" also maps to HL7V2; names that match
                // no member are dropped.
                if (!Enum.TryParse(property.Name, true, out MessageTypes messageType))
                {
                    continue;
                }

                // The concrete class comes from the key: JSON and Unknown share one class, Text
                // and TextWithVariables share another, and any other type gets null and is
                // skipped.
                Type optionsType = messageType switch
                {
                    MessageTypes.HL7V2 => typeof(HL7MessageTypeOptions),
                    MessageTypes.XML => typeof(XMLMessageTypeOptions),
                    MessageTypes.CSV => typeof(CsvMessageTypeOptions),
                    MessageTypes.JSON or MessageTypes.Unknown => typeof(JsonMessageTypeOptions),
                    MessageTypes.DICOM => typeof(DicomMessageTypeOptions),
                    MessageTypes.Text or MessageTypes.TextWithVariables => typeof(TextMessageTypeOptions),
                    _ => null
                };
                if (optionsType != null)
                {
                    // Passing the serializer keeps its settings and converters for the nested
                    // options object.
                    options[messageType] = (IMessageTypeOptions)property.Value.ToObject(optionsType, serializer);
                }
            }
            return options;
        }
    }
}
