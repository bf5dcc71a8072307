/*
 * Converts a value from System.Text.Json (a JsonElement) or plain text, such as a query string
 * value, into a requested CLR type. Convert checks its cases in order. Null and exact-type inputs
 * are returned unchanged, and JSON arrays aimed at List<T> are rebuilt one element at a time
 * through recursive calls. Other JsonElements are deserialized with the shared
 * MicrosoftJsonApiOptions.Options, and strings get dedicated parsers for nullable wrappers, Guid,
 * dates, enums, byte arrays and RowVersion. Everything else falls to System.Convert, and parse
 * failures are rethrown as JsonException naming the value and the target type.
 */
using Renrenex.inFlow.Sdk;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Renrenex.Json
{
    /// <summary>
    /// This class is a <see cref="ITypeConverter"/> for values produced by System.Text.Json
    /// (such as <see cref="JsonElement"/>) and for plain strings. Accordingly, this class
    /// must know how to convert these values into the requested target type.
    /// </summary>
    public class MicrosoftJsonTypeConverter : ITypeConverter
    {
        /// <inheritdoc/>
        public object Convert(object input, Type targetType)
        {
            // Null yields null for every target type, including value types, so the caller
            // receives null rather than a default value.
            if (input == null)
            {
                return null;
            }

            // Only an exact type match returns early; an int aimed at int? does not match here and
            // is handled by the default case.
            if (input.GetType() == targetType)
            {
                return input;
            }

            switch (input)
            {
                // Only a target of exactly List<T> takes this path; an array aimed at T[] or
                // another collection type is deserialized whole by the next case.
                case JsonElement jsonArray when jsonArray.ValueKind == JsonValueKind.Array &&
                                                targetType.IsGenericType &&
                                                targetType.GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var innerType = targetType.GetGenericArguments()[0];
                        var listItems = jsonArray.EnumerateArray().ToList();
                        // The empty list is created from the target type and cast to the
                        // non-generic IList so that Add accepts the boxed results of the recursive
                        // calls.
                        var list = (IList)Activator.CreateInstance(targetType);
                        foreach (JsonElement item in listItems)
                        {
                            // Each element is converted with the element type, so a nested
                            // List<List<int>> is rebuilt one level per recursion.
                            list.Add(Convert(item, innerType));
                        }

                        return list;
                    }

                // Scalars and objects are re-read from their raw JSON text, so a JSON string aimed
                // at a Guid goes through the serializer's converters and not through the string
                // cases below.
                case JsonElement jsonElement:
                    // This is some scalar type, maybe object?
                    try
                    {
                        return JsonSerializer.Deserialize(jsonElement.GetRawText(), targetType, MicrosoftJsonApiOptions.Options);
                    }
                    catch (JsonException e)
                    {
                        throw new JsonException("JSON value '" + jsonElement.GetRawText() + "' could not be converted to " + targetType.Name, e);
                    }

                // An empty string gives null. Otherwise the string is converted to the underlying
                // type: for example, "42" aimed at int? recurses as Convert("42", typeof(int)) and
                // reaches System.Convert.ChangeType in the default case.
                case string s when targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>):
                    // Handle nullable strings (e.g., from HttpContext.Request.Query[name])
                    return string.IsNullOrEmpty(s) ? null : Convert(input, targetType.GetGenericArguments()[0]);

                case string guidString when targetType == typeof(Guid):
                    // An empty string returns null here instead of raising a parse error.
                    if (guidString == "")
                    {
                        return null;
                    }
                    try
                    {
                        return Guid.Parse(guidString);
                    }
                    catch (FormatException e)
                    {
                        throw new JsonException("JSON value '" + guidString + "' could not be converted to GUID", e);
                    }

                case string dateTimeString when targetType == typeof(DateTime):
                    try
                    {
                        // DateTime.Parse follows the current thread culture, so the reading of an
                        // ambiguous day and month order depends on it.
                        return DateTime.Parse(dateTimeString);
                    }
                    catch (FormatException e)
                    {
                        throw new JsonException("JSON value '" + dateTimeString + "' could not be converted to DateTime", e);
                    }

                case string dateTimeOffsetString when targetType == typeof(DateTimeOffset):
                    try
                    {
                        return DateTimeOffset.Parse(dateTimeOffsetString);
                    }
                    catch (FormatException e)
                    {
                        throw new JsonException("JSON value '" + dateTimeOffsetString + "' could not be converted to DateTimeOffset", e);
                    }

                case string enumString when targetType.IsEnum:
                    // A RenrenexEnumConverter closed over the target enum is built by reflection
                    // on every call and maps the incoming name to the member name before parsing.
                    var enumConverter = Activator.CreateInstance(typeof(RenrenexEnumConverter<>).MakeGenericType(targetType)) as IEnumConverter;

                    var normalName = enumConverter.FriendlyToNormalName(enumString);

                    // Only overflow and argument errors from Enum.Parse are wrapped; any other
                    // exception propagates unchanged.
                    try
                    {
                        // Enum.Parse is case-sensitive here, and it also accepts numeric strings,
                        // including numbers that match no declared member.
                        return Enum.Parse(targetType, normalName);
                    }
                    catch (Exception ex) when (ex is OverflowException || ex is ArgumentException)
                    {
                        throw new JsonException("JSON value '" + enumString + "' could not be converted to " + targetType.Name, ex);
                    }

                case string timestampString when targetType == typeof(byte[]):
                    return TimestampHelper.FromTimestampString(timestampString);

                case string rowVersionString when targetType == typeof(RowVersion):
                    return RowVersion.Create(rowVersionString);

                default:

                    try
                    {
                        // For a non-nullable target, GetUnderlyingType returns null, so none of
                        // these four checks match.
                        if (Nullable.GetUnderlyingType(targetType) == typeof(int))
                        {
                            // System.Convert lets a boxed long or double be narrowed into the
                            // nullable target; for example, a long 7 aimed at int? becomes 7, and
                            // a value that is out of range raises OverflowException.
                            return Activator.CreateInstance(typeof(Nullable<>).MakeGenericType(typeof(int)), System.Convert.ToInt32(input));
                        }

                        if (Nullable.GetUnderlyingType(targetType) == typeof(long))
                        {
                            return Activator.CreateInstance(typeof(Nullable<>).MakeGenericType(typeof(long)), System.Convert.ToInt64(input));
                        }

                        if (Nullable.GetUnderlyingType(targetType) == typeof(decimal))
                        {
                            return Activator.CreateInstance(typeof(Nullable<>).MakeGenericType(typeof(decimal)), System.Convert.ToDecimal(input));
                        }

                        // Any other nullable target is accepted only when the input already has
                        // its exact underlying type, and the input is then wrapped as it is.
                        if (Nullable.GetUnderlyingType(targetType) == input.GetType())
                        {
                            return Activator.CreateInstance(typeof(Nullable<>).MakeGenericType(input.GetType()), input);
                        }

                        // ChangeType requires an IConvertible input and does not accept Nullable
                        // targets, so an int aimed at double? fails here with
                        // InvalidCastException.
                        return System.Convert.ChangeType(input, targetType);
                    }
                    catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
                    {
                        // Only cast, format and overflow errors are rewrapped, each with the
                        // original exception kept as the inner exception.
                        throw new JsonException($"Value '{input}' could not be converted to {targetType.Name}", ex);
                    }
            }
        }
    }
}
