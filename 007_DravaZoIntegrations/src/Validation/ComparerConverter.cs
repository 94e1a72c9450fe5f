/*
 * Reads and writes a polymorphic Comparer as JSON by wrapping it in an object whose single
 * property name identifies the concrete type. The comparer's own members become that property's
 * value. Writing drops "Comparer" from the class name, and reading accepts both the short and the
 * full name.
 */
using DravaZo.Integrations.Condition;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace DravaZo.Integrations.Validation
{
    public class ComparerConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Comparer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Comparer comparer = (Comparer)value;

            writer.WriteStartObject();
            // For example, a NumericComparer is written as {"Numeric": {...}}.
            writer.WritePropertyName(comparer.GetType().Name.Replace("Comparer", ""));

            serializer.Serialize(writer, comparer);

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A token that is not an object, such as a JSON null, yields a new TextComparer
            // instead of an error.
            if (reader.TokenType != JsonToken.StartObject)
            {
                return new TextComparer();
            }

            JObject jObject = JObject.Load(reader);

            // Only the first property decides: it returns the matching comparer or throws. An
            // empty object falls through to the final exception.
            foreach (JProperty jProperty in jObject.Properties())
            {
                switch (jProperty.Name)
                {
                    case "Date":
                    case "DateComparer":
                        return jProperty.Value.ToObject<DateComparer>(serializer);

                    case "Numeric":
                    case "NumericComparer":
                        return jProperty.Value.ToObject<NumericComparer>(serializer);

                    case "Text":
                    case "TextComparer":
                        return jProperty.Value.ToObject<TextComparer>(serializer);
                }

                throw new Exception("Unknown comparer type: " + jProperty.Name);
            }

            throw new Exception("comparer type not found");
        }
    }
}
