/*
 * Registers SingleOrList handling with System.Text.Json for every element type. CanConvert accepts
 * closed SingleOrList<T> types, and CreateConverter then builds a
 * MicrosoftSingleOrListConverter<T> for that element type by reflection.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{
    /// <summary>
    /// JSON converter factory for SingleOrList using System.Text.Json.
    /// The factory method provides type-safe conversion for both single values and lists.
    /// </summary>
    public class MicrosoftSingleOrListConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
        {
            // The generic definition is compared directly, so a class derived from SingleOrList<T>
            // is not accepted.
            return typeToConvert.IsGenericType &&
                   typeToConvert.GetGenericTypeDefinition() == typeof(SingleOrList<>);
        }

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            var elementType = typeToConvert.GenericTypeArguments[0];
            var converterType = typeof(MicrosoftSingleOrListConverter<>).MakeGenericType(elementType);
            // A new converter is built for each element type; the serializer caches it per options
            // instance, so this runs once per type.
            return (JsonConverter)Activator.CreateInstance(converterType);
        }
    }
}
