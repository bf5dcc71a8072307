/*
 * Two small sequence helpers: MakeHashSet collects a sequence into a HashSet, which drops
 * duplicates, and ForEach runs an action on each item at once.
 */
using System;
using System.Collections.Generic;

namespace Renrenex.LanguageExtensions
{
    public static class EnumerableExtensions
    {
        public static HashSet<T> MakeHashSet<T>(this IEnumerable<T> source) => new HashSet<T>(source);

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
        }
    }
}
