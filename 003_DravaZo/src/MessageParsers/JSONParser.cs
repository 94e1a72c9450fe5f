/*
 * Links a JSON message's text to field paths, and converts between JSON and structure field trees.
 * Load tokenizes Text with a JsonTextReader into Parts, keyed by the reader's path, but only on
 * demand. GetPathAtLocation and GetLocationByPath call Load before answering, and SetMessage marks
 * that cache stale when the text changes. BuildSample walks a field tree through BuildSampleGet
 * and BuildSampleGetArray, stamping each field's JSON path and emitting typed tokens, then
 * serializes the result with an optional header and footer. The GetInterfaceStructure overloads go
 * the other way: a recursive token walk turns JSON into StructureField lists, merging repeated
 * names, and then common fields are resolved.
 */
using DravaZo.BaseTypes;
using DravaZo.Integrations;
using DravaZo.Integrations.MessageTypeOptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DravaZo.MessageParsers
{
    /// <summary>
    /// Parse a JSON message that has indent spaces and new lines
    /// </summary>
    public class JSONParser : IMessageParser
    {
        /// <summary>
        /// Stays null when the parameterless or text constructor is used; only the options
        /// constructor sets it.
        /// </summary>
        private IMessageTypeOptions _messageTypeOptions;

        /// <summary>
        /// Keyed by JsonTextReader.Path, so a property name, its value and the closing token of its
        /// object or array all land on one entry. Load replaces the whole dictionary on every
        /// re-parse.
        /// </summary>
        public Dictionary<string, JSONPart> Parts { get; private set; } = new Dictionary<string, JSONPart>();

        string[] lines;
        /// <summary>
        /// Load parses only while this is false. SetMessage clears it when the text changes, so
        /// lookups re-parse lazily instead of on every call.
        /// </summary>
        bool loaded = false;

        public JSONParser() { }

        public JSONParser(IMessageTypeOptions messageTypeOptions)
        {
            _messageTypeOptions = messageTypeOptions;
        }

        public bool ContainsQuotes { get; set; }

        public IMessageTypeOptions MessageTypeOptions => _messageTypeOptions;
        /// <summary>
        /// True when the last Load threw; Parts then holds only the entries added before the
        /// failure.
        /// </summary>
        public bool Invalid { get; private set; }

        /// <summary>
        /// Only stores the text; nothing is tokenized until the first lookup calls Load.
        /// </summary>
        public JSONParser(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        /// <summary>
        /// Returns the path of the last part on the given line whose start column is at or before
        /// the cursor. Example: column 4 becomes 5, parts start on that line at 2 and 9, so the
        /// part at 2 wins, 9 is skipped and the first part on a later line ends the loop. Returns
        /// null when the line has no such part, even if a part from an earlier line spans the
        /// position.
        /// </summary>
        public string GetPathAtLocation(int column, int line)
        {
            // Re-parses first if the text changed since the last lookup.
            Load();
            if (Parts.Count == 0) { return null; }
            //add 1 to col because it's 0 indexed
            column++;

            //iterate loaded parts
            JSONPart part = null;
            // Walks a copied list of the current parts, in the order the dictionary yields them;
            // the early break assumes that order follows the text.
            List<JSONPart> parts = new List<JSONPart>();
            parts.AddRange(Parts.Values);
            foreach (var p in parts)
            {
                //if same line, verify column position is less than intended position
                if (p.Line == line)
                {
                    // Parts starting right of the cursor are ignored, but the loop keeps going
                    // because a later part on the same line cannot start further left if tokens
                    // are in text order.
                    if (p.Column > column)
                    {
                        continue;
                    }
                    part = p;
                }

                //if same position or past it, return selected part
                if (p.Line > line)
                {
                    // Once a later line is reached no further part can match, so the scan stops.
                    break;
                }
            }
            if (part == null)
            {
                return null;
            }
            return part.Path;
        }

        /// <summary>
        /// Maps a reader-style path back to the start, length and end recorded by Load. A path
        /// never seen, or lost because parsing failed, yields null, while a null path is rejected
        /// with an exception.
        /// </summary>
        public MessageLocation GetLocationByPath(string path)
        {
            if (path == null)
            {
                throw new ArgumentException("null path - this should not happen");
            }
            Load();
            if (Parts.ContainsKey(path))
            {
                // For a path that occurred only once, EndLine, EndColumn and
                // LengthAfterEndPosition are still 0.
                return new MessageLocation(Parts[path].Line, Parts[path].Column, Parts[path].Length, Parts[path].EndLine, Parts[path].EndColumn, Parts[path].LengthAfterEndPosition);
            }

            return null;
        }

        /// <summary>
        /// Set message to use for JSON parser
        /// </summary>        
        public void SetMessage(string text)
        {
            // Shares the lock with Load, so swapping the text and clearing the flag cannot
            // interleave with a parse in progress.
            lock (this)
            {
                // Identical text keeps the cached Parts; only a real change forces the next lookup
                // to re-tokenize.
                if (Text != text)
                {
                    Text = text;
                    loaded = false;
                }
            }
        }

        /// <summary>
        /// load the JSON in memory
        /// </summary>
        private void Load()
        {
            lock (this)
            {
                if (!loaded)
                {
                    // Set before parsing so that a failing text is not re-parsed on every lookup;
                    // the catch sets it again for the same reason.
                    loaded = true;
                    Invalid = false;

                    try
                    {
                        //ensure they are reset before loading
                        Parts = new Dictionary<string, JSONPart>();

                        // Positions come from the reader: LineNumber and LinePosition describe
                        // where the reader stands after each token, and the arithmetic below
                        // adjusts them.
                        using (JsonTextReader reader = new JsonTextReader(new System.IO.StringReader(Text)))
                        {
                            // Both factors are fixed at 1 and only feed the column and length
                            // arithmetic below.
                            int StringFactor = 1;
                            int PropertiesFactor = 1;
                            while (reader.Read())
                            {
                                string path = reader.Path;
                                int length = 0;
                                int line = reader.LineNumber;
                                int column = reader.LinePosition;
                                if (reader.Value != null)
                                {
                                    string value = reader.Value.ToString();
                                    // Property names are shifted left by their length plus two.
                                    // Example: name "id" gives length 2, extraCounts 2 + 2*1 = 4,
                                    // column moves back 4 and the stored length becomes 3.
                                    if (reader.TokenType == JsonToken.PropertyName)
                                    {
                                        length = value.Length;

                                        //this is a test case for strings (2 extra chars for the string type found in the json)
                                        int extraCounts = length + 2 * PropertiesFactor;

                                        column -= extraCounts;
                                        length += StringFactor;
                                    }
                                    else
                                    {
                                        // Non-name values get their text length plus 2, e.g. a
                                        // value 42 becomes length 4. Tokens without a value, such
                                        // as StartObject, EndArray and Null, keep length 0.
                                        length = (value.Length + PropertiesFactor + StringFactor);
                                    }
                                }

                                JSONPart part = new JSONPart(column, line, length, path);

                                // A repeated path extends the first part instead of adding one.
                                // Example: "id": 5 first adds the name with length 3; the integer
                                // token on the same path sets the end to its own position, raises
                                // the length to 3 + 3 = 6 and sets LengthAfterEndPosition to 1.
                                if (Parts.ContainsKey(path))
                                {
                                    JSONPart foundPart = Parts[path];
                                    foundPart.EndColumn = part.Column;
                                    foundPart.EndLine = part.Line;
                                    foundPart.Length = foundPart.Length + part.Length;
                                    foundPart.LengthAfterEndPosition = 1;
                                }
                                else
                                {
                                    Parts.Add(path, part);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any reader failure, such as malformed JSON, is recorded here instead of
                        // propagating to GetPathAtLocation or GetLocationByPath.
                        Invalid = true;
                        loaded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Build sample message
        /// </summary>        
        public static MessageEditor.IMessage BuildSample(List<StructureField> fields, IMessageTypeOptions messageTypeOptions)
        {
            // Every failure, including the options type check and the value parsing in
            // GetJTokenForDataType, is turned into a message whose text is the exception message,
            // so callers always get a message back.
            try
            {
                JContainer jcon;
                {
                    jcon = new JObject();
                }

                JsonMessageTypeOptions jsonMessageTypeOptions = null;
                if (messageTypeOptions != null)
                {
                    // Non-null options must be JsonMessageTypeOptions; null options fall through
                    // to an indented object with no header or footer.
                    if (!(messageTypeOptions is JsonMessageTypeOptions))
                    {
                        throw new InvalidCastException("Only JsonMessageTypeOptions are accepted as the message type option");
                    }

                    jsonMessageTypeOptions = (JsonMessageTypeOptions)messageTypeOptions;
                }

                // An empty field list produces an empty JSON message rather than "{}".
                if (fields.Count > 0)
                {
                    // With RootIsArray the sample becomes a top-level array holding
                    // RootIsArraySampleCount copies of the field set, as recorded when the
                    // structure was read from JSON.
                    if (jsonMessageTypeOptions != null && jsonMessageTypeOptions.RootIsArray)
                    {
                        jcon = BuildSampleGetArray(fields, "", jsonMessageTypeOptions.RootIsArraySampleCount);
                    }
                    else
                    {
                        jcon = BuildSampleGet(fields, "");
                    }
                }
                else
                {
                    return new MessageEditor.Message("", MessageTypes.JSON);
                }

                StringBuilder sb = new StringBuilder();
                sb.Append(jsonMessageTypeOptions != null && !string.IsNullOrEmpty(jsonMessageTypeOptions.Header) ? jsonMessageTypeOptions.Header : "");
                // Compact output only when FormatJson is explicitly false; missing options fall to
                // the indented branch.
                if (jsonMessageTypeOptions != null && !jsonMessageTypeOptions.FormatJson)
                {
                    sb.Append(jcon.ToString(Newtonsoft.Json.Formatting.None));
                }
                else
                {
                    sb.Append(jcon.ToString(Newtonsoft.Json.Formatting.Indented));
                }
                sb.Append(jsonMessageTypeOptions != null && !string.IsNullOrEmpty(jsonMessageTypeOptions.Footer) ? jsonMessageTypeOptions.Footer : "");

                return new MessageEditor.Message(sb.ToString(), MessageTypes.JSON);
            }
            catch (Exception ex)
            {
                return new MessageEditor.Message(ex.Message, MessageTypes.JSON);
            }
        }

        /// <summary>
        /// Builds one object for a field list and records each field's dotted path on the field as
        /// a side effect. A repeatable leaf becomes an array of its samples, a repeatable field
        /// with children an array of objects, other parents a nested object and the rest a single
        /// value. JObject rejects a second property of the same name, which the caller turns into
        /// error text.
        /// </summary>
        private static JObject BuildSampleGet(List<StructureField> fields, string rootpath)
        {
            JObject obj = new JObject();

            foreach (StructureField item in fields)
            {
                if (item.IsRepeatable)    //--------> JArray
                {
                    // Paths are dotted from the root, e.g. root "order" and name "id" give
                    // "order.id"; a top-level field gets just its name.
                    string path = AppendPath(rootpath, item.Name);

                    item.MessageTypePathSet(path, MessageTypes.JSON);

                    if (item.Children.Count == 0)
                    {
                        JArray ja = new JArray();
                        // Takes samples 0 to SampleRepeatCount-1 in order; null samples are
                        // dropped unless the field opts to show nulls, so the array can be shorter
                        // than the count.
                        for (int i = 0; i < item.SampleRepeatCount; i++)
                        {
                            string sampleValue = item.SampleValueGet(i);
                            if (!IsSampleValueHiddenBecauseItIsNull(item, sampleValue))
                            {
                                ja.Add(GetJTokenForDataType(item, sampleValue));
                            }
                        }
                        obj.Add(new JProperty(JsonFieldMessageTypeOptions.NameWithSpacesGet(item), ja));
                    }
                    else
                    {
                        // Array elements are built by BuildSampleGetArray with the field's own
                        // repeat count, and their child paths carry an [0] index.
                        obj.Add(JsonFieldMessageTypeOptions.NameWithSpacesGet(item), BuildSampleGetArray(item.Children, path, item.SampleRepeatCount));
                    }
                }
                else if (item.HasChildren)  //--------> JObject
                {
                    string path = AppendPath(rootpath, item.Name);

                    item.MessageTypePathSet(path, MessageTypes.JSON);

                    obj.Add(new JProperty(JsonFieldMessageTypeOptions.NameWithSpacesGet(item), BuildSampleGet(item.Children, path)));
                }
                else    //--------> JValue
                {
                    string path = AppendPath(rootpath, item.Name);

                    item.MessageTypePathSet(path, MessageTypes.JSON);

                    //get the sample                    
                    string sampleValue = item.SampleValueGet(0);
                    if (!IsSampleValueHiddenBecauseItIsNull(item, sampleValue))
                    {
                        //add the field
                        obj.Add(GetJPropertyForDataType(item, sampleValue));
                    }
                }
            }

            return obj;
        }
        /// <summary>
        /// Builds sampleCount objects, each holding every field. All paths use index 0, e.g. root
        /// "items" and name "sku" give "items[0].sku", and they are rewritten on each pass with the
        /// same value. Leaf values take sample number sampleIteration, so elements differ, while
        /// nested leaf arrays restart at sample 0 and repeat in each element. An empty field list,
        /// or a count of zero or less, gives an empty array.
        /// </summary>
        private static JArray BuildSampleGetArray(List<StructureField> fields, string rootpath, int sampleCount)
        {
            JArray jArray = new JArray();
            if (fields.Count > 0)
            {
                for (int sampleIteration = 0; sampleIteration < sampleCount; sampleIteration++)
                {
                    JObject obj = new JObject();
                    jArray.Add(obj);

                    for (int i = 0; i < fields.Count; i++)
                    {
                        StructureField item = fields[i];
                        if (item.IsRepeatable)    //--------> JArray
                        {
                            // The index is fixed at 0, so the path names the array's first element
                            // whichever iteration writes it.
                            string path = AppendPath(rootpath, item.Name, 0);

                            item.MessageTypePathSet(path, MessageTypes.JSON);

                            if (item.Children.Count == 0)
                            {
                                JArray ja = new JArray();
                                for (int j = 0; j < item.SampleRepeatCount; j++)
                                {
                                    string sampleValue = item.SampleValueGet(j);
                                    if (!IsSampleValueHiddenBecauseItIsNull(item, sampleValue))
                                    {
                                        ja.Add(GetJTokenForDataType(item, sampleValue));
                                    }
                                }
                                obj.Add(new JProperty(JsonFieldMessageTypeOptions.NameWithSpacesGet(item), ja));
                            }
                            else
                            {
                                JArray ja = BuildSampleGetArray(item.Children, path, item.SampleRepeatCount);
                                obj.Add(JsonFieldMessageTypeOptions.NameWithSpacesGet(item), ja);
                            }
                        }
                        else if (item.HasChildren)  //--------> JObject
                        {
                            string path = AppendPath(rootpath, item.Name, 0);

                            item.MessageTypePathSet(path, MessageTypes.JSON);

                            // Nested objects inside an element are built by BuildSampleGet, which
                            // continues the dotted path from the indexed prefix, e.g.
                            // "items[0].address.city".
                            obj.Add(new JProperty(JsonFieldMessageTypeOptions.NameWithSpacesGet(item), BuildSampleGet(item.Children, path)));
                        }
                        else  //--------> JValue
                        {
                            string path = AppendPath(rootpath, item.Name, 0);

                            item.MessageTypePathSet(path, MessageTypes.JSON);

                            //get the sample                        
                            string sampleValue = item.SampleValueGet(sampleIteration);
                            if (!IsSampleValueHiddenBecauseItIsNull(item, sampleValue))
                            {
                                obj.Add(GetJPropertyForDataType(item, sampleValue));
                            }
                        }
                    }
                }
            }

            return jArray;
        }
        /// <summary>
        /// Only a null sample can be hidden, and only when the field has not been flagged to show
        /// nulls; an empty string is always written.
        /// </summary>
        private static bool IsSampleValueHiddenBecauseItIsNull(StructureField item, string sampleValue)
        {
            return sampleValue == null && !JsonFieldMessageTypeOptions.ShowNullValueGet(item);
        }

        private static JProperty GetJPropertyForDataType(StructureField item, string sampleValue)
        {
            return new JProperty(JsonFieldMessageTypeOptions.NameWithSpacesGet(item), GetJTokenForDataType(item, sampleValue));
        }

        /// <summary>
        /// Turns a sample string into a token of the field's data type. A placeholder containing
        /// "${" stays a plain string whatever the type. Strings keep an empty value as "" but turn
        /// null into JSON null; every other type maps null or empty to JSON null. Values go through
        /// the standard Parse methods, which use the current culture and throw FormatException on
        /// bad text; BuildSample turns that into error text.
        /// </summary>
        private static JToken GetJTokenForDataType(StructureField item, string sampleValue)
        {
            if (ContainsUnresolvedSampleVariable(sampleValue))
            {
                return new JValue(sampleValue);
            }

            switch (item.DataType)
            {
                case DataTypes.String:
                    if (!string.IsNullOrEmpty(sampleValue))
                    {
                        return new JValue(sampleValue);
                    }
                    else if (sampleValue == null)
                    {
                        return JValue.CreateNull();
                    }

                    return new JValue("");
                case DataTypes.Integer:
                    if (!string.IsNullOrEmpty(sampleValue))
                    {
                        return new JValue(int.Parse(sampleValue));
                    }
                    else
                    {
                        return JValue.CreateNull();
                    }
                case DataTypes.Float:
                    if (!string.IsNullOrEmpty(sampleValue))
                    {
                        return new JValue(float.Parse(sampleValue));
                    }
                    else
                    {
                        return JValue.CreateNull();
                    }
                case DataTypes.Double:
                    if (!string.IsNullOrEmpty(sampleValue))
                    {
                        return new JValue(double.Parse(sampleValue));
                    }
                    else
                    {
                        return JValue.CreateNull();
                    }
                case DataTypes.Boolean:
                    if (!string.IsNullOrEmpty(sampleValue))
                    {
                        return new JValue(bool.Parse(sampleValue));
                    }
                    else
                    {
                        return JValue.CreateNull();
                    }
                case DataTypes.Date:
                    if (!string.IsNullOrEmpty(sampleValue))
                    {
                        return new JValue(DateTime.Parse(sampleValue));
                    }
                    else
                    {
                        return JValue.CreateNull();
                    }
                case DataTypes.Number:
                    if (!string.IsNullOrEmpty(sampleValue))
                    {
                        // Number shares the double parse with Double, so both serialize as
                        // floating-point values.
                        return new JValue(double.Parse(sampleValue));
                    }
                    else
                    {
                        return JValue.CreateNull();
                    }
                // Data types without a case always produce JSON null, whatever the sample.
                default:
                    return JValue.CreateNull();
            }
        }

        /// <summary>
        /// Ordinal match on the "${" marker only; null and empty strings never count.
        /// </summary>
        private static bool ContainsUnresolvedSampleVariable(string sampleValue)
        {
            return !string.IsNullOrEmpty(sampleValue) && sampleValue.Contains("${", StringComparison.Ordinal);
        }

        private static string AppendPath(string path, string name)
        {
            // Example: ("", "id") gives "id" and ("order", "id") gives "order.id".
            return path == "" ? name : path + "." + name;
        }

        private static string AppendPath(string path, string name, int index)
        {
            // Example: ("", "sku", 0) gives "[0].sku" and ("items", "sku", 0) gives
            // "items[0].sku".
            return path == "" ? $"[{index}].{name}" : $"{path}[{index}].{name}";
        }

        public static InterfaceStructure GetInterfaceStructure(string text, JsonMessageTypeOptions jsonMessageTypeOptions, CommonFields.CommonFieldsManager commonFields)
        {
            // Defaults forValidation to false and passes no limit on sample values per field.
            return GetInterfaceStructure(text, jsonMessageTypeOptions, commonFields, false);
        }

        public static InterfaceStructure GetInterfaceStructure(string text, JsonMessageTypeOptions jsonMessageTypeOptions, CommonFields.CommonFieldsManager commonFields, bool forValidation)
        {
            return GetInterfaceStructure(text, jsonMessageTypeOptions, commonFields, forValidation, null);
        }

        public static InterfaceStructure GetInterfaceStructure(string text, JsonMessageTypeOptions jsonMessageTypeOptions, CommonFields.CommonFieldsManager commonFields, bool forValidation, int? maxSampleValuesPerField)
        {
            // Wraps the text in a JsonTextReader and hands it to the reader overload.
            return GetInterfaceStructure(new JsonTextReader(new System.IO.StringReader(text)), jsonMessageTypeOptions, commonFields, forValidation, maxSampleValuesPerField);
        }

        public static InterfaceStructure GetInterfaceStructure(Newtonsoft.Json.JsonTextReader reader, JsonMessageTypeOptions jsonMessageTypeOptions, CommonFields.CommonFieldsManager commonFields, bool forValidation)
        {
            return GetInterfaceStructure(reader, jsonMessageTypeOptions, commonFields, forValidation, null);
        }

        /// <summary>
        /// The options object is filled by the walk: RootIsArray and RootIsArraySampleCount are set
        /// when the JSON root is an array, so the options must not be null when the root is an
        /// array or holds bare values. Common fields are resolved only after the whole tree is
        /// built.
        /// </summary>
        public static InterfaceStructure GetInterfaceStructure(Newtonsoft.Json.JsonTextReader reader, JsonMessageTypeOptions jsonMessageTypeOptions, CommonFields.CommonFieldsManager commonFields, bool forValidation, int? maxSampleValuesPerField)
        {
            List<StructureField> fields = new List<StructureField>();

            //convert JSON into structure fields
            GetInterfaceStructureFromReader(reader, fields, null, jsonMessageTypeOptions, forValidation, maxSampleValuesPerField);

            InterfaceStructure inter = new InterfaceStructure(fields, MessageTypes.JSON, jsonMessageTypeOptions);

            XMLParser.DeterminCommonFields(inter, commonFields);
            
            return inter;
        }

        /// <summary>
        /// Convert JSON into a structure field
        /// </summary>
        private static StructureField GetInterfaceStructureFromReader(JsonTextReader reader, List<StructureField> Fields,
            StructureField parentNodeField, JsonMessageTypeOptions jsonMessageTypeOptions,
            bool forValidation,
            int? maxSampleValuesPerField = null
            )
        {
            // The field created or matched for the most recent property name at this nesting
            // level; null means a token belongs directly to the enclosing array or root.
            StructureField tempNodeField = null;

            //used to determine the number of repeats for a parent element
            int arrayRepeats = 0;
            
            // Each call consumes tokens until the EndObject or EndArray that closes its own
            // container, so every recursive call returns with the reader just past that container.
            while (reader.Read())
            {
                string path = reader.Path;
                string value = null;

                if (reader.Value != null)
                {
                    value = reader.Value.ToString();
                }

                switch (reader.TokenType)
                {
                    // An object after a property name descends into that property's children. An
                    // object with no current property is an array element or the root object, and
                    // its properties go into this same list, so all elements of an array of
                    // objects merge into one set of fields.
                    case JsonToken.StartObject:
                        {
                            //if next node is not set, use the current root
                            if (tempNodeField != null)
                            {
                                GetInterfaceStructureFromReader(reader, tempNodeField.Children, tempNodeField, 
                                    jsonMessageTypeOptions, forValidation, maxSampleValuesPerField);
                            }
                            else
                            {
                                //this is a direct child of an array
                                arrayRepeats++;
                                
                                // Each object element raises the parent's repeat count, so it ends
                                // at the number of elements, e.g. 3 for an array of three objects.
                                if (parentNodeField != null)
                                {
                                    //assume that the "numberofrepeats" will no exceed the original iteration numbers
                                    parentNodeField.SampleRepeatCount = arrayRepeats;
                                }

                                GetInterfaceStructureFromReader(reader, Fields, parentNodeField,
                                    jsonMessageTypeOptions, forValidation, maxSampleValuesPerField);
                            }
                            break;
                        }
                    case JsonToken.StartArray:
                        {
                            // An array after a property name marks the property repeatable and
                            // walks its elements with the property as parent, so scalar elements
                            // are recorded as that field's samples.
                            if (tempNodeField != null)
                            {
                                tempNodeField.IsRepeatable = true;

                                GetInterfaceStructureFromReader(reader, tempNodeField.Children, tempNodeField,
                                    jsonMessageTypeOptions, forValidation, maxSampleValuesPerField);
                            }
                            else
                            {
                                if (parentNodeField != null)
                                {
                                    arrayRepeats++;
                                    
                                    parentNodeField.SampleRepeatCount = arrayRepeats;
                                }
                                else
                                {
                                    // An array with neither a property nor a parent can only be
                                    // the root array.
                                    jsonMessageTypeOptions.RootIsArray = true;
                                }

                                GetInterfaceStructureFromReader(reader, Fields, parentNodeField, jsonMessageTypeOptions, 
                                    forValidation, maxSampleValuesPerField);
                            }

                            break;
                        }
                    case JsonToken.PropertyName:
                        {
                            // Matching by name merges a property seen again in a later array
                            // element into the existing field, which then gathers all its sample
                            // values. Example: [{"a":1},{"a":2}] yields one field "a" with samples
                            // 1 and 2, and the root count becomes 2.
                            StructureField foundItem = Fields.FirstOrDefault(x => x.Name == value);
                            if (foundItem != null)
                            {
                                //any select as current node
                                tempNodeField = foundItem;
                                break;
                            }
                            
                            // New fields carry the reader path from their first occurrence and
                            // their raw name, spaces included, which BuildSample writes back as
                            // the property name.
                            tempNodeField = new StructureFieldUI(value, "", null, "", MessageTypes.JSON, path);
                            JsonFieldMessageTypeOptions.NameWithSpacesSet(tempNodeField, value);

                            Fields.Add(tempNodeField);

                            if (value.Contains(" "))
                            {
                                value = value.Replace(" ", "");
                            }
                            break;
                        }
                    case JsonToken.Comment:
                        {
                            // A comment is stored as the description of the most recent property
                            // at this level.
                            tempNodeField.Description = value;
                            break;
                        }
                    case JsonToken.Integer:
                    case JsonToken.Float:
                    case JsonToken.String:
                    case JsonToken.Boolean:
                    case JsonToken.Date:
                    case JsonToken.Bytes:
                        {
                            DataTypes dataType = DataTypes.String;
                            if (reader.TokenType != JsonToken.String)
                            {
                                // The token type's name is parsed into DataTypes, so DataTypes
                                // must define members named Integer, Float, Boolean, Date and
                                // Bytes; otherwise Enum.Parse throws. String tokens skip the
                                // parse.
                                dataType = (DataTypes)Enum.Parse(typeof(DataTypes), reader.TokenType.ToString());
                            }
                            
                            if (tempNodeField == null)
                            {
                                // A bare value at the root is only counted, and only for a root
                                // array; it is stored on no field.
                                if (parentNodeField == null)
                                {
                                    if (jsonMessageTypeOptions.RootIsArray)
                                    {
                                        arrayRepeats++;
                                    }
                                }
                                else
                                {
                                    // Scalars inside a property's array become that property's
                                    // samples; the repeat count tracks the number seen, and the
                                    // data type is taken from each value, so the last one wins.
                                    parentNodeField.SampleValueAdd(value, maxSampleValuesPerField);
                                    parentNodeField.RuntimeValueAdd(value, path);
                                    arrayRepeats++;
                                    parentNodeField.SampleRepeatCount = arrayRepeats;
                                    parentNodeField.DataType = dataType;
                                }                                
                            }
                            else
                            {
                                // A property's own value is appended as a sample, so a name merged
                                // across array elements collects one sample per element.
                                tempNodeField.SampleValueAdd(value, maxSampleValuesPerField);
                                tempNodeField.RuntimeValueAdd(value, path);
                                tempNodeField.DataType = dataType;
                            }
                            break;
                        }
                    // Nulls are recorded as null samples and switch on ShowNullValue, so
                    // BuildSample later writes them as JSON null instead of dropping them.
                    case JsonToken.Null:
                        {
                            if (tempNodeField == null)
                            {
                                if (parentNodeField == null)
                                {
                                    if (jsonMessageTypeOptions.RootIsArray)
                                    {
                                        arrayRepeats++;
                                    }
                                }
                                else
                                {
                                    parentNodeField.SampleValueAdd(null, maxSampleValuesPerField);
                                    parentNodeField.RuntimeValueAdd(null, path);
                                    arrayRepeats++;
                                    parentNodeField.SampleRepeatCount = arrayRepeats;
                                    
                                    JsonFieldMessageTypeOptions.ShowNullValueSet(parentNodeField, true);
                                }
                            }
                            else
                            {
                                tempNodeField.SampleValueAdd(null, maxSampleValuesPerField);
                                tempNodeField.RuntimeValueAdd(null, path);
                                tempNodeField.SampleRepeatCount++;
                                JsonFieldMessageTypeOptions.ShowNullValueSet(tempNodeField, true);
                            }
                            break;
                        }
                    case JsonToken.EndObject:
                        {
                            // Closing this level's object ends the recursive call and returns the
                            // last property field it handled.
                            return tempNodeField;
                        }
                    case JsonToken.EndArray:
                        {
                            // Only the top-level array call stores its element count as the sample
                            // count for the root array.
                            if (parentNodeField == null)
                            {
                                jsonMessageTypeOptions.RootIsArraySampleCount = arrayRepeats;
                            }
                            
                            return tempNodeField;
                        }
                }
            }
            return tempNodeField;
        }

        /// <summary>
        /// Convert JSON into a structure field. The paths are now completed
        /// </summary>
        public static InterfaceStructure GetInterfaceStructure2(Newtonsoft.Json.JsonTextReader reader, JsonMessageTypeOptions jsonMessageTypeOptions, CommonFields.CommonFieldsManager commonFields)
        {
            List<StructureField> Fields = new List<StructureField>();

            Dictionary<string, StructureField> fieldLookup = new Dictionary<string, StructureField>();
            
            StructureFieldUI tempNodeField = null;

            // Holds the last element index used per array base path; an entry lives from
            // StartArray until the matching EndArray.
            Dictionary<string, int> counter = new Dictionary<string, int>();

            while (reader.Read())
            {
                string path = reader.Path;
                string parentPath = "";
                // Example: "items[0].sku" gives parent path "items[0]", while a top-level path has
                // no dot and an empty parent.
                if (path.Contains("."))
                {
                    parentPath = path.Substring(0, path.LastIndexOf('.'));
                }

                int line = reader.LineNumber;
                int column = reader.LinePosition;

                string value = null;

                if (reader.Value != null)
                {
                    value = reader.Value.ToString();
                }

                switch (reader.TokenType)
                {
                    case JsonToken.StartObject:
                        {
                            // A non-empty path must already be registered, or the lookup throws;
                            // only objects under repeatable fields get a new indexed entry.
                            if (path != "" && fieldLookup[path].IsRepeatable)
                            {
                                // For a path like "items[1]" the counter is kept under "items",
                                // the part before the last bracket.
                                if (path.EndsWith(']'))
                                {
                                    //remove the repeat from the path
                                    string basepath = path.Substring(0, path.LastIndexOf('['));
                                    counter[basepath]++;
                                    fieldLookup.Add(basepath + $"[{counter[basepath]}]", tempNodeField);
                                }
                                else
                                {
                                    counter[path]++;
                                    fieldLookup.Add(path + $"[{counter[path]}]", tempNodeField);
                                }
                            }
                            break;
                        }
                    case JsonToken.StartArray:
                        {
                            // Marks the current property repeatable and registers its "[0]" alias,
                            // so properties of the first element, such as "items[0].sku", find
                            // their parent field.
                            tempNodeField.IsRepeatable = true;

                            fieldLookup.Add(path + $"[0]", tempNodeField);

                            if(path.EndsWith(']'))
                            {
                                counter[path.Substring(0, path.LastIndexOf('['))] = 0;
                            }
                            else
                            {
                                counter[path] = 0;
                            }

                            break;

                        }
                    case JsonToken.PropertyName:
                        {
                            JsonFieldMessageTypeOptions msgTypeOptions = null;
                            // Every property becomes a new field; unlike the recursive walk,
                            // nothing is merged by name.
                            tempNodeField = new StructureFieldUI(value, "", null, "", MessageTypes.JSON, path, msgTypeOptions);
                            tempNodeField.RuntimeValueAdd(value, path);
                            fieldLookup.Add(path, tempNodeField);

                            if (parentPath == "")
                            {
                                Fields.Add(tempNodeField);
                            }
                            else
                            {
                                // A child's parent is looked up by path, so the parent or its
                                // indexed alias must already be registered.
                                fieldLookup[parentPath].Children.Add(tempNodeField);
                            }

                            break;
                        }
                    case JsonToken.String:
                        {
                            tempNodeField.SampleValueAdd(value, null);
                            tempNodeField.RuntimeValueAdd(value, path);
                            break;
                        }
                    case JsonToken.EndArray:
                        {
                            // Removes the counter under the array's own path, since EndArray
                            // reports the path of the array itself.
                            counter.Remove(path);
                            break;
                        }
                    case JsonToken.None:
                        {
                            break;
                        }
                    case JsonToken.EndConstructor:
                        {
                            break;
                        }
                    case JsonToken.Date:
                        {
                            break;
                        }
                    case JsonToken.Bytes:
                        {
                            break;
                        }
                }
            }

            InterfaceStructure inter = new InterfaceStructure(Fields, MessageTypes.JSON, jsonMessageTypeOptions);

            XMLParser.DeterminCommonFields(inter, commonFields);

            return inter;

        }
    }

    /// <summary>
    /// Holds a token's position in the loaded text. Column and Line mark the start, while EndColumn
    /// and EndLine are filled in only when a later token repeats the same path and stay 0
    /// otherwise. Length is the sum over all tokens on the path.
    /// </summary>
    public class JSONPart
    {
        public JSONPart(int column, int line, int length, string path)
        {
            Column = column;
            Line = line;
            Length = length;
            Path = path;
        }

        public int Column { get; set; }
        public int Line { get; set; }

        public int EndColumn { get; set; }
        public int EndLine { get; set; }
        /// <summary>
        /// Set to 1 when a later token extends the part, otherwise left at 0.
        /// </summary>
        public int LengthAfterEndPosition { get; set; }

        public int Length { get; set; }
        public string Path { get; set; }
    }
}
