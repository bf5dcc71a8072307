/*
 * Lets a List<T> be given in JSON as either an array or a single value, and writes a one-item list
 * back as a bare value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renrenex.Json
{
    class SingleOrArrayConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<T>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                                        JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Array)
            {
                // ToObject is called without the passed serializer, so that serializer's
                // converters and settings do not apply to these items.
                return token.ToObject<List<T>>();
            }
            else
                return new List<T>
                {
                    token.ToObject<T>()
                };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            if (value is IList list)
            {
                // For [5] this writes 5; empty and longer lists are handed back to the serializer
                // whole.
                if (list.Count == 1)
                {
                    serializer.Serialize(writer, list[0]);
                }
                else
                {
                    serializer.Serialize(writer, value);
                }
            }
        }
    }
}
