/*
 * Reads enums from JSON ignoring case and honouring EnumMember names, while the base
 * StringEnumConverter writes them with camel-case names. Each enum type's map from JSON name to
 * field name is built once and cached in a static concurrent dictionary. Strings holding digits
 * are read as numbers, other strings are mapped to field names, and integers are checked against
 * defined values before the base class converts them. Failures inside the conversion are rethrown
 * as JsonReaderException with value, type and path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Humanizer;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Renrenex.Json
{
    public class NewtonsoftCaseInsensitiveStringEnumConverter : global::Newtonsoft.Json.Converters.StringEnumConverter
    {
        private static readonly ConcurrentDictionary<Type, Dictionary<string, string>> EnumMemberNamesPerType = new ConcurrentDictionary<Type, Dictionary<string, string>>();

        /// <summary>
        /// Maps each runtime field's JSON name (its EnumMember value, or else its field name) to
        /// the field name, with keys compared ignoring case; two fields whose JSON names differ
        /// only in case make Add throw.
        /// </summary>
        private static Dictionary<string, string> InitializeEnumType(Type type)
        {
            var output = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var fields = type.GetRuntimeFields();
            foreach (var field in fields)
            {
                var jsonName = field.GetCustomAttributes(typeof(EnumMemberAttribute), true)
                                    .Cast<EnumMemberAttribute>()
                                    .Select(x => x.Value)
                                    .SingleOrDefault() ?? field.Name;
                output.Add(jsonName, field.Name);
            }

            return output;
        }

        private static string FriendlyToNormalName(Type type, string friendlyName)
        {
            var nameMap = EnumMemberNamesPerType.GetOrAdd(type, InitializeEnumType);
            if (nameMap == null || !nameMap.ContainsKey(friendlyName)) return friendlyName;
            return nameMap[friendlyName];
        }

        public NewtonsoftCaseInsensitiveStringEnumConverter()
        {
            // Names the base converter writes are camel-cased, so RedColor is written as redColor,
            // and the case-insensitive map reads it back.
            NamingStrategy = new CamelCaseNamingStrategy();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                // Null is accepted only for reference types and Nullable<T>; for a plain enum it
                // is an error.
                if (!IsNullableType(objectType))
                {
                    throw new JsonReaderException(string.Format("Cannot convert null value to {0} at path {1}.", objectType, reader.Path));
                }

                return null;
            }

            // For a reference type there is no underlying type, so t is null here and each use
            // below throws the unexpected null type error.
            var t = IsNullableType(objectType) ? Nullable.GetUnderlyingType(objectType) : objectType;

            try
            {
                switch (reader.TokenType)
                {
                    case JsonToken.String:
                        var integerString = reader.Value?.ToString();
                        // A string such as "2" is treated as a number and must be a defined value.
                        // A name such as "green" is first mapped through the cache, since this
                        // Enum.Parse overload compares case-sensitively, and names not in the map
                        // reach Enum.Parse unchanged.
                        if (!int.TryParse(integerString, out int integer))
                            return Enum.Parse(t ?? throw new JsonReaderException(
                                              $"Unexpected null type at path {reader.Path}."),
                                              FriendlyToNormalName(t, integerString));
                        else
                        {
                            if (!Enum.IsDefined(
                                    t ?? throw new JsonReaderException(
                                        $"Unexpected null type at path {reader.Path}."), integer))
                                throw new JsonReaderException(string.Format(
                                    "Integer value {0} is not defined in enum '{1}' at path {2}.", integer, t,
                                    reader.Path));

                            return Enum.ToObject(
                                t ?? throw new JsonReaderException(
                                    $"Unexpected null type at path {reader.Path}."), integer);
                        }
                    case JsonToken.Integer:
                        // The token value, usually a long, is converted to the enum's underlying
                        // type so that Enum.IsDefined accepts it; 7 against an int-based enum is
                        // checked as int 7.
                        var underlyingValue = Convert.ChangeType(
                            reader.Value,
                            Enum.GetUnderlyingType(t ?? throw new JsonReaderException($"Unexpected null type at path {reader.Path}.")))
                                    ?? throw new JsonException($"Unexpected null value at path {reader.Path}.");
                        if (!Enum.IsDefined(t ?? throw new JsonReaderException($"Unexpected null type at path {reader.Path}."), underlyingValue))
                            throw new JsonReaderException(string.Format(
                                                                     "Integer value {0} is not defined in enum '{1}' at path {2}.",
                                                                     reader.Value, t, reader.Path));

                        return base.ReadJson(reader, objectType, existingValue, serializer);
                }
            }
            catch (Exception ex)
            {
                // This also wraps the JsonReaderExceptions thrown above, so their message ends up
                // in the inner exception.
                throw new JsonReaderException(string.Format("Error converting value {0} to type '{1}' at path {2}.", reader.Value, objectType, reader.Path), ex);
            }

            // Reached only for token kinds other than string and integer, such as floats or
            // booleans, and not wrapped by the catch.
            throw new JsonReaderException("Unexpected token {0} when parsing enum at path {1}.".FormatWith(CultureInfo.InvariantCulture, reader.TokenType, reader.Path));
        }

        private static bool IsNullableType(Type objectType)
        {
            var typeInfo = objectType.GetTypeInfo();
            return !typeInfo.IsValueType || (typeInfo.IsGenericType && typeInfo.GetGenericTypeDefinition() == typeof(Nullable<>));
        }
    }
}
