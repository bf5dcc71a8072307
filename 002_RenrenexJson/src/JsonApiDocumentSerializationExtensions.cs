/*
 * Turns any value into a JSON:API document. The object overload does three things: it returns an
 * existing document after merging meta into it, it wraps values that are not subsets with
 * ObjectSubsetBuilderHelper.From, and then it hands off to the SingleOrList overload. That
 * overload serializes the root data first, then walks relationships breadth-first to build the
 * deduplicated included list. It adds caller meta before settings meta, so caller keys win.
 * SerializeSubset builds each Resource, and SerializeRelationships adds links from both loaded
 * related subsets and bare foreign-key attributes.
 */
using Renrenex.LanguageExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Renrenex.Json
{
    public static class JsonApiDocumentSerializationExtensions
    {
        /// <summary>
        /// True when the type implements or derives from IObjectSubset, meaning the value needs no
        /// wrapping.
        /// </summary>
        private static bool IsResourceSubset(Type singularType) => typeof(IObjectSubset).GetTypeInfo().IsAssignableFrom(singularType.GetTypeInfo());

        public static JsonApiDocument ToJsonApiDocument(object value, JsonApiSerializationSettings settings) => ToJsonApiDocument(value, null, settings);

        /// <summary>
        /// Serializes .Json constructs into Json objects
        /// </summary>
        /// <param name="value">Constructs to serialize</param>
        /// <param name="meta">Additional meta data to add the document. </param>
        /// <param name="settings">Settings for serialization</param>
        /// <returns>Serialized json object.</returns>
        public static JsonApiDocument ToJsonApiDocument(this object value, Dictionary<string, object> meta, JsonApiSerializationSettings settings)
        {
            // A null value yields a null document, not an empty one.
            if (value == null) return null;

            // The type must match exactly, so a subclass of JsonApiDocument is wrapped like any
            // other object. On this path caller meta overwrites existing keys, and settings
            // metadata is not applied.
            if (value.GetType() == typeof(JsonApiDocument))
            {
                AddMetadata((JsonApiDocument)value, meta);
                return (JsonApiDocument)value;
            }

            // The same singular type drives the subset check and is the type handed to
            // ObjectSubsetBuilderHelper.From for every item.
            var sourceSingularType = value.GetType().GetSingularType();

            if (!IsResourceSubset(sourceSingularType))
            {
                if (value.GetType().IsCollection())
                {
                    value = ((IEnumerable<object>)value).Select(x => ObjectSubsetBuilderHelper.From(sourceSingularType, x)).ToList();
                }
                else
                {
                    value = ObjectSubsetBuilderHelper.From(sourceSingularType, value);
                }
            }

            // After wrapping, a collection is still a collection, so the single-or-list shape of
            // the input carries into Data.
            return ToJsonApiDocument(value.GetType().IsCollection() ? SingleOrList.List(((IEnumerable<object>)value).Cast<IObjectSubset>()) : SingleOrList.Single((IObjectSubset)value), meta, settings);
        }
        public static JsonApiDocument ToJsonApiDocument(SingleOrList<IObjectSubset> subsets, JsonApiSerializationSettings settings) => ToJsonApiDocument(subsets, null, settings);

        public static JsonApiDocument ToJsonApiDocument(SingleOrList<IObjectSubset> subsets, Dictionary<string, object> meta, JsonApiSerializationSettings settings)
        {
            var toReturn = new JsonApiDocument();

            // Each serialized resource is kept next to its source subset so SerializeIncluded can
            // follow the subset's relationships.
            var data = SerializeRootData(subsets, settings);

            // IsSingle is copied so a single root stays a single object rather than a one-item
            // array.
            toReturn.Data = new SingleOrList<Resource>(data.IsSingle, data.Select(x => x.Resource));

            // Included is always set, possibly to an empty list.
            toReturn.Included = SerializeIncluded(data, settings);

            AddMetadata(toReturn, meta);

            // This must run after AddMetadata because defaults only fill keys that are still
            // missing.
            AddDefaultSettingsMetadata(toReturn, settings);

            return toReturn;
        }

        private static void AddMetadata(JsonApiDocument doc, Dictionary<string, object> metadata)
        {
            // Null or empty metadata leaves Meta untouched, so it may stay null.
            if (!(metadata?.Any() ?? false)) return;

            doc.Meta ??= new Dictionary<string, object>();
            foreach (var value in metadata)
            {
                // Indexer assignment means an incoming key replaces any value already present.
                doc.Meta[value.Key] = value.Value;
            }
        }

        public static void AddDefaultSettingsMetadata(JsonApiDocument jsonApiDocument, JsonApiSerializationSettings settings)
        {
            // Only keys absent from the document are added, so document-specific values are never
            // replaced by defaults.
            if (!(settings.DocumentMetaData?.Any() ?? false)) return;

            jsonApiDocument.Meta ??= new Dictionary<string, object>();
            foreach (var defaultMetadata in settings.DocumentMetaData)
            {
                if (!jsonApiDocument.Meta.ContainsKey(defaultMetadata.Key))
                    jsonApiDocument.Meta.Add(defaultMetadata.Key, defaultMetadata.Value);
            }
        }

        private static SingleOrList<ResourceWithSource> SerializeRootData(SingleOrList<IObjectSubset> source, JsonApiSerializationSettings settings)
        {
            var toReturn = new SingleOrList<ResourceWithSource>(source.IsSingle);
            toReturn.AddRange(source.Select(item => new ResourceWithSource { Resource = SerializeSubset(item, settings), Source = item }));
            return toReturn;
        }

        private static List<Resource> SerializeIncluded(SingleOrList<ResourceWithSource> rootData, JsonApiSerializationSettings settings)
        {
            // Resources are deduplicated with ResourceIdentifierComparer.Default rather than by
            // reference.
            var uniqueIncludedResources = new HashSet<Resource>(ResourceIdentifierComparer.Default);

            // Subsets already in the primary data are compared with the subsets' own equality and
            // are never repeated in included.
            var rootSubsets = new HashSet<IObjectSubset>(rootData.Select(x => x.Source));

            var toSerialize = new Queue<IObjectSubset>();

            // Only full related subsets are queued. Identifier-only and null entries appear solely
            // as identifiers inside relationships.
            foreach (var source in rootData.SelectMany(x => x.Source.Relationships.SelectMany(r => r.Value)).Where(x => x != null && !x.IsIdentifierOnly)) toSerialize.Enqueue(source);

            while (toSerialize.Any())
            {
                var current = toSerialize.Dequeue();
                if (rootSubsets.Contains(current)) continue;

                // Serialization happens before the duplicate check, so a repeated subset still
                // goes through SerializeSubset and can still throw.
                var serializedCurrent = SerializeSubset(current, settings);

                // Skipping an already-included resource also ends cycles: for A→B→A, the second A
                // is not expanded again.
                if (uniqueIncludedResources.Contains(serializedCurrent)) continue;

                uniqueIncludedResources.Add(serializedCurrent);



                // Nested subsets go to the back of the queue, so inclusion proceeds level by
                // level.
                foreach (var nested in current.Relationships.SelectMany(x => x.Value).Where(x => x != null && !x.IsIdentifierOnly))
                    toSerialize.Enqueue(nested);
            }

            return uniqueIncludedResources.ToList();
        }

        public static Resource SerializeSubset(IObjectSubset source, JsonApiSerializationSettings settings)
        {
            var fullType = source.FullType;
            var resourceAttribute = fullType.GetResourceAttribute();

            // With the flag off, a type lacking ResourceAttribute is still serialized, and its
            // type name comes from GetResourceType's fallback.
            if (resourceAttribute == null && settings.ThrowsErrorOnMissingResourceAttribute) throw new UnknownResourceTypeException();

            var idProperty = fullType.GetIdProperty();

            // The id is read from attributes under the id property's name. It is null when there
            // is no id property or the attribute is absent.
            var idString = idProperty == null ? null : source.Attributes.GetWithDefault(idProperty.Name)?.ToString();

            // Null and empty ids are both rejected when the flag is on. Otherwise Id stays null.
            if (string.IsNullOrEmpty(idString)&& settings.ThrowsErrorOnMissingId) throw new InvalidOperationException($"Cannot serialize {fullType.Name} object without an Id.");

            // Each relationship name maps to its foreign-key attribute name, e.g. "Customer" →
            // "CustomerId".
            var relationshipNameToRelationshipId = source.AllRelationships.ToDictionary(rName => rName, rName => rName + "Id");

            // These foreign-key names are stripped from attributes below.
            var potentialRelationshipIdNames = new HashSet<string>(relationshipNameToRelationshipId.Values);

            // A contradiction is only possible when the foreign key and the loaded relationship
            // are both present.
            var possibleSelfContradictions = relationshipNameToRelationshipId
                .Where(kv => source.Attributes.ContainsKey(kv.Value) && source.Relationships.ContainsKey(kv.Key));
            foreach (var selfContradiction in possibleSelfContradictions)
            {
                var foreignKeyValue = source.Attributes[selfContradiction.Value];
                // Only the first related item is checked, which fits a to-one relationship.
                var relatedSubset = source.Relationships[selfContradiction.Key].FirstOrDefault();
                if (relatedSubset == null || foreignKeyValue == null) continue;

                var relatedIdProperty = relatedSubset.FullType.GetIdProperty();
                var relatedIdValue = relatedSubset.Attributes.GetWithDefault(relatedIdProperty.Name);
                // Equals compares boxed values, so an int 5 and a long 5 count as different and
                // throw.
                if (!Equals(relatedIdValue, foreignKeyValue))
                {
                    throw new InvalidOperationException($"Contradiction between {selfContradiction.Value} and {selfContradiction.Key}.Id");
                }
            }

            // In the output, attributes drop the id, foreign keys and JsonIgnore properties, and
            // their keys are camel-cased. Relationships get foreign-key-only entries for names
            // whose key attribute exists but whose relationship is not loaded, typed by the
            // property's singular type.
            return new Resource
            {
                Type = fullType.GetResourceType(),
                Id = idString,
                Meta = (source.Meta?.Count ?? 0) > 0
                    ? new Dictionary<string, object>(source.Meta, StringComparer.OrdinalIgnoreCase)
                    : null,
                Attributes = source.Attributes
                    .Where(x => idProperty == null || x.Key != idProperty.Name)
                    .Where(x => !potentialRelationshipIdNames.Contains(x.Key))
                    .Where(x => !fullType.HasJsonIgnore(x.Key))
                    .ToDictionary(x => x.Key.ToCamelCase(), x => x.Value, StringComparer.OrdinalIgnoreCase),
                Relationships = SerializeRelationships(source, source.AllRelationships
                    .Where(r => source.Attributes.ContainsKey(relationshipNameToRelationshipId[r])
                        && !source.Relationships.ContainsKey(r))
                    .ToDictionary(r => r, rName => fullType.GetAttributeSingularType(rName)))
            };
        }

        /// <summary>
        /// Needs an id property and a non-null id attribute on the related subset.
        /// </summary>
        private static ResourceIdentifier GetResourceIdentifier(IObjectSubset source)
        {
            return new ResourceIdentifier { Id = source.Attributes[source.FullType.GetIdProperty().Name].ToString(), Type = source.FullType.GetResourceType() };
        }

        /// <summary>
        /// relationshipOnly holds foreign-key-only relationships keyed by name, with the related
        /// singular type used for the identifier's type.
        /// </summary>
        private static Dictionary<string, Relationship> SerializeRelationships(IObjectSubset source, Dictionary<string, Type> relationshipOnly)
        {
            var toReturn = new Dictionary<string, Relationship>();

            foreach (var relationship in source.Relationships)
            {
                SingleOrList<ResourceIdentifier> rids;
                // For a to-one relationship, a null related subset becomes a null data entry,
                // which represents an empty link.
                if (relationship.Value.IsSingle)
                {
                    rids = new SingleOrList<ResourceIdentifier>(true);
                    var rs = relationship.Value.First();
                    rids.Add(rs == null ? null : GetResourceIdentifier(rs));
                }
                else
                {
                    rids = new SingleOrList<ResourceIdentifier>(false, relationship.Value.Select(GetResourceIdentifier));
                }

                // Add throws if two relationship names camel-case to the same key.
                toReturn.Add(relationship.Key.ToCamelCase(), new Relationship { Data = rids });
            }

            foreach (var relID in relationshipOnly.Keys)
            {
                var type = relationshipOnly[relID];
                // A null foreign-key value produces no relationship entry at all.
                var value = source.Attributes[relID + "Id"]?.ToString();
                if (value != null)
                {
                    toReturn.Add(relID.ToCamelCase(), new Relationship
                    {
                        Data = SingleOrList.Single(new ResourceIdentifier { Type = type.GetResourceType(), Id = value })
                    });
                }
            }

            // Null instead of an empty dictionary leaves Relationships unset on the resource.
            return toReturn.Any() ? toReturn : null;
        }
    }
}
