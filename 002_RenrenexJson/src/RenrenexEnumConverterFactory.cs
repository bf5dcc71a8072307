/*
 * Routes enum types, other than those marked with FlagsAttribute, and their nullable forms to the
 * matching generic converter. CanConvert decides eligibility, and CreateConverter builds
 * RenrenexEnumConverter<T> or RenrenexNullableEnumConverter<T> through reflection. Flags enums are
 * left to other converters.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{
    public class RenrenexEnumConverterFactory : JsonConverterFactory
    {
        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            // One converter instance is built per requested type by closing the generic over that
            // enum.
            if (typeToConvert.IsEnum)
                return (JsonConverter)Activator.CreateInstance(typeof(RenrenexEnumConverter<>).MakeGenericType(typeToConvert));
            else if (typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                var innerType = typeToConvert.GetGenericArguments()[0];
                // Nullable of a non-enum throws. CanConvert keeps such types from reaching this
                // point.
                if (!innerType.IsEnum) throw new InvalidOperationException();
                return (JsonConverter)Activator.CreateInstance(typeof(RenrenexNullableEnumConverter<>).MakeGenericType(innerType));
            }
            else
                throw new InvalidOperationException();
        }

        public override bool CanConvert(Type typeToConvert)
        {
            // Flags enums are rejected because combined values would not match single friendly
            // names.
            if (typeToConvert.IsEnum && !Attribute.IsDefined(typeToConvert, typeof(FlagsAttribute))) return true;
            if (typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(Nullable<>) && typeToConvert.GetGenericArguments()[0].IsEnum
                && !Attribute.IsDefined(typeToConvert.GetGenericArguments()[0], typeof(FlagsAttribute))) return true;
            return false;
        }
    }
}
