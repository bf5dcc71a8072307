/*
 * Lets System.Text.Json read and write RowVersion values as JSON strings, with parsing delegated
 * to RowVersion.Create and formatting to ToString.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renrenex.inFlow.Sdk;

namespace Renrenex.Json
{
    /// <summary>
    /// JSON converter for RowVersion type to handle timestamp serialization
    /// </summary>
    public class MicrosoftRowVersionConverter : JsonConverter<RowVersion>
    {
        public override RowVersion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Any token that is not a string yields a null RowVersion.
            if (reader.TokenType != JsonTokenType.String)
            {
                return null;
            }

            string value = reader.GetString();
            return RowVersion.Create(value);
        }

        public override void Write(Utf8JsonWriter writer, RowVersion value, JsonSerializerOptions options)
        {
            // For reference types, the serializer writes null references itself unless HandleNull
            // is overridden, so value is non-null when this method runs.
            writer.WriteStringValue(value.ToString());
        }
    }
}
