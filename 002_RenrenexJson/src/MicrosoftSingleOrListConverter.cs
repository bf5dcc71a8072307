/*
 * Reads and writes SingleOrList<T> so that a JSON:API data member keeps its shape: an array
 * round-trips as a list, and any other token becomes one item marked as single. Items are read and
 * written through the serializer with the same options, so any converters registered for T still
 * apply.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{
    /// <summary>
    /// Serializes and deserializes SingleOrList
    /// </summary>
    public class MicrosoftSingleOrListConverter<T> : JsonConverter<SingleOrList<T>>
    {
        /// <inheritdoc />
        public override SingleOrList<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // An array always produces the list form, even when empty: [] gives an empty list with
            // IsSingle false, not a single.
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                var deserializedList = JsonSerializer.Deserialize<List<T>>(ref reader, options);
                return new SingleOrList<T>(false, deserializedList);
            }

            // Any other token is read as one T and stored in a list that is flagged single.
            var singleOrList = new SingleOrList<T>(isSingle: true);
            var listItem = JsonSerializer.Deserialize<T>(ref reader, options);
            singleOrList.Add(listItem);
            return singleOrList;
        }

        /// <inheritdoc />
        public override void Write(Utf8JsonWriter writer, SingleOrList<T> value, JsonSerializerOptions options)
        {
            if (value is ISingleOrList iSingleOrList)
            {
                if (iSingleOrList.IsSingle)
                {
                    // An empty single is written as JSON null, which is how an empty to-one value
                    // appears.
                    if (iSingleOrList.Count > 0)
                    {
                        object item = iSingleOrList[0];
                        // The item is written as the declared type T and not as its runtime type,
                        // so members that exist only on subclasses are not included.
                        JsonSerializer.Serialize(writer, item, typeof(T), options);
                    }
                    else
                    {
                        writer.WriteNullValue();
                    }
                }
                else
                {
                    // Copying into a plain List<T> makes the serializer write an ordinary array
                    // instead of calling this converter again for SingleOrList<T>.
                    List<T> list = new List<T>(value);
                    JsonSerializer.Serialize(writer, list, options);
                }
            }
            else
            {
                writer.WriteNullValue();
            }
        }
    }
}
