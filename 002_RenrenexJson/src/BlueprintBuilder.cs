/*
 * Builds per-type serialization blueprints by splitting a type's readable properties, or its
 * instance fields, into attributes and relationships, and by recording which of each to emit.
 * Member lists come from a static cache, and the strategy decides which members count as
 * relationships. The tree methods walk relationships depth-first from a root type and store one
 * blueprint per type in the shared Generated dictionary, which also stops cycles and repeats. The
 * partial walk reads the full types' blueprints from Generated, so the full tree must already be
 * generated there.
 */
using Renrenex.LanguageExtensions;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Renrenex.Json
{
    public sealed class BlueprintBuilder
    {
        private readonly IBlueprintStrategy _strategy;

        /// <summary>
        /// Accumulates across tree calls on this builder: a type already present is never rebuilt,
        /// and both tree methods return this same instance.
        /// </summary>
        public Dictionary<Type, Blueprint> Generated { get; set; } = new Dictionary<Type, Blueprint>();

        public BlueprintBuilder(IBlueprintStrategy strategy)
        {
            _strategy = strategy;
        }

        #region Static
        /// <summary>
        /// Shared across all builders and keyed by type, field mode and strategy type, so each
        /// strategy's member filter and setter rule apply to its own list.
        /// </summary>
        private static ConcurrentDictionary<(Type type, bool useFields, Type strategy), List<NameAndType>> ValidPropertiesCache { get; } = new ConcurrentDictionary<(Type type, bool useFields, Type strategy), List<NameAndType>>();
        #endregion

        /// <summary>
        /// Sparse field sets keyed by the value of GetResourceType for a type. When this is null or
        /// has no entry for a type, that type keeps all its attributes minus the excluded foreign
        /// keys.
        /// </summary>
        public Dictionary<string, HashSet<string>> FilteredFields { get; set; }

        /// <summary>
        /// Name matching is case-insensitive: with required ["name", "author"], attributes Name and
        /// Title, and relationship Author, the result includes attribute Name and relationship
        /// Author only.
        /// </summary>
        public Blueprint GenerateBlueprint(Type type, IEnumerable<string> requiredAttributesOrRelationships, bool useFields = false)
        {
            var blueprint = new Blueprint
            {
                UseFields = useFields
            };

            var validProperties = GetValidProperties(_strategy, type, useFields);

            SetAllAttributesAndRelationships(blueprint, validProperties);

            var required = new HashSet<string>(requiredAttributesOrRelationships, StringComparer.OrdinalIgnoreCase);

            // Members are picked only by name, and required names that match no attribute or
            // relationship are ignored.
            blueprint.IncludedAttributes = new HashSet<string>(blueprint.AllAttributes.Where(dataProperty => required.Contains(dataProperty)), StringComparer.OrdinalIgnoreCase);
            blueprint.IncludedRelationships = blueprint.AllRelationships.Values.Where(rp => required.Contains(rp.RelationshipName)).ToDictionary(x => x.RelationshipName, x => x, StringComparer.OrdinalIgnoreCase);

            return blueprint;
        }

        public Dictionary<Type, Blueprint> GeneratePartialBlueprintTree(Type fullType, Type partialType, bool useFields = false)
        {
            GeneratePartialBlueprintTreeHelper(fullType, partialType, Generated, useFields);

            return Generated;
        }

        /// <summary>
        /// Reads Generated[fullType], so a KeyNotFoundException is thrown unless the full type's
        /// blueprint was generated first.
        /// </summary>
        private Blueprint GeneratePartialBlueprint(Type fullType, Type partialType, bool useFields = false)
        {
            var blueprint = new Blueprint
            {
                UseFields = useFields
            };

            var fullBlueprint = Generated[fullType];

            var validProperties = GetValidProperties(_strategy, partialType, useFields);

            // A partial member becomes a relationship when the full blueprint has a relationship
            // of that name, whatever the member's own type. It becomes an attribute when the full
            // type has it as an attribute, and any other member is dropped.
            blueprint.AllRelationships = validProperties.Where(x => fullBlueprint.AllRelationships.ContainsKey(x.Name)).Select(x => new BlueprintRelationshipInfo(x.Type.IsCollection(), x.Name, x.Type)).ToDictionary(x => x.RelationshipName, StringComparer.OrdinalIgnoreCase);
            blueprint.AllAttributes = new HashSet<string>(validProperties.Select(x => x.Name).Where(x => fullBlueprint.AllAttributes.Contains(x)).Except(blueprint.AllRelationships.Select(r => r.Value.RelationshipName)), StringComparer.OrdinalIgnoreCase);

            // Partial blueprints emit every member they kept.
            blueprint.IncludedRelationships = new Dictionary<string, BlueprintRelationshipInfo>(blueprint.AllRelationships, StringComparer.OrdinalIgnoreCase);
            blueprint.IncludedAttributes = new HashSet<string>(blueprint.AllAttributes);

            return blueprint;
        }

        private void GeneratePartialBlueprintTreeHelper(Type fullType, Type partialType, Dictionary<Type, Blueprint> generated, bool useFields)
        {
            // Stops cycles and types shared by several branches.
            if (generated.ContainsKey(partialType))
            {
                return;
            }

            var blueprint = GeneratePartialBlueprint(fullType, partialType, useFields);
            generated.Add(partialType, blueprint);


            foreach (var item in blueprint.IncludedRelationships.Select(x => x.Value))
            {
                // Pairs the full type's relationship of the same name with this member, using the
                // GetSingularType result of each, so both walks descend in step.
                GeneratePartialBlueprintTreeHelper(generated[fullType].AllRelationships[item.RelationshipName].RelationshipType.GetSingularType(), item.RelationshipType.GetSingularType(), generated, useFields);
            }
        }

        public Dictionary<Type, Blueprint> GenerateBlueprintTree(Type type, IInclusionSpecification inclusions, bool useFields = false)
        {
            GenerateBlueprintTreeHelper(type, inclusions, Generated, useFields);

            return Generated;
        }

        private void GenerateBlueprintTreeHelper(Type type, IInclusionSpecification inclusions, Dictionary<Type, Blueprint> generated, bool useFields)
        {
            if (generated.ContainsKey(type))
            {
                return;
            }

            // The specification is told about each type once, just before its relationships are
            // queried.
            inclusions.MarkVisited(type);
            var blueprint = GenerateBlueprint(type, inclusions, FilteredFields?.GetOrNull(type.GetResourceType()), useFields);
            // Added before recursing, so a relationship leading back to this type ends at the
            // ContainsKey check.
            generated.Add(type, blueprint);

            foreach (var item in blueprint.IncludedRelationships.Select(x => x.Value))
            {
                GenerateBlueprintTreeHelper(item.RelationshipType.GetSingularType(), inclusions, generated, useFields);
            }
        }

        private Blueprint GenerateBlueprint(Type type, IInclusionSpecification inclusions, HashSet<string> filteredFields, bool useFields)
        {
            var blueprint = new Blueprint
            {
                UseFields = useFields
            };

            var validProperties = GetValidProperties(_strategy, type, useFields);

            SetAllAttributesAndRelationships(blueprint, validProperties);

            blueprint.IncludedRelationships = new Dictionary<string, BlueprintRelationshipInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in blueprint.AllRelationships)
            {
                // The question is asked with the singular relationship type, while the exclusion
                // checks below pass the relationship type as declared.
                if (inclusions.Get(type, item.Value.RelationshipName, item.Value.RelationshipType.GetSingularType()) == JsonApiInclusionStyle.Included)
                {
                    if (!blueprint.IncludedRelationships.ContainsKey(item.Key))
                    {
                        blueprint.IncludedRelationships.Add(item.Key, item.Value);
                    }
                }
            }

            if (filteredFields == null)
            {
                // Names the foreign-key attributes to hide. For a to-one relationship Author that
                // is not included and is reported as Excluded, a property AuthorId is left out of
                // IncludedAttributes. To-many relationships map to null and are dropped.
                var excludedRelationshipIdProperties = new HashSet<string>(blueprint.AllRelationships
                    .Where(kv => !blueprint.IncludedRelationships.ContainsKey(kv.Key))
                    .Where(kv => inclusions.Get(type, kv.Value.RelationshipName, kv.Value.RelationshipType) == JsonApiInclusionStyle.Excluded)
                    .ToDictionary(kv => kv.Key, kv => kv.Value.IsToMany ? null : validProperties.FirstOrDefault(p => string.Equals(p.Name, kv.Key + "Id", StringComparison.OrdinalIgnoreCase)))
                    .Select(x => x.Value?.Name)
                    .Where(x => x != null));
                blueprint.IncludedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var attr in blueprint.AllAttributes.Where(attr => !excludedRelationshipIdProperties.Contains(attr)))
                {
                    blueprint.IncludedAttributes.Add(attr);
                }
            }
            else
            {
                // With sparse fields, the foreign key "<name>Id" of every to-one relationship that
                // is included or not Excluded is added. With filteredFields {"title"} and Author
                // as RelationshipOnly, the result is {title, AuthorId}.
                var includedRelationships = new HashSet<string>(blueprint.AllRelationships
                    .Where(kv => blueprint.IncludedRelationships.ContainsKey(kv.Key) || inclusions.Get(type, kv.Value.RelationshipName, kv.Value.RelationshipType) != JsonApiInclusionStyle.Excluded)
                    .ToDictionary(kv => kv.Key, kv => kv.Value.IsToMany ? null : validProperties.FirstOrDefault(p => string.Equals(p.Name, kv.Key + "Id", StringComparison.OrdinalIgnoreCase)))
                    .Select(x => x.Value?.Name)
                    .Where(x => x != null));
                blueprint.IncludedAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var attr in filteredFields.Concat(includedRelationships))
                {
                    if (blueprint.AllAttributes.Contains(attr))
                    {
                        blueprint.IncludedAttributes.Add(attr);
                    }
                    else
                    {
                        // Any requested field, or added foreign key, that is not an attribute of
                        // the type rejects the whole request.
                        throw new NotSupportedSparseFieldException(type.GetResourceType(), attr);
                    }
                }
            }

            return blueprint;
        }

        private static List<NameAndType> GetValidProperties(IBlueprintStrategy strategy, Type type, bool useFields)
        {
            // Field mode lists every non-static field. Property mode needs a getter, and also a
            // setter when the strategy's RequiresSetter is true, after the strategy's extra filter
            // in both modes.
            return ValidPropertiesCache.GetOrAdd((type, useFields, strategy.GetType()), key =>
                key.useFields ?
                key.type.GetRuntimeFields().Where(x => !x.IsStatic).Where(strategy.ExtraMemberFilter).Select(x => new NameAndType(x.Name, x.FieldType)).ToList() :
                key.type.GetRuntimeProperties().Where(x => !x.IsStatic()).Where(strategy.ExtraMemberFilter).Where(x => x.GetMethod != null && (strategy.RequiresSetter == false || x.SetMethod != null)).Select(x => new NameAndType(x.Name, x.PropertyType)).ToList()
            );
        }

        private void SetAllAttributesAndRelationships(Blueprint blueprint, List<NameAndType> validProperties)
        {
            // The comparer ignores case, so two members whose names differ only by case make
            // ToDictionary throw an ArgumentException.
            blueprint.AllRelationships = validProperties.Where(x => _strategy.IsRelationship(x.Type)).Select(x => new BlueprintRelationshipInfo(x.Type.IsCollection(), x.Name, x.Type)).ToDictionary(x => x.RelationshipName, StringComparer.OrdinalIgnoreCase);
            // Every valid member that is not a relationship is an attribute.
            blueprint.AllAttributes = new HashSet<string>(validProperties.Select(x => x.Name).Except(blueprint.AllRelationships.Select(r => r.Value.RelationshipName)), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Name and declared type of one member, as stored in the cache.
        /// </summary>
        [DebuggerDisplay("{Name}:{Type}")]
        private class NameAndType
        {
            public NameAndType(string name, Type type)
            {
                Name = name;
                Type = type;
            }

            public string Name { get; }
            public Type Type { get; }
        }
    }
}
