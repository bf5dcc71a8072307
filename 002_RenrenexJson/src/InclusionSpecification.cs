/*
 * Keeps an inclusion style per type and per relationship name, with names matched
 * case-insensitively. Set records or clears a style, ExcludeAll turns the styles already recorded
 * for a type into Excluded, and Get returns the recorded style or the enum's default value. For
 * starts a fluent builder after that exclusion, while WithDefaults starts one without it.
 */
using Renrenex.LanguageExtensions;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Renrenex.Json
{
    /// <summary>
    /// Stores relationship inclusion for each type
    /// </summary>
    public class InclusionSpecification : IInclusionSpecification
    {
        /// <summary>
        /// A type or name with nothing recorded yields default(JsonApiInclusionStyle), the enum's
        /// zero value.
        /// </summary>
        public JsonApiInclusionStyle Get(Type type, string relationshipName) => GetFromDictionary(type, relationshipName).GetValueOrDefault();
        /// <summary>
        /// The relationship type is ignored, so only the declaring type and the name decide.
        /// </summary>
        public JsonApiInclusionStyle Get(Type type, string relationshipName, Type relationshipType) =>  Get(type, relationshipName);

        public void MarkVisited(Type type) { }

        private JsonApiInclusionStyle? GetFromDictionary(Type type, string relationshipName)
        {
            var dictionary = _inclusions.GetWithDefault(type, null);
            return dictionary?.ContainsKey(relationshipName) == true ? dictionary[relationshipName] : (JsonApiInclusionStyle?)null;
        }

        private readonly Dictionary<Type, Dictionary<string, JsonApiInclusionStyle>> _inclusions = new Dictionary<Type, Dictionary<string, JsonApiInclusionStyle>>();

        public void Set(Type type, string relationshipName, JsonApiInclusionStyle? style)
        {
            if (!_inclusions.ContainsKey(type))
                _inclusions.Add(type, new Dictionary<string, JsonApiInclusionStyle>(StringComparer.OrdinalIgnoreCase));

            if (style.HasValue)
            {
                _inclusions[type][relationshipName] = style.Value;
            }
            else if (_inclusions[type].ContainsKey(relationshipName))
            {
                _inclusions[type].Remove(relationshipName);
            }
        }

        public void ExcludeAll(Type type)
        {
            if (!_inclusions.ContainsKey(type))
                _inclusions.Add(type, new Dictionary<string, JsonApiInclusionStyle>(StringComparer.OrdinalIgnoreCase));

            // Only names already recorded for the type change. On a type with no entries the map
            // stays empty, so unset names keep the default.
            _inclusions[type] = _inclusions[type].ToDictionary(x => x.Key, x => JsonApiInclusionStyle.Excluded, StringComparer.OrdinalIgnoreCase);
        }

        public InclusionSpecificationBuilder<T> WithDefaults<T>() => new InclusionSpecificationBuilder<T>(this);

        public InclusionSpecificationBuilder<T> For<T>() => new InclusionSpecificationBuilder<T>(this).ExcludeAll();
    }
}
