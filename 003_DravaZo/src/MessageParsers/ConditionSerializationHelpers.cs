/*
 * Converts condition sets, with their conditions, comparers and value parts, to and from JSON
 * using Newtonsoft.Json. Writing walks the object graph top-down. Each condition, comparer and
 * value part becomes a wrapper object whose single property name ("Condition"/"ConditionGroup",
 * "Text"/"Date"/"Numeric", "Binding"/"Text"/"Number") tells its type. Reading starts from an
 * already-parsed JObject and is lenient: it accepts those wrapper shapes plus flatter ones, fills
 * defaults for missing or unreadable values, and drops entries it cannot recognise instead of
 * throwing. The defaults used on read match what the writer omits, so values left out on write
 * (such as LenLess 50 or LenMore 0) come back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DravaZo.Integrations.Condition;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DravaZo.MessageParsers
{
    /// <summary>
    /// Holds no state; every method works only on the writer, serializer or tokens passed in.
    /// </summary>
    internal static class ConditionSerializationHelpers
    {
        /// <summary>
        /// Tolerates null: a null set is written as an object with Guid.Empty as Id, an empty Name
        /// and an empty Conditions array, so the output still has those three properties.
        /// Description is added only when it has non-whitespace text.
        /// </summary>
        internal static void WriteConditionSet(JsonWriter writer, ConditionSet conditionSet, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("Id");
            serializer.Serialize(writer, conditionSet?.Id ?? Guid.Empty);
            writer.WritePropertyName("Name");
            serializer.Serialize(writer, conditionSet?.Name ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(conditionSet?.Description))
            {
                writer.WritePropertyName("Description");
                serializer.Serialize(writer, conditionSet!.Description);
            }

            writer.WritePropertyName("Conditions");
            writer.WriteStartArray();
            // Conditions are written in list order, and ReadConditions reads them back in the same
            // order.
            foreach (var condition in conditionSet?.Conditions ?? Enumerable.Empty<Condition>())
            {
                WriteCondition(writer, condition, serializer);
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        /// <summary>
        /// A missing or unparseable Id gets a freshly generated Guid, so reading the same id-less
        /// JSON twice yields two different ids. A missing Name or Description becomes an empty
        /// string, so a set written without Description reads back with an empty one.
        /// </summary>
        internal static ConditionSet ReadConditionSet(JObject conditionSetObject, JsonSerializer serializer)
        {
            var conditionSet = new ConditionSet(
                conditionSetObject.Value<string>("Name") ?? string.Empty,
                conditionSetObject.Value<string>("Description") ?? string.Empty)
            {
                Id = ReadGuid(conditionSetObject["Id"]) ?? Guid.NewGuid(),
                Conditions = ReadConditions(conditionSetObject["Conditions"], serializer)
            };

            return conditionSet;
        }

        /// <summary>
        /// Anything other than an array (missing, null or a single object) yields an empty list.
        /// Non-object items inside the array are skipped, so [{...}, 5, "x"] gives one condition.
        /// </summary>
        private static List<Condition> ReadConditions(JToken? token, JsonSerializer serializer)
        {
            var conditions = new List<Condition>();
            if (token is not JArray array)
            {
                return conditions;
            }

            foreach (var item in array)
            {
                if (item is JObject conditionObject)
                {
                    conditions.Add(ReadCondition(conditionObject, serializer));
                }
            }

            return conditions;
        }

        internal static void WriteCondition(JsonWriter writer, Condition condition, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            // For a group only its conjunction is written; no other member of the group is
            // emitted.
            if (condition is ConditionGroup group)
            {
                writer.WritePropertyName("ConditionGroup");
                writer.WriteStartObject();
                writer.WritePropertyName("Conjunction");
                serializer.Serialize(writer, group.Conjunction);
                writer.WriteEndObject();
                writer.WriteEndObject();
                return;
            }

            writer.WritePropertyName("Condition");
            writer.WriteStartObject();

            writer.WritePropertyName("Conjunction");
            serializer.Serialize(writer, condition.Conjunction);
            // Not is written only when true, and ReadConditionCore treats a missing Not as false,
            // so the value survives a round trip.
            if (condition.Not)
            {
                writer.WritePropertyName("Not");
                serializer.Serialize(writer, condition.Not);
            }

            writer.WritePropertyName("From");
            WriteValueParts(writer, condition.From, serializer);

            writer.WritePropertyName("Comparer");
            WriteComparer(writer, condition.Comparer, serializer);

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        /// <summary>
        /// Tries the shapes in this order: a wrapped group, a wrapped condition, a flat object
        /// whose Type names ConditionGroup, a flat object with neither Comparer nor From, and
        /// finally a flat condition. For example, {"Conjunction":"And"} becomes a group, while
        /// {"From":[...]} becomes a plain condition with a default TextComparer.
        /// </summary>
        internal static Condition ReadCondition(JObject conditionObject, JsonSerializer serializer)
        {
            // If both keys are present, "ConditionGroup" wins over "Condition". A key whose value
            // is not an object falls through to the later checks.
            if (conditionObject.TryGetValue("ConditionGroup", out var conditionGroupToken)
                && conditionGroupToken is JObject conditionGroupObject)
            {
                return new ConditionGroup(ReadEnum(conditionGroupObject["Conjunction"], Conjunctions.And));
            }

            if (conditionObject.TryGetValue("Condition", out var conditionToken)
                && conditionToken is JObject conditionPayload)
            {
                return ReadConditionCore(conditionPayload, serializer);
            }

            var discriminator = conditionObject.Value<string>("Type");
            // Type is compared to the class name ignoring case, so "conditiongroup" also matches.
            if (string.Equals(discriminator, nameof(ConditionGroup), StringComparison.OrdinalIgnoreCase))
            {
                return new ConditionGroup(ReadEnum(conditionObject["Conjunction"], Conjunctions.And));
            }

            // An object with neither Comparer nor From has nothing to compare, so it is read as a
            // group carrying only its conjunction.
            if (conditionObject["Comparer"] == null && conditionObject["From"] == null)
            {
                return new ConditionGroup(ReadEnum(conditionObject["Conjunction"], Conjunctions.And));
            }

            return ReadConditionCore(conditionObject, serializer);
        }

        /// <summary>
        /// Every member has a fallback: Conjunction And, Not false, From an empty list, Comparer a
        /// default TextComparer.
        /// </summary>
        private static Condition ReadConditionCore(JObject conditionObject, JsonSerializer serializer)
        {
            return new Condition
            {
                Conjunction = ReadEnum(conditionObject["Conjunction"], Conjunctions.And),
                Not = conditionObject.Value<bool?>("Not") ?? false,
                From = ReadValueParts(conditionObject["From"], serializer),
                Comparer = ReadComparer(conditionObject["Comparer"], serializer)
            };
        }

        /// <summary>
        /// A null comparer, or any comparer type other than the three handled here, throws
        /// JsonSerializationException.
        /// </summary>
        private static void WriteComparer(JsonWriter writer, Comparer? comparer, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            switch (comparer)
            {
                case TextComparer textComparer:
                    writer.WritePropertyName("Text");
                    writer.WriteStartObject();
                    writer.WritePropertyName("Operator");
                    serializer.Serialize(writer, textComparer.Operator);
                    // To is omitted when null or empty; on read, ReadValueParts turns a missing To
                    // into an empty list, not null.
                    if (textComparer.To != null && textComparer.To.Count > 0)
                    {
                        writer.WritePropertyName("To");
                        WriteValueParts(writer, textComparer.To, serializer);
                    }

                    // LenLess and LenMore are written only when they differ from 50 and 0, the
                    // same defaults TryReadComparer applies when they are missing.
                    if (textComparer.LenLess != 50)
                    {
                        writer.WritePropertyName("LenLess");
                        serializer.Serialize(writer, textComparer.LenLess);
                    }

                    if (textComparer.LenMore != 0)
                    {
                        writer.WritePropertyName("LenMore");
                        serializer.Serialize(writer, textComparer.LenMore);
                    }

                    writer.WriteEndObject();
                    break;
                case DateComparer dateComparer:
                    writer.WritePropertyName("Date");
                    writer.WriteStartObject();
                    writer.WritePropertyName("Operator");
                    serializer.Serialize(writer, dateComparer.Operator);
                    if (dateComparer.To != null && dateComparer.To.Count > 0)
                    {
                        writer.WritePropertyName("To");
                        WriteValueParts(writer, dateComparer.To, serializer);
                    }

                    writer.WriteEndObject();
                    break;
                case NumericComparer numericComparer:
                    writer.WritePropertyName("Numeric");
                    writer.WriteStartObject();
                    writer.WritePropertyName("Operator");
                    serializer.Serialize(writer, numericComparer.Operator);
                    if (numericComparer.To != null && numericComparer.To.Count > 0)
                    {
                        writer.WritePropertyName("To");
                        WriteValueParts(writer, numericComparer.To, serializer);
                    }

                    writer.WriteEndObject();
                    break;
                default:
                    throw new JsonSerializationException($"Unknown comparer type {comparer?.GetType().FullName ?? "<null>"}.");
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Non-object input falls back to a default TextComparer, as does an object where no
        /// property is recognised.
        /// </summary>
        private static Comparer ReadComparer(JToken? token, JsonSerializer serializer)
        {
            if (token is not JObject comparerObject)
            {
                return new TextComparer();
            }

            foreach (var property in comparerObject.Properties())
            {
                // "Comparer" is removed ignoring case, so "TextComparer" and "Text" both map to
                // "Text". The first property that TryReadComparer accepts wins, and later ones are
                // ignored.
                var comparerType = property.Name.Replace("Comparer", "", StringComparison.OrdinalIgnoreCase);
                if (TryReadComparer(comparerType, property.Value as JObject, out var comparer))
                {
                    return comparer;
                }
            }

            return new TextComparer();
        }

        /// <summary>
        /// The switch is case-sensitive after the Replace, so "text" or "textComparer" reduce to
        /// "text" and are not recognised. A property whose value is not an object is also rejected.
        /// </summary>
        private static bool TryReadComparer(string comparerType, JObject? comparerObject, out Comparer? comparer)
        {
            comparer = null;
            if (comparerObject == null)
            {
                return false;
            }

            switch (comparerType)
            {
                case "Text":
                    comparer = new TextComparer
                    {
                        Operator = ReadEnum(comparerObject["Operator"], StringComparerOperators.Equals),
                        To = ReadValueParts(comparerObject["To"], serializer: null),
                        LenLess = comparerObject.Value<int?>("LenLess") ?? 50,
                        LenMore = comparerObject.Value<int?>("LenMore") ?? 0
                    };
                    return true;
                case "Date":
                    comparer = new DateComparer
                    {
                        Operator = ReadEnum(comparerObject["Operator"], DateComparerOperators.Equals),
                        To = ReadValueParts(comparerObject["To"], serializer: null)
                    };
                    return true;
                case "Numeric":
                    comparer = new NumericComparer
                    {
                        Operator = ReadEnum(comparerObject["Operator"], DateComparerOperators.Equals),
                        To = ReadValueParts(comparerObject["To"], serializer: null)
                    };
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A null list is written as an empty array, keeping the property present.
        /// </summary>
        private static void WriteValueParts(JsonWriter writer, List<IValuePart>? valueParts, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (var valuePart in valueParts ?? Enumerable.Empty<IValuePart>())
            {
                WriteValuePart(writer, valuePart, serializer);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Null Name, Path or text values are written as empty strings. Source is written only when
        /// it is not blank, and ReadValuePart reads a missing Source back as null.
        /// </summary>
        private static void WriteValuePart(JsonWriter writer, IValuePart valuePart, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            switch (valuePart)
            {
                case BindingValuePart binding:
                    writer.WritePropertyName("Binding");
                    writer.WriteStartObject();
                    writer.WritePropertyName("Name");
                    serializer.Serialize(writer, binding.Name ?? string.Empty);
                    writer.WritePropertyName("Path");
                    serializer.Serialize(writer, binding.Path ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(binding.Source))
                    {
                        writer.WritePropertyName("Source");
                        serializer.Serialize(writer, binding.Source);
                    }

                    writer.WriteEndObject();
                    break;
                case StringValuePart stringValuePart:
                    writer.WritePropertyName("Text");
                    serializer.Serialize(writer, stringValuePart.Value ?? string.Empty);
                    break;
                case NumericValuePart numericValuePart:
                    writer.WritePropertyName("Number");
                    serializer.Serialize(writer, numericValuePart.Value);
                    break;
                default:
                    // Null or any other IValuePart implementation throws
                    // JsonSerializationException.
                    throw new JsonSerializationException($"Unknown value part type {valuePart?.GetType().FullName ?? "<null>"}.");
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// A bare token instead of an array is read as a single part, so "To": {"Text":"a"} and
        /// "To": [{"Text":"a"}] give the same list. Unrecognised parts are dropped rather than
        /// added as nulls.
        /// </summary>
        private static List<IValuePart> ReadValueParts(JToken? token, JsonSerializer? serializer)
        {
            var valueParts = new List<IValuePart>();
            if (token is JArray array)
            {
                foreach (var item in array)
                {
                    var valuePart = ReadValuePart(item);
                    if (valuePart != null)
                    {
                        valueParts.Add(valuePart);
                    }
                }

                return valueParts;
            }

            if (token != null)
            {
                var singleValuePart = ReadValuePart(token);
                if (singleValuePart != null)
                {
                    valueParts.Add(singleValuePart);
                }
            }

            return valueParts;
        }

        /// <summary>
        /// String tokens are handed to ValidationListConverter's string decoder. Objects are
        /// scanned property by property, and the first property whose name and value fit a known
        /// type decides the part. Any other token type returns null.
        /// </summary>
        private static IValuePart? ReadValuePart(JToken? token)
        {
            if (token == null)
            {
                return null;
            }

            if (token.Type == JTokenType.String)
            {
                return ValidationListConverter.DeserializeValuePartFromString(token.Value<string>());
            }

            if (token is not JObject valuePartObject)
            {
                return null;
            }

            foreach (var property in valuePartObject.Properties())
            {
                switch (property.Name)
                {
                    case "Binding":
                    case "BindingValuePart":
                        if (property.Value is JObject bindingObject)
                        {
                            return new BindingValuePart(
                                bindingObject.Value<string>("Name") ?? string.Empty,
                                bindingObject.Value<string>("Path") ?? string.Empty
                            )
                            {
                                Source = bindingObject.Value<string>("Source")
                            };
                        }

                        // A binding given as a plain string uses the single-argument
                        // BindingValuePart constructor; any other value type is skipped and
                        // scanning continues.
                        if (property.Value.Type == JTokenType.String)
                        {
                            return new BindingValuePart(property.Value.Value<string>());
                        }

                        break;

                    case "Text":
                    case "StringValuePart":
                        // A Text property that is not a string, such as a number, is skipped and
                        // the next property is tried.
                        if (property.Value.Type == JTokenType.String)
                        {
                            return new StringValuePart(property.Value.Value<string>() ?? string.Empty);
                        }

                        break;

                    case "Number":
                    case "NumericValuePart":
                        // Number accepts any token type; ReadDecimal turns unparseable values into
                        // 0 instead of skipping the part.
                        return new NumericValuePart(ReadDecimal(property.Value));
                }
            }

            return null;
        }

        /// <summary>
        /// JSON integers and floats convert directly. A missing token gives 0m.
        /// </summary>
        private static decimal ReadDecimal(JToken? token)
        {
            if (token == null)
            {
                return 0m;
            }

            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            {
                return token.Value<decimal>();
            }

            // Other tokens are parsed as text, first with the invariant culture, so "1,234.5"
            // gives 1234.5.
            if (decimal.TryParse(token.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant))
            {
                return invariant;
            }

            // As a last attempt the current culture is used; if that also fails, TryParse leaves
            // 0, so a garbled or null value reads as 0m.
            decimal.TryParse(token.ToString(), out var parsed);
            return parsed;
        }

        /// <summary>
        /// Integers are converted with Enum.ToObject, which does not check that the value is a
        /// defined member. Strings match member names ignoring case, so "and" reads as
        /// Conjunctions.And. Anything else, including unknown names, booleans and floats, returns
        /// defaultValue.
        /// </summary>
        private static TEnum ReadEnum<TEnum>(JToken? token, TEnum defaultValue)
            where TEnum : struct
        {
            if (token == null)
            {
                return defaultValue;
            }

            if (token.Type == JTokenType.Integer)
            {
                return (TEnum)Enum.ToObject(typeof(TEnum), token.Value<int>());
            }

            if (token.Type == JTokenType.String
                && Enum.TryParse(token.Value<string>(), ignoreCase: true, out TEnum parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        /// <summary>
        /// Accepts a native Guid token, or any token whose text parses as a Guid. Anything else
        /// yields null, which ReadConditionSet replaces with a new Guid.
        /// </summary>
        private static Guid? ReadGuid(JToken? token)
        {
            if (token == null)
            {
                return null;
            }

            if (token.Type == JTokenType.Guid)
            {
                return token.Value<Guid>();
            }

            if (Guid.TryParse(token.ToString(), out var parsed))
            {
                return parsed;
            }

            return null;
        }
    }
}
