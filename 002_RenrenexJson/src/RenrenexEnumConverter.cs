/*
 * Converts one enum type for System.Text.Json. Writing emits the camel-cased EnumMember value, or
 * the camel-cased member name when there is none. Reading maps string tokens back through
 * EnumMember names to members, checks numeric strings and number tokens against defined values,
 * and leaves everything else to a JsonStringEnumConverter configured with camel case and integer
 * values allowed. Every failure surfaces as a JsonException.
 */
using Renrenex.LanguageExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{

    public class RenrenexEnumConverter<T> : JsonConverter<T>, IEnumConverter where T : struct
    {
        /// <summary>
        /// Lazily filled on first use. Each closed generic type such as
        /// RenrenexEnumConverter&lt;Color&gt; has its own pair of maps.
        /// </summary>
        private static Dictionary<string, string> _friendlyToNormalNameMap = null;
        private static Dictionary<T, string> _friendlyNameMap = null;
        private readonly static JsonConverter<T> _baseConverter = GetConverter();

        private static JsonConverter<T> GetConverter() => (JsonConverter<T>)new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true).CreateConverter(typeof(T), new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true
        });

        public static Dictionary<string, string> FriendlyToNormalNameMap => _friendlyToNormalNameMap ?? (_friendlyToNormalNameMap = CreateFriendlyToNormalNameMap());
        public static Dictionary<T, string> FriendlyNameMap => _friendlyNameMap ?? (_friendlyNameMap = CreateFriendlyNameMap());
        /// <summary>
        /// Keys are compared case-insensitively, so "Red", "red" and "RED" all resolve. Add throws
        /// if two fields produce the same name ignoring case.
        /// </summary>
        private static Dictionary<string, string> CreateFriendlyToNormalNameMap()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var fields = typeof(T).GetRuntimeFields();
            foreach (var field in fields)
            {
                var resultName = field.GetCustomAttributes(typeof(EnumMemberAttribute), true)
                    .Cast<EnumMemberAttribute>()
                    .Select(x => x.Value)
                    .SingleOrDefault() ?? field.Name;

                map.Add(resultName, field.Name);
            }
            return map;
        }
        private static Dictionary<T, string> CreateFriendlyNameMap()
        {
            // Enum.GetValues lists every member, so aliases sharing a value show up more than
            // once.
            var map = new Dictionary<T, string>();
            foreach (T item in Enum.GetValues(typeof(T)).Cast<T>())
            {
                var field = typeof(T).GetRuntimeField(item.ToString());
                var resultName = field.GetCustomAttributes(typeof(EnumMemberAttribute), true)
                    .Cast<EnumMemberAttribute>()
                    .Select(x => x.Value)
                    .SingleOrDefault().ToCamelCase() ?? field.Name.ToCamelCase();

                // Members that share a value appear once per member, and the first one is kept.
                map.TryAdd(item, resultName);
            }
            return map;
        }

        public string FriendlyToNormalName(string friendlyName)
        {
            // Unknown names pass through unchanged, so Enum.Parse still accepts plain member names
            // and numeric text.
            return FriendlyToNormalNameMap.GetWithDefault(friendlyName, friendlyName);
        }

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                if (reader.TokenType == JsonTokenType.String)
                {
                    var s = reader.GetString();
                    // A numeric string such as "2" is accepted only if 2 is a defined value. "7"
                    // for an enum without 7 throws.
                    if (int.TryParse(s, out var num))
                    {
                        if (!Enum.IsDefined(typeof(T), Enum.ToObject(typeof(T), num)))
                            throw new JsonException($"Error converting value {num} to type '{typeof(T)}'.");

                        return (T)Enum.Parse(typeof(T), FriendlyToNormalName(s));
                    }

                    return (T)Enum.Parse(typeof(T), FriendlyToNormalName(s));
                }
                if (reader.TokenType == JsonTokenType.Number)
                {
                    // Number tokens are range-checked here and then parsed by the base converter.
                    if (!Enum.IsDefined(typeof(T), Enum.ToObject(typeof(T), reader.GetInt32())))
                        throw new InvalidOperationException($"Error converting value {reader.GetInt32() } to type '{typeof(T)}'.");
                }

                // Tokens other than strings, such as null or objects, fall to the base converter,
                // which decides whether to accept them.
                return _baseConverter.Read(ref reader, typeof(T?), options);
            }
            catch (Exception e)
            {
                // Whatever failed, the error reports the raw token text and keeps the original
                // exception as inner.
                throw new JsonException($"Error converting value {Encoding.UTF8.GetString(reader.ValueSpan)} to type '{typeof(T)}'.", e);
            }
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            // Values missing from the map, such as undefined numbers, are written with ToString.
            writer.WriteStringValue(FriendlyNameMap.GetWithDefault(value, value.ToString()));
        }
    }
}
