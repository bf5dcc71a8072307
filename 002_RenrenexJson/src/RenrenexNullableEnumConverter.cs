/*
 * Handles nullable enums on top of RenrenexEnumConverter<T>. A JSON null or an empty string reads
 * as null, and anything else goes to the shared converter. Null is written as JSON null, and other
 * values are written as friendly names.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{
    public class RenrenexNullableEnumConverter<T> : JsonConverter<T?> where T : struct
    {
        private readonly static RenrenexEnumConverter<T> _baseConverter = new RenrenexEnumConverter<T>();
        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch(reader.TokenType)
            {
                case JsonTokenType.Null:
                    return null;
                case JsonTokenType.String:
                    var s = reader.GetString();
                    // Only the exact empty string means null. Whitespace or unknown text reaches
                    // the base converter and throws there.
                    if (s == "")
                        return null;
                    break;
            }

            try
            {
                // Failures from the base converter are already JsonExceptions, so here they gain
                // one more wrapping layer.
                return _baseConverter.Read(ref reader, typeToConvert, options);
            }
            catch (Exception e)
            {
                throw new JsonException($"Error converting value {Encoding.UTF8.GetString(reader.ValueSpan)} to type '{typeof(T)}'.", e);
            }
        }

        public override void Write(Utf8JsonWriter writer, T? value, JsonSerializerOptions options)
        {
            if (value == null)
                writer.WriteNullValue();
            else
                _baseConverter.Write(writer, value.Value, options);
        }
    }
}
