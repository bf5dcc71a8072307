/*
 * Computes patches by converting two states of an object into subsets and keeping only what
 * differs. Attributes are compared by value, falling back to JSON text for reference types whose
 * Equals reports a difference. To-many relationships are matched item by item on their id property
 * into add, remove and modify lists, while to-one relationships are skipped. DeepClone gives
 * callers a separate before state through a JSON round trip that uses the same options as the
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Renrenex.Json
{
    /// <summary>
    /// Builds an ObjectSubsetPatch by comparing the differences between two instances of an object.
    /// </summary>
    public static class ObjectSubsetPatchBuilder
    {
        /// <summary>
        /// Only what MicrosoftJsonApiOptions.Options serializes survives the round trip; take the
        /// copy before editing the object so Diff sees two distinct states.
        /// </summary>
        public static T DeepClone<T>(T obj) where T : class
        {
            var json = JsonSerializer.Serialize(obj, MicrosoftJsonApiOptions.Options);
            return JsonSerializer.Deserialize<T>(json, MicrosoftJsonApiOptions.Options);
        }

        public static ObjectSubsetPatch<T> Diff<T>(T before, T after) where T : class
        {
            var beforeSubset = ObjectSubsetBuilderHelper.From(before);
            var afterSubset = ObjectSubsetBuilderHelper.From(after);
            return DiffSubsets(beforeSubset, afterSubset);
        }

        /// <summary>
        /// Returns null when nothing changed; otherwise the id from the after state is added even
        /// if unchanged. For example, only Name changed on Id 5 gives a patch with Name and Id 5.
        /// </summary>
        public static IObjectSubsetPatch DiffWithId<T>(T before, T after) where T : class
        {
            var beforeSubset = ObjectSubsetBuilderHelper.From(before);
            var afterSubset = ObjectSubsetBuilderHelper.From(after);
            var patch = DiffSubsets(beforeSubset, afterSubset);

            if (patch.IsEmpty)
                return null;

            // ALWAYS include the PK in the patch for PATCH operations
            var idPropName = ResourceHelper.GetIdProperty(typeof(T))?.Name;
            // With no id property on T, or no id in the after subset, the patch goes out without
            // an id.
            if (idPropName != null && afterSubset.Attributes.TryGetValue(idPropName, out var idValue))
            {
                if (!patch.Attributes.ContainsKey(idPropName))
                    patch.Attributes[idPropName] = idValue;
            }

            return patch;
        }

        public static ObjectSubsetPatch<T> Diff<T>(T before, T after, IInclusionSpecification inclusions) where T : class
        {
            var beforeSubset = ObjectSubsetBuilderHelper.From(before, inclusions);
            var afterSubset = ObjectSubsetBuilderHelper.From(after, inclusions);
            return DiffSubsets(beforeSubset, afterSubset);
        }

        private static ObjectSubsetPatch<T> DiffSubsets<T>(ObjectSubset<T> before, ObjectSubset<T> after) where T : class
        {
            var patch = new ObjectSubsetPatch<T>();

            // Only keys in the after state are walked, so an attribute missing from after produces
            // nothing. A key missing from before reads as null, so any non-null after value counts
            // as a change.
            foreach (var attr in after.Attributes)
            {
                before.Attributes.TryGetValue(attr.Key, out var beforeValue);
                if (!ValuesEqual(beforeValue, attr.Value))
                {
                    patch.SetAttribute(attr.Key, attr.Value);
                }
            }

            foreach (var rel in after.Relationships)
            {
                // To-one relationships never reach RelationshipPatches, though a changed
                // "<Name>Id" attribute still appears among the attributes.
                if (rel.Value.IsSingle)
                    continue;

                before.Relationships.TryGetValue(rel.Key, out var beforeRel);
                DiffRelationship(patch, rel.Key, beforeRel, rel.Value);
            }

            return patch;
        }

        private static void DiffRelationship<T>(
            ObjectSubsetPatch<T> patch,
            string relationshipName,
            SingleOrList<IObjectSubset> before,
            SingleOrList<IObjectSubset> after) where T : class
        {
            // A relationship absent in the before state is treated as empty, so every after item
            // becomes an add.
            var beforeItems = (IList<IObjectSubset>)before ?? new List<IObjectSubset>();
            IList<IObjectSubset> afterItems = after;

            // Items without an id property or with a null id are left out of both indexes, so they
            // are never added, removed or modified. With duplicate ids, the last item wins.
            var beforeById = IndexById(beforeItems);
            var afterById = IndexById(afterItems);

            var relPatch = new RelationshipPatch();

            foreach (var kvp in beforeById)
            {
                if (!afterById.ContainsKey(kvp.Key))
                    relPatch.Remove.Add(kvp.Key);
            }

            foreach (var kvp in afterById)
            {
                if (!beforeById.ContainsKey(kvp.Key))
                    relPatch.Add.Add(kvp.Value);
            }

            foreach (var kvp in afterById)
            {
                if (beforeById.TryGetValue(kvp.Key, out var beforeChild))
                {
                    var childPatch = DiffChildAttributes(beforeChild, kvp.Value);
                    if (childPatch != null)
                        relPatch.Modify.Add(childPatch);
                }
            }

            // The relationship appears in the patch only when at least one add, remove or modify
            // exists.
            if (relPatch.Modify.Count > 0 || relPatch.Add.Count > 0 || relPatch.Remove.Count > 0)
            {
                patch.RelationshipPatches[relationshipName] = relPatch;
            }
        }

        /// <summary>
        /// Returns null when no attribute changed; otherwise a new subset of the same FullType
        /// holding the id plus the changed values. For example, before {Id 3, Qty 1} and after {Id
        /// 3, Qty 2} gives {Id 3, Qty 2}.
        /// </summary>
        private static IObjectSubset DiffChildAttributes(IObjectSubset before, IObjectSubset after)
        {
            var changedAttrs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (var attr in after.Attributes)
            {
                before.Attributes.TryGetValue(attr.Key, out var beforeValue);
                if (!ValuesEqual(beforeValue, attr.Value))
                    changedAttrs[attr.Key] = attr.Value;
            }

            if (changedAttrs.Count == 0)
                return null;

            var idProp = ResourceHelper.GetIdProperty(after.FullType);
            var result = CreateObjectSubset(after.FullType);

            if (idProp != null && after.Attributes.TryGetValue(idProp.Name, out var idValue))
                result.SetAttribute(idProp.Name, idValue);

            foreach (var attr in changedAttrs)
                result.SetAttribute(attr.Key, attr.Value);

            return result;
        }

        /// <summary>
        /// Ids are keys with default equality, so a boxed int 5 and a boxed long 5 are different
        /// keys.
        /// </summary>
        private static Dictionary<object, IObjectSubset> IndexById(IList<IObjectSubset> items)
        {
            var index = new Dictionary<object, IObjectSubset>();
            foreach (var item in items)
            {
                if (item?.FullType == null)
                    continue;
                var idProp = ResourceHelper.GetIdProperty(item.FullType);
                if (idProp != null && item.Attributes.TryGetValue(idProp.Name, out var id) && id != null)
                    index[id] = item;
            }
            return index;
        }

        private static IObjectSubset CreateObjectSubset(Type fullType)
        {
            var objectSubsetType = typeof(ObjectSubset<>).MakeGenericType(new[] { fullType });
            return (IObjectSubset)Activator.CreateInstance(objectSubsetType);
        }

        /// <summary>
        /// Reference equality and nulls are handled first, and an exact type match is required, so
        /// int 1 and long 1 differ. Value types and strings stop at Equals. Other reference types,
        /// such as two separate lists with the same contents, compare equal when their JSON text
        /// matches.
        /// </summary>
        private static bool ValuesEqual(object a, object b)
        {
            if (a == b)
                return true;
            if (a == null || b == null)
                return false;
            if (a.GetType() != b.GetType())
                return false;

            if (a.Equals(b))
                return true;

            var type = a.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsValueType || type == typeof(string))
                return false;

            var jsonA = JsonSerializer.Serialize(a, MicrosoftJsonApiOptions.Options);
            var jsonB = JsonSerializer.Serialize(b, MicrosoftJsonApiOptions.Options);
            return jsonA == jsonB;
        }
    }
}
