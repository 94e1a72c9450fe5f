/*
 * Extends StructureField with state that Newtonsoft.Json leaves out of serialized output. Every
 * constructor and the static merge forward to StructureField, so names, paths and sample values
 * are held by the base class. XMLParser builds trees of these while inferring a structure from a
 * sample document, and it casts children back to this type.
 */
using System.Linq;
using DravaZo.Integrations.MessageTypeOptions;

namespace DravaZo.MessageParsers
{
    public class StructureFieldUI : StructureField
    {
        public StructureFieldUI() : base()
        { }

        public StructureFieldUI(string name, int lineNumber, int startCharacter, string path) : base(name, lineNumber, startCharacter, path)
        { }

        public StructureFieldUI(string name, string description, string sampleValue, string structurePath, BaseTypes.MessageTypes sampleMessageType, string messageTypePath) : base(name, description, sampleValue, structurePath, sampleMessageType, messageTypePath)
        { }

        public StructureFieldUI(string name, string description, string structurePath, BaseTypes.MessageTypes sampleMessageType, string messageTypePath) : base(name, description, structurePath, sampleMessageType, messageTypePath)
        { }


        public StructureFieldUI(string name, string description, string sampleValue, string structurePath, BaseTypes.MessageTypes sampleMessageType, string messageTypePath, IFieldMessageTypeOptions options) : base(name, description, sampleValue, structurePath, sampleMessageType, messageTypePath, options)
        { }

        public StructureFieldUI(string name, string description, string sampleValue, string structurePath, BaseTypes.MessageTypes sampleMessageType, IFieldMessageTypeOptions options) : base(name, description, sampleValue, structurePath, sampleMessageType, options)
        { }

        public StructureFieldUI(string name, string description, string sampleValue, string structurePath) : base(name, description, sampleValue, structurePath)
        { }

        private StructureFieldUI(string name, string description, string sampleValue) : base(name, description, sampleValue)
        { }


        /// <summary>
        /// The five JsonIgnore properties are skipped when serializing and left at their defaults
        /// when deserializing, so they never persist with a structure.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsHighlighted { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool IsSelected { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool IsInvalid { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string ValidationCssClass { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public int Depth { get; set; }

        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Merge a field parsed from a message with a pre existing field in the interface definition for design-time purposes
        /// </summary>
        public static void MergeParsedField(StructureFieldUI item, StructureFieldUI oldfield)
        {
            // Only the base merge runs; the JsonIgnore properties get no handling of their own
            // here.
            StructureField.MergeParsedField(item, oldfield);
        }
    }
}
