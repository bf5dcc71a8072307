using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Renrenex.Json
{
    /// <summary>
    /// Helper class to make it easier to create ObjectSubsets.
    /// </summary>
    public static class ObjectSubsetBuilderHelper
    {
        /// <summary>
        /// Returns the name of the property this object has that has the same name of the object plus "Id"
        /// e.g., for a Customer class this would return "CustomerId", if the property exists. Returns null
        /// if the object doesn't have such a property.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string GetIdPropertyName(Type type)
        {
            // For Customer this checks "CustomerId"; a property named just "Id" is not found.
            var maybeProperty = type.Name + "Id";
            return type.GetProperty(maybeProperty, BindingFlags.Instance | BindingFlags.Public) != null ? maybeProperty : null;
        }

        /// <summary>
        /// Convert the object specified into an ObjectSubset that contains all of the object's attributes and
        /// only one level deep of relationships. The object may actually be a subclass of the type specified,
        /// the subclass's attributes will be ignored in the resulting object subset. Each of the object's relationships
        /// must implement IEnumerable at this time or they will not be converted.
        /// </summary>
        /// <typeparam name="T">The class the resulting ObjectSubset simulates.</typeparam>
        /// <param name="obj">the object to convert</param>
        /// <returns>An ObjectSubset that into can be serialized into JSON</returns>
        public static ObjectSubset<T> From<T>(T obj) where T : class
        {
            return (ObjectSubset<T>)From(typeof(T), obj);
        }

        /// <summary>
        /// Convert the object specified into an ObjectSubset that contains all of the object's attributes and
        /// only one level deep of relationships. The object may actually be a subclass of the type specified,
        /// the subclass's attributes will be ignored in the resulting object subset. Each of the object's relationships
        /// must implement IEnumerable at this time or they will not be converted.
        /// </summary>
        /// <typeparam name="T">The class the resulting ObjectSubset simulates.</typeparam>
        /// <param name="obj">the object to convert</param>
        /// <param name="inclusions">A specification of what to include in the result</param>
        /// <returns>An ObjectSubset that into can be serialized into JSON</returns>
        public static ObjectSubset<T> From<T>(T obj, IInclusionSpecification inclusions) where T : class
        {
            return (ObjectSubset<T>)From(typeof(T), obj, new ResourceBlueprintStategy(), inclusions);
        }

        /// <summary>
        /// Convert the object specified into an ObjectSubset that contains all of the object's attributes and
        /// only one level deep of relationships. The object may actually be a subclass of the type specified,
        /// the subclass's attributes will be ignored in the resulting object subset. Each of the object's relationships
        /// must implement IEnumerable at this time or they will not be converted. Uses the ResourceBlueprintStrategy
        /// for resource types, otherwise builds an anonymous subset.
        /// </summary>
        /// <param name="objectType">the static type of the object to convert into an ObjectSubset</param>
        /// <param name="obj">the object to convert</param>
        /// <returns>An ObjectSubset that into can be serialized into JSON</returns>
        public static IObjectSubset From(Type objectType, object obj)
        {
            // Types carrying ResourceAttribute use the resource strategy; every other type is
            // treated as an anonymous shape over the nominal type.
            if (objectType.GetTypeInfo().GetCustomAttribute<ResourceAttribute>() != null) {
                return FromResource(objectType, obj);
            }

            return FromAnonymous(objectType, obj);
        }
        
        /// <summary>
        /// Convert the object specified into an ObjectSubset that contains all of the object's attributes and
        /// only one level deep of relationships. The object may actually be a subclass of the type specified,
        /// the subclass's attributes will be ignored in the resulting object subset. Each of the object's relationships
        /// must implement IEnumerable at this time or they will not be converted.
        /// </summary>
        /// <param name="obj">the object to convert</param>
        /// <returns>An ObjectSubset that into can be serialized into JSON</returns>
        public static IObjectSubset From(Type fullType, object obj, IBlueprintStrategy strategy)
        {
            return Build(fullType, obj, GenerateBlueprints(fullType, strategy, new IncludeAllInclusionSpecification()));
        }

        /// <summary>
        /// Convert the object specified into an ObjectSubset that contains all of the object's attributes and
        /// only one level deep of relationships. The object may actually be a subclass of the type specified,
        /// the subclass's attributes will be ignored in the resulting object subset. Each of the object's relationships
        /// must implement IEnumerable at this time or they will not be converted.
        /// Uses a blueprint stragegy and inclusion specification to determine which relationships to include and how.
        /// </summary>
        /// <param name="obj">the object to convert</param>
        /// <returns>An ObjectSubset that into can be serialized into JSON</returns>
        public static IObjectSubset From(Type fullType, object obj, IBlueprintStrategy strategy, IInclusionSpecification inclusions)
        {
            return Build(fullType, obj, GenerateBlueprints(fullType, strategy, inclusions));
        }

        private static Dictionary<Type, Blueprint> GenerateBlueprints(Type fullType, IBlueprintStrategy strategy,  IInclusionSpecification inclusions)
        {
            var builder = new BlueprintBuilder(strategy);
            // The false flag is passed the same way by every caller in this file.
            return builder.GenerateBlueprintTree(fullType, inclusions, false);
        }

        /// <summary>
        /// Convert the object specified into an ObjectSubset that contains all of the object's attributes and
        /// only one level deep of relationships. The object may actually be a subclass of the type specified,
        /// the subclass's attributes will be ignored in the resulting object subset. Each of the object's relationships
        /// must implement IEnumerable at this time or they will not be converted.
        /// Uses the ResourceBlueprintStrategy to create the blueprint.
        /// </summary>
        /// <param name="fullType">The exact C# type to use to construct the treee.</param>
        /// <param name="obj">the object to convert</param>
        /// <returns>An ObjectSubset that into can be serialized into JSON</returns>
        public static IObjectSubset FromResource(Type fullType, object obj)
        {
            return From(fullType, obj, new ResourceBlueprintStategy());
        }

        /// <summary>
        /// Convert the object specified into an ObjectSubset that contains all of the object's attributes and
        /// only one level deep of relationships. The object may actually be a subclass of the type specified,
        /// the subclass's attributes will be ignored in the resulting object subset. Each of the object's relationships
        /// must implement IEnumerable at this time or they will not be converted.
        /// </summary>
        /// <typeparam name="T">The class the resulting ObjectSubset simulates.</typeparam>
        /// <param name="t">the object to convert</param>
        /// <returns>An ObjectSubset that into can be serialized into JSON</returns>
        public static ObjectSubset<T> FromResource<T>(T t) where T : class
        {
            return (ObjectSubset<T>) FromResource(typeof(T), t);
        }

        /// <summary>
        /// Convert the object specified into an ObjectSubset that contains all of the object's attributes and
        /// only one level deep of relationships. The object may actually be a subclass of the type specified,
        /// the subclass's attributes will be ignored in the resulting object subset. Each of the object's relationships
        /// must implement IEnumerable at this time or they will not be converted.
        /// Uses the basic blueprint strategy to generate the blueprint.
        /// </summary>
        /// <param name="fullType"></param>
        /// <param name="obj">the object to convert</param>
        /// <returns>An ObjectSubset that into can be serialized into JSON</returns>
        public static IObjectSubset FromBasic(Type fullType, object obj)
        {
            return From(fullType, obj, new BasicBlueprintStrategy());
        }

        /// <summary>
        /// Convert the object specified into an ObjectSubset that contains the object's attributes and only one level
        /// deep of initialized relationships. The object may actually be a subclass of the type specified, the
        /// subclass's attributes will be ignored in the resulting object subset. Each of the object's relationships must
        /// implement IEnumerable at this time or they will not be converted. Uses the basic blueprint strategy to
        /// generate the blueprint.
        /// </summary>
        /// <typeparam name="T">The class the resulting ObjectSubset simulates.</typeparam>
        /// <param name="t">the object to convert</param>
        /// <returns>An ObjectSubset that into can be serialized into JSON</returns>
        public static ObjectSubset<T> FromBasic<T>(T t) where T : class
        {
            return (ObjectSubset<T>)FromBasic(typeof(T), t);
        }

        
        /// <summary>
        /// Builds an anonymous object subset, without regards for what properties are actually defined.
        /// </summary>
        /// <param name="fullType">The nominal type</param>
        /// <param name="obj">The anonymous object</param>
        /// <returns>An object subset with only the specified properties, will not be serialized as the original nominal type</returns>
        public static IObjectSubset FromAnonymous(Type fullType, object obj)
        {
            // Blueprints for the full type come first, then a partial blueprint for the anonymous
            // runtime type, so AddHelper finds a blueprint keyed by obj.GetType().
            var builder = new BlueprintBuilder(new BasicBlueprintStrategy());
            builder.GenerateBlueprintTree(fullType, new IncludeAllInclusionSpecification(), false);
            builder.GeneratePartialBlueprintTree(fullType, obj.GetType(), false);

            var subsetBuilder = new ObjectSubsetBuilder(builder.Generated);
            subsetBuilder.Add(fullType, obj);
            var subsets = subsetBuilder.Build();

            // Keyed by the anonymous instance, since the builder caches by source object.
            return subsets[obj];
        }


        /// <summary>
        /// Builds an anonymous object subset, without regards for what properties are actually defined.
        /// </summary>
        /// <typeparam name="TFullType">The nominal type</typeparam>
        /// <param name="obj">The anonymous object</param>
        /// <returns>An object subset with only the specified properties, will not be serialized as the original nominal type</returns>
        public static ObjectSubset<TFullType> FromAnonymous<TFullType>(object obj) where TFullType : class
        {
            return (ObjectSubset<TFullType>) FromAnonymous(typeof(TFullType), obj);
        }

        public static IEnumerable<ObjectSubset<TFullType>> FromAnonymouses<TFullType>(IEnumerable<object> anonymouses) where TFullType : class
        {
            // ToList forces the casts at once, so a wrong type fails here and not on later
            // enumeration.
            return FromAnonymouses(typeof(TFullType), anonymouses).Cast<ObjectSubset<TFullType>>().ToList();
        }


        public static IEnumerable<IObjectSubset> FromAnonymouses(Type fullType, IEnumerable<object> anonymouses)
        {
            var builder = new BlueprintBuilder(new BasicBlueprintStrategy());
            builder.GenerateBlueprintTree(fullType, new IncludeAllInclusionSpecification(), false);

            // Anonymous objects with identical property sets share one compiler-generated type, so
            // this may regenerate the same blueprint several times.
            foreach (var anon in anonymouses) {
                builder.GeneratePartialBlueprintTree(fullType, anon.GetType(), false);
            }

            var subsetBuilder = new ObjectSubsetBuilder(builder.Generated);
            // The sequence is enumerated three times, so a lazy source must give the same
            // instances each time or the final lookup fails.
            foreach (var anon in anonymouses) subsetBuilder.Add(fullType, anon);
            var subsets = subsetBuilder.Build();

            // Output order follows the input order, not the order of the builder's cache.
            return anonymouses.Select(x => subsets[x]).ToList();
        }

        public static IObjectSubset Build(Type fullType, object source, Dictionary<Type, Blueprint> blueprints)
        {
            // A null source gives null instead of the exception AddHelper would throw on GetType.
            if (source == null) return null;

            var subsets = new ObjectSubsetBuilder(blueprints).Add(fullType, source).Build();
            return subsets[source];
        }
    }
}
