/*
 * Converts SingleOrList<T>, which remembers whether its JSON was a bare value or an array so that
 * it can be written back the same way.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renrenex.Json
{
    /// <summary>
    /// Converter for <see cref="SingleOrList{T}"/>
    /// </summary>
    public class SingleOrListConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            if (!(value is ISingleOrList listObject)) return;

            // A single-valued list writes its first item, or null when it holds none; a list read
            // from an array writes as an array even with one item, so ["a"] stays ["a"] while "a"
            // stays "a".
            if (listObject.IsSingle)
            {
                if (listObject.Count > 0) serializer.Serialize(writer, listObject[0]);
                else writer.WriteNull();

                return;
            }

            var innerType = value.GetType().GenericTypeArguments[0];

            var listType = typeof(List<>).MakeGenericType(innerType);
            // The items are copied into a plain List<T> because serializing the value itself would
            // select this converter again.
            var castList = Activator.CreateInstance(listType, value);
            serializer.Serialize(writer, castList);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                                        JsonSerializer serializer)
        {
            var innerType = objectType.GenericTypeArguments[0];
            var listType = typeof(List<>).MakeGenericType(innerType);
            var singleOrListType = typeof(SingleOrList<>).MakeGenericType(innerType);

            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Array)
            {
                // Items are converted with the passed serializer, so its converters also apply to
                // them.
                var list = token.ToObject(listType, serializer);
                return Activator.CreateInstance(singleOrListType, new object[]
                {
                    false,
                    list
                });
            }

            // Any non-array token, such as "a" or 5, gives a list flagged single with that one
            // item added.
            var singleOrList = (ISingleOrList) Activator.CreateInstance(singleOrListType, new object[] { true });
            var val = token.ToObject(innerType, serializer);
            singleOrList.Add(val);
            return singleOrList;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.GetTypeInfo().IsGenericType && objectType.GetGenericTypeDefinition() == typeof(SingleOrList<>);
        }
    }
}
