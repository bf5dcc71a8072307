using System;
using System.Collections.Concurrent;

namespace Renrenex.Json
{
    /// <summary>
    /// Holds the registered mapping for each source and target type pair; registering a pair again
    /// replaces its mapping.
    /// </summary>
    public static class ObjectSubsetMapper
    {
        private static readonly ConcurrentDictionary<(Type source, Type target), IObjectSubsetMapping> Mappings = new();

        public static void Register<TSource, TTarget>(ObjectSubsetMapping<TSource, TTarget> mapping)
            where TSource : class
            where TTarget : class
            => Mappings[(typeof(TSource), typeof(TTarget))] = mapping;
    }
}
