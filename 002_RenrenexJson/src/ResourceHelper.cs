/*
 * Provides reflection lookups that the serializer uses for ids, resource type names, ignore flags,
 * relationship types and property checks. Each result, including null and false, is cached for the
 * life of the process in a ConcurrentDictionary keyed by type or by a (type, name) pair. This
 * avoids repeating reflection for every serialized object.
 */
using Renrenex.LanguageExtensions;
using Humanizer;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace Renrenex.Json
{
    public static class ResourceHelper
    {
        private static readonly ConcurrentDictionary<Type, PropertyInfo> GetIdPropertyCache = new ConcurrentDictionary<Type, PropertyInfo>();
        public static PropertyInfo GetIdProperty(this Type type)
        {
            // "<TypeName>Id" is tried before "Id", both case-insensitively. For Customer,
            // "CustomerId" wins over "Id". Null is cached when neither exists.
            return GetIdPropertyCache.GetOrAdd(type, t =>
                    // Different name check: type.Name + "Id", "Id"
                    type.GetRunTimePropertyCaseInsensitive(type.Name + "Id") ??
                    type.GetRunTimePropertyCaseInsensitive("Id"));
        }

        private static readonly ConcurrentDictionary<Type, ResourceAttribute> GetResourceAttributeCache =
            new ConcurrentDictionary<Type, ResourceAttribute>();
        public static ResourceAttribute GetResourceAttribute(this Type sourceType)
        {
            return GetResourceAttributeCache.GetOrAdd(sourceType, t => t.GetCustomAttribute<ResourceAttribute>());
        }

        private static readonly ConcurrentDictionary<Type, string> GetResourceTypeCache = new ConcurrentDictionary<Type, string>();
        public static string GetResourceType(this Type sourceType)
        {
            return GetResourceTypeCache.GetOrAdd(sourceType, t =>
            {
                var resourceAttribute = t.GetTypeInfo().GetCustomAttribute<ResourceAttribute>();

                // The attribute's ResourceType wins. Otherwise the type name is pluralized with
                // Humanizer, e.g. Category → "Categories", and the result is camel-cased.
                return (resourceAttribute?.ResourceType ?? t.Name.Pluralize()).ToCamelCase();
            });
        }

        private static readonly ConcurrentDictionary<(Type fulltype, string propertyNameCaseInsensitive), bool> HasJsonIgnoreCache =
            new ConcurrentDictionary<(Type fulltype, string propertyNameCaseInsensitive), bool>();
        public static bool HasJsonIgnore(this Type fulltype, string propertyNameCaseInsensitive)
        {
            // Checks the Newtonsoft.Json JsonIgnoreAttribute, not the System.Text.Json one. The
            // lookup ignores case, but the cache key does not, so each casing is cached
            // separately.
            return HasJsonIgnoreCache.GetOrAdd((fulltype, propertyNameCaseInsensitive), tuple =>
            {
                var property = tuple.fulltype.GetRunTimePropertyCaseInsensitive(tuple.propertyNameCaseInsensitive);
                var ignoreAttribute = property?.GetCustomAttribute<JsonIgnoreAttribute>();
                return ignoreAttribute != null;
            });
        }

        private static readonly ConcurrentDictionary<(Type fulltype, string propertyName), Type> GetAttributeSingularTypeCache =
            new ConcurrentDictionary<(Type fulltype, string propertyName), Type>();
        public static Type GetAttributeSingularType(this Type fulltype, string propertyName)
        {
            return GetAttributeSingularTypeCache.GetOrAdd((fulltype, propertyName),
                tuple => tuple.fulltype.GetRuntimeProperty(tuple.propertyName).PropertyType.GetSingularType());
        }

        private static readonly ConcurrentDictionary<(Type fulltype, string propertyName), bool> HasPropertyCache =
            new ConcurrentDictionary<(Type fulltype, string propertyName), bool>();
        public static bool HasProperty(this Type fulltype, string propertyName)
        {
            // Exact-name lookup, unlike the case-insensitive id and ignore checks above.
            return HasPropertyCache.GetOrAdd((fulltype, propertyName),
                tuple => tuple.fulltype.GetRuntimeProperty(tuple.propertyName) != null);
        }


    }
}
