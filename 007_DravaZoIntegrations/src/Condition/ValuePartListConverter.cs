/*
 * Json.NET converter for List<IValuePart>, and CanConvert matches only that exact type. Writing
 * produces an array in which each part becomes an object with a single property. That property is
 * named after the part's runtime type with "ValuePart" removed and holds the serializer's output
 * for the part.
 */
using DravaZo.Integrations.Condition;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace DravaZo.Integrations.Condition
{
    public class ValuePartListConverter : JsonConverter
    {
        public ValuePartListConverter()
        {
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<IValuePart>);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            List<IValuePart> valueParts = (List<IValuePart>)value;

            writer.WriteStartArray();

            // A null list is written as an empty array, not as JSON null.
            if (valueParts == null)
            {
                valueParts = new List<IValuePart>();
            }

            foreach (IValuePart part in valueParts)
            {
                writer.WriteStartObject();
                // Replace strips every occurrence, so a type named SampleValuePart becomes
                // "Sample".
                writer.WritePropertyName(part.GetType().Name.Replace("ValuePart", ""));
                serializer.Serialize(writer, part);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Any token other than the start of an array, such as null, yields an empty list
            // rather than null.
            if (reader.TokenType != JsonToken.StartArray)
            {
                return new List<IValuePart>();
            }

            JArray array = JArray.Load(reader);
            List<IValuePart> valueParts = new List<IValuePart>();

            foreach (JToken token in array)
            {
                if (token is JObject obj)
                {
                    foreach (JProperty property in obj.Properties())
                    {
                        string name = property.Name;
                    }
                }
            }

            return valueParts;
        }
    }
}
