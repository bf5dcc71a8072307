/*
 * Reads and writes RowVersion values as JSON strings.
 */
using System;
using Renrenex.inFlow.Sdk;
using Newtonsoft.Json;

namespace Renrenex.Json
{
    public class RowVersionConverter : JsonConverter<RowVersion>
    {
        public override RowVersion ReadJson(JsonReader reader, Type objectType, RowVersion existingValue, bool hasExistingValue,
                                            JsonSerializer serializer)
        {
            // Any token other than a string, null included, yields null rather than an error.
            if (reader.TokenType != JsonToken.String) return null;

            var rvString = serializer.Deserialize<string>(reader);
            return new RowVersion(rvString);
        }

        public override void WriteJson(JsonWriter writer, RowVersion value, JsonSerializer serializer)
        {
            // A null RowVersion is written as JSON null; otherwise its ToString text is written.
            serializer.Serialize(writer, value?.ToString());
        }
    }
}
