using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace Renrenex.Json
{
    /// <summary>
    /// Reflection shortcuts used across the library: element types of collections and member
    /// lookups that ignore case.
    /// </summary>
    public static class ReflectionHelper
    {
        /// <summary>
        /// Strings are not collections, although they enumerate characters.
        /// </summary>
        public static bool IsCollection(this Type type) => type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);

        /// <summary>
        /// The element type of an array or generic collection; any other type is returned as it is.
        /// </summary>
        public static Type GetSingularType(this Type type)
        {
            if (type == null || !type.IsCollection()) return type;
            if (type.IsArray) return type.GetElementType();
            var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>));
            return enumerable?.GenericTypeArguments[0] ?? typeof(object);
        }

        public static PropertyInfo GetRunTimePropertyCaseInsensitive(this Type type, string name)
            => type.GetRuntimeProperties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public static FieldInfo GetRunTimeFieldCaseInsensitive(this Type type, string name)
            => type.GetRuntimeFields().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        public static bool IsStatic(this PropertyInfo property) => (property.GetMethod ?? property.SetMethod)?.IsStatic == true;

        public static bool IsIn<T>(this T value, params T[] candidates) => candidates.Contains(value);
    }
}
