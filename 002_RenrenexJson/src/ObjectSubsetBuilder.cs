/*
 * Turns object graphs into ObjectSubset trees shaped by blueprints that are already generated and
 * keyed by the runtime type of each source object. Callers register root objects with Add, and
 * each root's runtime type must already have a blueprint. Build then walks every root recursively
 * through BuildSubset. One dictionary keyed by source object is shared across all roots and all
 * recursion, so an object reached twice yields the same subset instance and cycles terminate.
 * Build returns that dictionary, so callers look up the subset for any object they added.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Renrenex.Json
{
    public class ObjectSubsetBuilder
    {
        private readonly Dictionary<Type, Blueprint> _blueprints;
        /// <summary>
        /// Maps each visited source object to its subset, keyed by the object's own
        /// Equals/GetHashCode. It lives for the builder's lifetime, so it is shared across roots
        /// and across Build calls, and Build returns it directly.
        /// </summary>
        private readonly Dictionary<object, IObjectSubset> _constructedSubsets = new Dictionary<object, IObjectSubset>();
        private readonly List<Tuple<Type,object>> _rootObjects = new List<Tuple<Type, object>>();

        public ObjectSubsetBuilder(Dictionary<Type, Blueprint> blueprints)
        {
            _blueprints = blueprints;
        }

        public ObjectSubsetBuilder Add(Type fullType, object partialObj)
        {
            return AddHelper(fullType, partialObj);
        }

        public ObjectSubsetBuilder Add<TFullObject>(object partialObj) where TFullObject : class
        {
            return AddHelper(typeof(TFullObject), partialObj);
        }

        private ObjectSubsetBuilder AddHelper(Type fullType, object obj)
        {
            // The check uses the runtime type of obj rather than fullType because BuildSubset
            // looks blueprints up by source.GetType(). Only roots are checked here; a related
            // object whose type has no blueprint fails later with KeyNotFoundException from the
            // dictionary indexer.
            if (!_blueprints.ContainsKey(obj.GetType())) {
                throw new InvalidOperationException("Must have blueprints pre-specified");
            }

            _rootObjects.Add(Tuple.Create<Type,object>(fullType, obj));

            return this;
        }

        public Dictionary<object, IObjectSubset> Build()
        {
            foreach (var rootObject in _rootObjects){
                BuildSubset(rootObject.Item1, rootObject.Item2, _blueprints, _constructedSubsets);
            }

            return _constructedSubsets;
        }

        private static IObjectSubset BuildSubset(Type targetType, object source, Dictionary<Type, Blueprint> blueprints,
            Dictionary<object,IObjectSubset> constructedSubsets)
        {
            var type = source.GetType();

            var blueprint = blueprints[type];

            if (constructedSubsets.ContainsKey(source)) return constructedSubsets[source];

            // The generic argument is the nominal target type, not the source's runtime type, so a
            // subclass or anonymous source is presented as the target type.
            var objectSubsetType = typeof(ObjectSubset<>).MakeGenericType(new[] {targetType});

            var result = (IObjectSubset) Activator.CreateInstance(objectSubsetType);

            // Registering before relationships are filled means a recursive call that reaches this
            // same source again, in a cycle, gets this partly built instance instead of recursing
            // forever.
            constructedSubsets.Add(source, result);

            // AllRelationships lists every relationship the blueprint knows, including ones not
            // selected for inclusion.
            foreach (var rel in blueprint.AllRelationships) {
                result.AllRelationships.Add(rel.Key);
            }

            foreach (var attr in blueprint.IncludedAttributes) {
                result.Attributes[attr] = blueprint.GetValue(attr, source);
            }

            foreach (var rel in blueprint.IncludedRelationships.Values) {
                // The related target type comes from the target type's property, matched by name
                // ignoring case, and passed through ReflectionHelper.GetSingularType.
                var relatedTargetType = ReflectionHelper.GetSingularType(targetType.GetRunTimePropertyCaseInsensitive(rel.RelationshipName).PropertyType);

                if (rel.IsToOne) {
                    var relatedSource = blueprint.GetValue(rel.RelationshipName, source);

                    IObjectSubset subset = null;

                    if (relatedSource != null) {
                        subset = BuildSubset(relatedTargetType, relatedSource, blueprints, constructedSubsets);
                    }
                    else if (blueprint.IncludedAttributes.Contains(rel.RelationshipName + "Id")) {
                        var id = blueprint.GetValue(rel.RelationshipName + "Id", source);
                        if (id != null)
                        {
                            // For value types the default comes from Activator.CreateInstance, for
                            // example 0 or Guid.Empty, so default ids count as no reference.
                            var defaultValue = id.GetType().GetTypeInfo().IsValueType ? Activator.CreateInstance(id.GetType()) : null;
                            if (!Equals(id, defaultValue))
                            {
                                var subsetStubType = typeof(ObjectSubset<>).MakeGenericType(new[] {relatedTargetType});
                                subset = (IObjectSubset)Activator.CreateInstance(subsetStubType);
                                var idProperty = ResourceHelper.GetIdProperty(subset.FullType);
                                if (idProperty != null) subset.SetAttribute(idProperty.Name, id);
                            }
                        }
                    }

                    // The to-one entry is written even when subset is null, so the relationship is
                    // always present.
                    result.Relationships[rel.RelationshipName] = SingleOrList.Single(subset);
                }
                else {
                    // A null collection leaves the relationship out of Relationships entirely,
                    // unlike the to-one case.
                    var relatedSourceEnumerable = (System.Collections.IEnumerable) blueprint.GetValue(rel.RelationshipName, source);

                    if (relatedSourceEnumerable != null) {
                        var relatedSubsets = new SingleOrList<IObjectSubset>(false);

                        foreach (var relatedSource in relatedSourceEnumerable) {
                            relatedSubsets.Add(BuildSubset(relatedTargetType, relatedSource, blueprints, constructedSubsets));
                        }

                        result.Relationships[rel.RelationshipName] = relatedSubsets;
                    }
                }
            }

            return result;
        }
    }
}
