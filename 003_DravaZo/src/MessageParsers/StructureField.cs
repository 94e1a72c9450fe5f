/*
 * Models one field of a message structure and holds the JSON converters that persist it with
 * Newtonsoft.Json. A field keeps its sample values, per-message-type paths and options,
 * validators, comments, child fields and the runtime values gathered from bindings. Templates read
 * samples through SampleValueGet, which cycles through the stored list and sends binding-style
 * samples to an optional resolver delegate. MergeParsedField moves the documented parts of an
 * older field onto a freshly parsed one, while parsed position and children stay. The four
 * converters write these members compactly: single-entry lists as scalars, options only when not
 * all-default, validators keyed by a short name, and paths on one line.
 */
using DravaZo.Integrations;
using DravaZo.Integrations.Condition;
using DravaZo.Integrations.MessageTypeOptions;
using DravaZo.Integrations.Validation;
using DravaZo.BaseTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace DravaZo.MessageParsers
{
    /// <summary>
    /// A field of a message structure (the field is pointed to by a StructurePath)
    /// </summary>
    public class StructureField : IFieldMessageTypeOptionsSupport, IStructureField
    {
        /// <summary>
        /// Upper limit applied by the SampleRepeatCount setter; larger assigned values are cut down
        /// to this.
        /// </summary>
        public const int MaxSampleRepeatCount = 10;

        public StructureField() { }
        public StructureField(string name, int lineNumber, int startCharacter, string path)
        { Name = name; LineNumber = lineNumber; StartCharacter = startCharacter; StructurePath = path; }
        /// <summary>
        /// The public overloads chain down to the protected name/description/sample constructor,
        /// then record a path and/or options for the given message type.
        /// </summary>
        public StructureField(string name, string description, string sampleValue, string structurePath, MessageTypes sampleMessageType, string messageTypePath) : this(name, description, sampleValue, structurePath)
        { MessageTypePathSet(messageTypePath, sampleMessageType); }
        public StructureField(string name, string description, string structurePath, MessageTypes sampleMessageType, string messageTypePath) : this(name, description, "", structurePath, sampleMessageType, messageTypePath)
        { MessageTypePathSet(messageTypePath, sampleMessageType); }
        public StructureField(string name, string description, string sampleValue, string structurePath, MessageTypes sampleMessageType, string messageTypePath, IFieldMessageTypeOptions options) : this(name, description, sampleValue, structurePath)
        { MessageTypeOptionSet(options, sampleMessageType); MessageTypePathSet(messageTypePath, sampleMessageType); }
        public StructureField(string name, string description, string sampleValue, string structurePath, MessageTypes sampleMessageType, IFieldMessageTypeOptions options) : this(name, description, sampleValue, structurePath)
        { MessageTypeOptionSet(options, sampleMessageType); }
        public StructureField(string name, string description, string sampleValue, string structurePath) : this(name, description, sampleValue)
        { StructurePath = structurePath; }
        /// <summary>
        /// A null sampleValue leaves SampleValues null, while an empty string creates a one-item
        /// list holding "".
        /// </summary>
        protected StructureField(string name, string description, string sampleValue)
        {
            Name = name;
            Description = description;
            if (sampleValue != null)
                SampleValueAdd(sampleValue);
        }

        string name = "", description = "", displayName = "";
        int sampleRepeatCount = 1;

        /// <summary>
        /// Name of the field
        /// </summary>
        [DefaultValue("")]
        public string Name
        {
            get { return name; }
            // Null is stored as "", so Name never returns null; Description and DisplayName below
            // follow the same rule.
            set { name = value == null ? "" : value; }
        }
        /// <summary>
        /// Description of the field
        /// </summary>
        [DefaultValue("")]
        public string Description { get { return description; } set { description = value == null ? "" : value; } }
        /// <summary>
        /// Alternative display name of the field (used by DravaZo Studio)
        /// </summary>
        [DefaultValue("")]
        public string DisplayName { get { return displayName; } set { displayName = value == null ? "" : value; } }
        /// <summary>
        /// the DataType of the field
        /// </summary>
        [DefaultValue(Integrations.DataTypes.Unknown)]
        public Integrations.DataTypes DataType { get; set; }
        public override string ToString() { return Name; }


        /// <summary>
        /// A sample value returned for the field when creating a payload from a template
        /// </summary>
        [JsonIgnore]
        public string SampleValue
        {
            get
            {
                // Always the first stored sample, whichever item is later asked for through
                // SampleValueGet.
                if (SampleValues != null && SampleValues.Count > 0) return SampleValues[0];
                return null;
            }
        }
        /// <summary>
        /// All of the sample values returned for the field when creating a payload from a template
        /// </summary>
        [JsonConverter(typeof(SingleOrArrayConverter<string>))]
        public List<string> SampleValues { get; set; }

        /// <summary>
        /// A delegete to set a method for resolving bindings in a sample value
        /// </summary>
        [JsonIgnore]
        public Func<string, int, int?, string> SampleValueResolver { get; set; }

        /// <summary>
        /// Adds a sample value for the field when creating a payload from a template
        /// </summary>
        public void SampleValueAdd(string value, int? maxSampleValues = null)
        {
            // The list is created lazily, so a field built without samples keeps SampleValues null
            // until the first add.
            if (SampleValues == null) SampleValues = new List<string>();
            // With no limit every value is appended, duplicates and nulls included; with a limit
            // the bounded replacement rule below applies.
            if (maxSampleValues.HasValue)
            {
                AddSampleValueWithDistinctPreference(SampleValues, value, maxSampleValues.Value);
            }
            else
            {
                SampleValues.Add(value);
            }
        }

        /// <summary>
        /// Keeps at most maxSampleValues entries and, once full, favours variety by overwriting a
        /// repeated entry. Example with max 3: ["a","a","b"] plus "c" finds index 1 as the first
        /// repeat and gives ["a","c","b"]; adding "b" instead changes nothing because it already
        /// exists.
        /// </summary>
        static void AddSampleValueWithDistinctPreference(List<string> values, string value, int maxSampleValues)
        {
            // A limit of zero or below is treated as 1, so at least one sample is always kept.
            int capacity = Math.Max(1, maxSampleValues);
            // On this path null is stored as "", so a null and an empty string count as the same
            // value in the checks below.
            string candidate = value ?? string.Empty;

            // Below capacity the value is appended even if it repeats an existing entry.
            if (values.Count < capacity)
            {
                values.Add(candidate);
                return;
            }

            // The list is full and already contains this exact value (ordinal, case-sensitive), so
            // the new value is dropped.
            if (values.Exists(existing => string.Equals(existing, candidate, StringComparison.Ordinal)))
            {
                return;
            }

            // When the full list has no repeats the new value is dropped, so the first distinct
            // values win.
            int duplicateIndex = FindEarliestDuplicateIndex(values);
            if (duplicateIndex >= 0)
            {
                values[duplicateIndex] = candidate;
            }
        }

        /// <summary>
        /// Returns the index of the second occurrence of the first value seen twice, or -1 when
        /// every entry is distinct; null and "" are treated as equal.
        /// </summary>
        static int FindEarliestDuplicateIndex(List<string> values)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < values.Count; i++)
            {
                string current = values[i] ?? string.Empty;
                if (!seen.Add(current)) return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns a sample value for a specific item when creating a payload from a template
        /// </summary>
        public string SampleValueGet(int item)
        {
            return SampleValueGet(item, null);
        }
        /// <summary>
        /// Samples repeat cyclically: with 3 stored values, item 7 reads index 7 % 3 = 1. Returns
        /// null when there are no samples.
        /// </summary>
        public string SampleValueGet(int item, int? setIdIndex)
        {
            if (SampleValues != null && SampleValues.Count > 0)
            {
                string sample = null;
                if (SampleValues.Count > item)
                {
                    sample = SampleValues[item];
                }
                else
                    sample = SampleValues[item % SampleValues.Count];

                // Only samples shaped like a binding ("Binding[" or "Text:" prefix, or containing
                // "${") go to the resolver; other samples and every sample when no resolver is set
                // are returned as stored.
                if (!string.IsNullOrWhiteSpace(sample) &&
                    SampleValueResolver != null &&
                    (sample.StartsWith("Binding[", StringComparison.Ordinal) || sample.StartsWith("Text:", StringComparison.Ordinal) || sample.Contains("${", StringComparison.Ordinal)))
                {
                    // The resolver gets the raw sample along with the item and setIdIndex so it
                    // can pick the value for that repeat.
                    return SampleValueResolver(sample, item, setIdIndex);
                }

                return sample;
            }
            return null;
        }


        /// <summary>
        /// Defines a field common to all message structures of same message type
        /// </summary>
        public string CommonField { get; set; }


        /// <summary>
        /// Path for the structure that includes this/these field(s) (e.g. "PID.3.1.1" or "SSHeader.Sender")
        /// </summary>
        [JsonIgnore]
        public string StructurePath { get; set; }

        /// <summary>
        /// If the field can be repeatable or documentation says multiple values can be defined
        /// </summary>
        public bool IsRepeatable { get; set; }

        /// <summary>
        /// How many repeats this field will have once they are created
        /// </summary>
        [DefaultValue(1)]
        public int SampleRepeatCount
        {
            get => sampleRepeatCount;
            // Only an upper bound is enforced: 25 becomes 10, while 0 or a negative value is kept
            // as given.
            set => sampleRepeatCount = Math.Min(value, MaxSampleRepeatCount);
        }


        /// <summary>
        /// Path for the common structure that includes this/these field(s) in a specific message type
        /// </summary>
        public string MessageTypePath(MessageTypes messageType)
        {
            // An unknown message type gives "" rather than null, so callers can use string checks
            // without a null test.
            if (MessageTypePaths != null && MessageTypePaths.ContainsKey(messageType))
            {
                return MessageTypePaths[messageType];
            }
            else return "";
        }
        /// <summary>
        /// Setting a path for a type that already has one replaces it.
        /// </summary>
        public void MessageTypePathSet(string path, MessageTypes messageType)
        {
            if (MessageTypePaths == null) MessageTypePaths = new Dictionary<MessageTypes, string>();
            MessageTypePaths[messageType] = path;
        }
        /// <summary>
        /// The XPaths for each of the message types where there is a path in the field
        /// </summary>
        [JsonProperty("Paths")]
        [JsonConverter(typeof(MessageTypePathsConverter))]
        
        public Dictionary<MessageTypes, string> MessageTypePaths { get; set; }

        /// <summary>
        /// Convenience method for the serializer to check if it has any children
        /// </summary>
        public bool ShouldSerializeChildren()
        {
            // Newtonsoft.Json calls ShouldSerialize{Property} methods by convention, so an empty
            // Children list is left out of the output.
            return Children != null && Children.Count > 0;
        }
        /// <summary>
        /// The fields beneath it
        /// </summary>
        public virtual List<StructureField> Children { get; set; } = new List<StructureField>();
        /// <summary>
        /// Returns if there are children or not
        /// </summary>
        [JsonIgnore]
        public bool HasChildren => Children.Count > 0;

        /// <summary>
        /// Line Number in the file/structure this was found
        /// </summary>
        [JsonIgnore]
        public int LineNumber { get; set; }
        /// <summary>
        /// Starting character after the starting tag 
        /// </summary>
        [JsonIgnore]
        public int StartCharacter { get; set; }

        /// <summary>
        /// A list of validators for the field
        /// </summary>
        [JsonConverter(typeof(ValidationListConverter))]
        public List<IValidator> Validators { get; set; } = new List<IValidator>();
        /// <summary>
        /// Convenience method for the serializer to check if it has validators
        /// </summary>
        public bool ShouldSerializeValidators()
        {
            return Validators != null && Validators.Count > 0;
        }


        /// <summary>
        /// A list of comments for the field
        /// </summary>
        public List<Comment> Comments { get; set; } = new List<Comment>();
        /// <summary>
        /// Convenience method for the serializer to check if it has comments
        /// </summary>
        public bool ShouldSerializeComments()
        {
            return Comments != null && Comments.Count > 0;
        }


        /// <summary>
        /// Time saving feature that applys the MessageTypeOptions object to all fields in a structure
        /// </summary>
        [JsonConverter(typeof(FieldMessageTypeOptionConverter))]
        public Dictionary<MessageTypes, IFieldMessageTypeOptions> MessageTypeOptions { get; set; }

        /// <summary>
        /// Runtime values exist only while bindings are evaluated and are never written to JSON;
        /// each entry pairs a value with the path it came from.
        /// </summary>
        [JsonIgnore]
        public List<(string Value, string Path)> RuntimeValues
        {
            get
            {
                return runtimeValues;
            }
            set
            {
                runtimeValues = value;
            }
        }
        /// <summary>
        /// Stays null until RuntimeValueAdd or RuntimeValueAddRange first needs it.
        /// </summary>
        List<(string Value, string Path)> runtimeValues;


        /// <summary>
        /// Writes the options property only when at least one entry serializes to something other
        /// than "{}" with defaults ignored. FieldMessageTypeOptionConverter.WriteJson uses the same
        /// test, so the converter always gets at least one entry to write.
        /// </summary>
        public bool ShouldSerializeMessageTypeOptions()
        {
            if (MessageTypeOptions == null || MessageTypeOptions.Count == 0) return false;
            foreach (var messageType in MessageTypeOptions)
            {
                // Serializing with DefaultValueHandling.Ignore turns an options object whose
                // members all hold defaults into "{}".
                if (JsonConvert.SerializeObject(messageType.Value, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore }) != "{}")
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns a FieldMessageTypeOption based on the messagetype provided
        /// </summary>
        public IFieldMessageTypeOptions MessageTypeOption(MessageTypes messageType)
        {
            // Returns null for a missing type; MessageTypeOptionsCreateIfNotExist builds on this.
            if (MessageTypeOptions != null && MessageTypeOptions.ContainsKey(messageType))
            {
                return MessageTypeOptions[messageType];
            }
            return null;
        }
        /// <summary>
        /// Defines the XML or JSON options for the field for the associated message type
        /// </summary>
        public IFieldMessageTypeOptions MessageTypeOptionSet(IFieldMessageTypeOptions options, MessageTypes messageType)
        {
            if (MessageTypeOptions == null) MessageTypeOptions = new Dictionary<MessageTypes, IFieldMessageTypeOptions>();
            MessageTypeOptions[messageType] = options;
            return options;
        }
        /// <summary>
        /// Returns the MessageTypeOption of the message type and created it if it doesn't exist
        /// </summary>
        public IFieldMessageTypeOptions MessageTypeOptionsCreateIfNotExist(MessageTypes messageType)
        {
            // Throws NotSupportedException for any type without a JSON, XML or CSV options class,
            // including HL7v2.
            IFieldMessageTypeOptions options = MessageTypeOption(messageType);
            // A new options object is stored through MessageTypeOptionSet, so later calls for the
            // same type get the same instance.
            if (options == null)
            {
                switch (messageType)
                {
                    case MessageTypes.JSON:
                        options = MessageTypeOptionSet(new JsonFieldMessageTypeOptions(), messageType);
                        break;
                    case MessageTypes.XML:
                        options = MessageTypeOptionSet(new XMLFieldMessageTypeOptions(), messageType);
                        break;
                    case MessageTypes.CSV:
                        options = MessageTypeOptionSet(new CsvFieldMessageTypeOptions(), messageType);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            return options;
        }


        /// <summary>
        /// Merges fields of a parsed structure with an existing one to keep documentation rich structures after updating to a newer version of the structure
        /// </summary>
        /// <param name="item"></param>
        /// <param name="oldfield"></param>
        public static void MergeParsedField(StructureField item, StructureField oldfield)
        {
            // These are reference assignments, so lists and dictionaries end up shared by both
            // fields and a change through one shows in the other. Name, StructurePath, LineNumber,
            // StartCharacter and Children keep the freshly parsed values.
            item.SampleValues = oldfield.SampleValues;
            item.Description = oldfield.Description;
            item.CommonField = oldfield.CommonField;
            item.IsRepeatable = oldfield.IsRepeatable;
            // Goes through the setter, so the value is clamped to MaxSampleRepeatCount again.
            item.SampleRepeatCount = oldfield.SampleRepeatCount;
            item.DisplayName = oldfield.DisplayName;
            item.MessageTypePaths = oldfield.MessageTypePaths;
            item.MessageTypeOptions = oldfield.MessageTypeOptions;
            item.DataType = oldfield.DataType;
            item.Comments = oldfield.Comments; item.Validators = oldfield.Validators;
            // RuntimeValues are shared too, so a later ClearRuntimeValues on either field clears
            // the list for both.
            item.RuntimeValues = oldfield.RuntimeValues;
        }





        /// <summary>
        /// Updates the binding path references in a field
        /// </summary>
        /// <param name="binding"></param>
        /// <param name="oldPath"></param>
        public void UpdateBindingPaths(Binding binding, string oldPath)
        {
            // Each validator rewrites its own binding references; the field holds no paths of its
            // own to update.
            foreach (var validator in Validators)
            {
                validator.UpdateBindingPaths(binding, oldPath);
            }
        }


        /// <summary>
        /// Clears all the runtime values in the structure (it's values that populate a field based on bindings)
        /// </summary>
        public void ClearRuntimeValues()
        {
            // Clears in place rather than nulling, so any other holder of the same list sees it
            // emptied.
            if (runtimeValues != null)
                RuntimeValues.Clear();
            // Recurses depth-first through every descendant.
            foreach (var item in Children)
            {
                item.ClearRuntimeValues();
            }

        }
        /// <summary>
        /// Appends without checking for duplicates; the order of calls is kept.
        /// </summary>
        public void RuntimeValueAdd(string value, string path)
        {
            if (RuntimeValues == null) RuntimeValues = new List<(string Value, string Path)>();
            var v = (value, path);
            RuntimeValues.Add(v);
        }
        /// <summary>
        /// Adds a list of values to RuntimeValues
        /// </summary>
        /// <param name="values">The values to insert</param>
        public void RuntimeValueAddRange(List<(string Value,string Path)> values)
        {
            // A null range is ignored and does not create the list.
            if (values == null) return;
            if (RuntimeValues == null) RuntimeValues = new List<(string Value, string Path)>();
            RuntimeValues.AddRange( values);
        }
    }

    /// <summary>
    /// Used by Newtonsoft.JSON to serialize objects
    /// </summary>
    public class FieldMessageTypeOptionConverter : JsonConverter
    {

        /// <summary>
        /// Applies only to the exact Dictionary&lt;MessageTypes, IFieldMessageTypeOptions&gt; type.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Dictionary<MessageTypes, IFieldMessageTypeOptions>);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var options = (Dictionary<MessageTypes, IFieldMessageTypeOptions>)value;
            // The object is opened lazily so that no empty "{}" is written when every entry holds
            // only defaults.
            bool startedObject = false;
            foreach (var option in options)
            {
                // Entries whose options hold only default values are skipped, which keeps saved
                // structures short.
                if (JsonConvert.SerializeObject(option.Value, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore }) != "{}")
                {
                    if (!startedObject)
                    {
                        writer.WriteStartObject(); startedObject = true;
                    }
                    writer.WritePropertyName(option.Key.ToString());
                    serializer.Serialize(writer, option.Value);
                }
            }
            // When nothing was written no token is emitted, which is why
            // ShouldSerializeMessageTypeOptions hides the property in that case.
            if (startedObject) writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // Any non-object token, null included, reads as an empty dictionary rather than null.
            if (reader.TokenType != JsonToken.StartObject)
                return new Dictionary<MessageTypes, IFieldMessageTypeOptions>();
            JObject item = JObject.Load(reader);
            Dictionary<MessageTypes, IFieldMessageTypeOptions> options = new Dictionary<MessageTypes, IFieldMessageTypeOptions>();
            foreach (var property in item.Properties())
            {
                // Key names are matched to MessageTypes ignoring case; names that do not parse are
                // skipped.
                if (Enum.TryParse(property.Name, true, out MessageTypes messageType))
                {
                    switch (messageType)
                    {
                        case MessageTypes.JSON:
                            options.Add(messageType, property.Value.ToObject<JsonFieldMessageTypeOptions>(serializer));
                            break;
                        // HL7V2 entries are read as XML options, although
                        // MessageTypeOptionsCreateIfNotExist throws for HL7V2.
                        case MessageTypes.HL7V2:
                        case MessageTypes.XML:
                            options.Add(messageType, property.Value.ToObject<XMLFieldMessageTypeOptions>(serializer));
                            break;
                        case MessageTypes.CSV:
                            options.Add(messageType, property.Value.ToObject<CsvFieldMessageTypeOptions>(serializer));
                            break;
                        // Message types without an options class here are dropped without an
                        // error.
                        default:
                            break;
                    }
                }
            }
            return options;
        }

    }

    /// <summary>
    /// Used by Newtonsoft.JSON to serialize objects
    /// </summary>
    public class ValidationListConverter : JsonConverter
    {

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<IValidator>);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var validators = (List<IValidator>)value;
            writer.WriteStartArray();
            foreach (var validator in validators)
            {
                writer.WriteStartObject();
                // The property name is the type name minus its last nine characters, the length of
                // "Validator", e.g. FormatValidator is written as "Format", which ReadJson maps
                // back.
                var name = validator.GetType().Name;
                name = name.Substring(0, name.Length - "Validator".Length);
                writer.WritePropertyName(name);
                // Required and Value validators are written as the string from SerializeToString;
                // ReadJson parses those strings by hand, while other validators are written as
                // full objects.
                if (validator is RequiredValidator || validator is ValueValidator)
                {
                    serializer.Serialize(writer, validator.SerializeToString());
                }
                else
                {
                    serializer.Serialize(writer, validator);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // A non-array token, null included, gives an empty list.
            if (reader.TokenType != JsonToken.StartArray)
                return new List<IValidator>();
            List<IValidator> validators = new List<IValidator>();
            var array = JArray.Load(reader);
            foreach (JObject item in array.Children<JObject>())
            {
                // Each property of each object becomes one validator, so a single object with
                // several properties adds several validators in property order.
                foreach (var property in item.Properties())
                {
                    switch (property.Name)
                    {
                        case "Format":
                            validators.Add(property.Value.ToObject<FormatValidator>(serializer));
                            break;
                        case "List":
                            validators.Add(property.Value.ToObject<ListValidator>(serializer));
                            break;
                        case "Required":
                            // The stored boolean is the inverse of Not: true reads as a plain
                            // required check and false sets Not.
                            var rv = new RequiredValidator() { Not = !property.Value.ToObject<bool>(serializer) };
                            validators.Add(rv);
                            break;
                        case "SetState":
                            validators.Add(property.Value.ToObject<SetStateValidator>(serializer));
                            break;
                        case "Value":
                            // The string must hold four space-separated parts: a negation word, an
                            // operator, a format and a parameter; strings under 3 characters are
                            // skipped.
                            string value = property.Value.ToString();
                            if (value.Length < 3) break;
                            var vv = new ValueValidator();
                            // The string needs at least three spaces; otherwise IndexOf returns -1
                            // and the Substring calls throw. Any first word other than "not"
                            // leaves Not false.
                            var location = value.IndexOf(' ');
                            vv.Not = value.Substring(0, location) == "not";
                            var opstart = value.IndexOf(' ', location + 1);
                            // Trace for "not X Numeric Number:5": location 3, opstart 5, op "X",
                            // opend 13, format "Numeric", parameter "Number:5".
                            string op = value.Substring(location + 1, opstart - location - 1);
                            var opend = value.IndexOf(' ', opstart + 1);
                            var format = value.Substring(opstart + 1, opend - opstart - 1);
                            string parameter = value.Substring(opend + 1);
                            // The operator text goes to Enum.Parse case-sensitively, so it must
                            // match an enum member name exactly or Parse throws.
                            switch (format)
                            {
                                case "Date":
                                    DateComparer dc = new DateComparer();
                                    dc.Operator = (DateComparerOperators)Enum.Parse(typeof(DateComparerOperators), op);
                                    // A string ending in a space after the format gives an empty
                                    // parameter, and the comparer is then left with no To list.
                                    if (parameter != "")
                                    {
                                        dc.To = new List<IValuePart>();
                                        dc.To.Add(DeserializeValuePartFromString(parameter));
                                    }
                                    vv.Comparer = dc;
                                    break;
                                case "Numeric":
                                    NumericComparer nc = new NumericComparer();
                                    nc.Operator = (DateComparerOperators)Enum.Parse(typeof(DateComparerOperators), op);
                                    if (parameter != "")
                                    {
                                        nc.To = new List<IValuePart>();
                                        nc.To.Add(DeserializeValuePartFromString(parameter));
                                    }
                                    vv.Comparer = nc;
                                    break;
                                case "Text":
                                    TextComparer tc = new TextComparer();
                                    tc.Operator = (StringComparerOperators)Enum.Parse(typeof(StringComparerOperators), op);
                                    if (parameter != "")
                                    {
                                        tc.To = new List<IValuePart>();
                                        tc.To.Add(DeserializeValuePartFromString(parameter));
                                    }
                                    vv.Comparer = tc;
                                    break;
                                default:
                                    // An unknown format stops the whole read with an exception
                                    // rather than skipping that validator.
                                    throw new Exception("Unknown comparer type: " + format);
                            }
                            validators.Add(vv);
                            break;
                        default:
                            // Any property name not listed above likewise throws, so one unknown
                            // validator fails the whole list.
                            throw new Exception("Unknown validator type: " + property.Name);
                    }
                }
            }
            return validators;
        }

        /// <summary>
        /// The prefix is matched first and then a fixed number of characters is dropped, the prefix
        /// plus one separator: "Text:abc" gives "abc", "Number:5" gives 5.
        /// </summary>
        public static IValuePart DeserializeValuePartFromString(string serializedString)
        {
                var input = serializedString;
            if ( input.StartsWith("Binding"))
            {
                // Strips "Binding" and the following separator character, leaving the binding
                // reference.
                return new BindingValuePart(input.Substring(8));
            }
            if ( input.StartsWith("Text"))
            {
                return new StringValuePart(input.Substring(5));
            }
            if ( input.StartsWith("Number"))
            {
                decimal weight = 0;
                // decimal.TryParse uses the current culture and leaves 0 when parsing fails, so
                // bad numbers read as 0 rather than throwing.
                decimal.TryParse(input.Substring(7), out weight);
                return new NumericValuePart(weight);
            }
            throw new ArgumentException("Unknown data format", "serializedString");
        }

    }

    /// <summary>
    /// Used by Newtonsoft.JSON to serialize objects
    /// </summary>
    public class SingleOrArrayConverter<T> : JsonConverter
    {
        /// <summary>
        /// Lets a list be stored as a bare value when it holds a single item.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(List<T>);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Both a bare value and an array are accepted, so a field saved with one sample reads
            // back as a one-item list.
            JToken token = JToken.Load(reader);
            if (token.Type == JTokenType.Array)
            {
                return token.ToObject<List<T>>();
            }
            // A scalar token is wrapped into a list with one element.
            return new List<T> { token.ToObject<T>() };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            List<T> values = (List<T>)value;
            // One item is written as a scalar; zero or several are written as an array.
            if (values.Count == 1)
            {
                value = values[0];
                serializer.Serialize(writer, value);
            }
            else
            {
                // Items are written as raw text joined by ", ", so the array stays on one line
                // even in indented output; JsonConvert.ToString quotes and escapes each one.
                writer.WriteStartArray();
                for (int i = 0; i < values.Count; i++)
                    writer.WriteRaw(JsonConvert.ToString(values[i]) + (i < values.Count - 1 ? ", " : ""));
                writer.WriteEndArray();
            }
        }
    }


    /// <summary>
    /// Used by Newtonsoft.JSON to serialize objects 
    /// </summary>
    public class MessageTypePathsConverter : JsonConverter
    {
        /// <summary>
        /// Writes the paths dictionary as one compact JSON object.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(Dictionary<MessageTypes, string>);
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // This Converter is used to serialize the MessageTypePaths dictionary nicely on one line
            // (sample output: "Paths":{"HL7v2":"PID.3.1","XML":"CCDADemographics.PatientIDs.Specimen"},)
            var messageTypePaths = (Dictionary<MessageTypes, string>)value;
            if (messageTypePaths.Count == 0) return;
            var sb = new StringBuilder();
            // A separate unindented writer builds the object, so the outer writer's indentation is
            // not applied inside it.
            using (var sw = new StringWriter(sb))
            using (var jsonWriter = new JsonTextWriter(sw) { Formatting = Formatting.None })
            {
                jsonWriter.WriteStartObject();
                foreach (var messageTypePath in messageTypePaths)
                {
                    jsonWriter.WritePropertyName(messageTypePath.Key.ToString());
                    jsonWriter.WriteValue(messageTypePath.Value);
                }
                jsonWriter.WriteEndObject();
            }
            // WriteRawValue inserts the prebuilt text as the property's value.
            writer.WriteRawValue(sb.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // A JSON null gives a null dictionary here, not an empty one.
            if (reader.TokenType == JsonToken.Null) return null;
            var pathsDictionary = new Dictionary<MessageTypes, string>();
            // Tokens are read one by one until the object closes, and each property name is paired
            // with the value read right after it.
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject)
                {
                    break;
                }

                if (reader.TokenType == JsonToken.PropertyName)
                {
                    // Unknown message type names throw here rather than being skipped. Case is
                    // ignored, so saved "HL7v2" keys read as HL7V2.
                    var messageType = (MessageTypes)Enum.Parse(typeof(MessageTypes), (string)reader.Value, true);
                    // ReadAsString moves to the value token, so the next loop pass starts at the
                    // following property.
                    var xPath = reader.ReadAsString();
                    // Dictionary.Add throws if a message type repeats, including names that differ
                    // only by case.
                    pathsDictionary.Add(messageType, xPath);
                }
            }
            return pathsDictionary;
        }
    }
}
