/*
 * Json.NET converter for List<ConditionSet> that writes the list as a JSON array and reads it
 * back, delegating each element to ConditionSerializationHelpers; a null list is written as an
 * empty array.
 */
using DravaZo.Integrations.Condition;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;

namespace DravaZo.MessageParsers
{
    public class ConditionSetListConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<ConditionSet>);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            List<ConditionSet> sets = value as List<ConditionSet> ?? new List<ConditionSet>();
            writer.WriteStartArray();
            foreach (ConditionSet set in sets)
            {
                ConditionSerializationHelpers.WriteConditionSet(writer, set, serializer);
            }
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Any token other than an array start, null included, yields an empty list instead of
            // an error.
            if (reader.TokenType != JsonToken.StartArray)
            {
                return new List<ConditionSet>();
            }
            JArray array = JArray.Load(reader);
            List<ConditionSet> sets = new List<ConditionSet>();
            foreach (JToken item in array)
            {
                // Array items that are not objects are skipped, so an array of one object, a null
                // and a number gives one set.
                if (item is JObject obj)
                {
                    sets.Add(ConditionSerializationHelpers.ReadConditionSet(obj, serializer));
                }
            }
            return sets;
        }
    }
}
