using System.Collections.Generic;

namespace Renrenex.LanguageExtensions
{
    /// <summary>
    /// Lookups that give a fallback instead of throwing when the key is absent.
    /// </summary>
    public static class DictionaryExtensions
    {
        public static TValue GetWithDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
            => dictionary.TryGetValue(key, out var value) ? value : defaultValue;

        public static TValue GetOrNull<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : class
            => dictionary.GetWithDefault(key, null);
    }
}
