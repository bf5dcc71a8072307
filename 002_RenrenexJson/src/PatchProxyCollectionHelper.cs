using System;
using System.Collections.Generic;

namespace Renrenex.Json
{
    /// <summary>
    /// Compares two collections by identity (PK) rather than by array position.
    /// Items with matching PKs are diffed for modifications. Items in current
    /// but not original are adds. Items in original but not current are removes.
    /// </summary>
    public static class PatchProxyCollectionHelper
    {
        /// <summary>
        /// Matches children by getId and not by position, so reordering produces no operations.
        /// </summary>
        public static void DiffCollection<TParent, TChild>(
            ObjectSubsetPatch<TParent> parentPatch,
            string collectionName,
            IEnumerable<TChild> originalItems,
            IEnumerable<TChild> currentItems,
            Func<TChild, object> getId,
            Func<TChild, IObjectSubsetPatch> getChanges)
            where TParent : class
            where TChild : class
        {
            var originalById = new Dictionary<object, TChild>();
            foreach (var item in originalItems)
                originalById[getId(item)] = item;

            var currentById = new Dictionary<object, TChild>();
            foreach (var item in currentItems)
                currentById[getId(item)] = item;

            var rp = new RelationshipPatch();

            // Items in original but not current -> Remove
            foreach (var kvp in originalById)
            {
                if (!currentById.ContainsKey(kvp.Key))
                    rp.Remove.Add(kvp.Key);
            }

            // Items in current but not original -> Add (with full subset)
            foreach (var kvp in currentById)
            {
                if (!originalById.ContainsKey(kvp.Key))
                    rp.Add.Add(ObjectSubsetBuilderHelper.From(kvp.Value));
            }

            // Items in both -> Modify if changed
            foreach (var kvp in currentById)
            {
                if (originalById.TryGetValue(kvp.Key, out var original))
                {
                    // If current item is a proxy, it already has change tracking built in
                    if (kvp.Value is IPatchProxyInternal)
                    {
                        var proxyChanges = getChanges(kvp.Value);
                        // A patch that only carries the key has no real change and is left out.
                        if (proxyChanges != null && !proxyChanges.IsIdentifierOnly)
                            rp.Modify.Add((IObjectSubset)proxyChanges);
                    }
                    else
                    {
                        // Plain objects are diffed against the original, and DiffWithId puts the
                        // key in so the server can match the child.
                        var changes = ObjectSubsetPatchBuilder.DiffWithId(original, kvp.Value);
                        if (changes != null && !changes.IsIdentifierOnly)
                            rp.Modify.Add((IObjectSubset)changes);
                    }
                }
            }

            if (rp.HasOperations)
                parentPatch.RelationshipPatches[collectionName] = rp;
        }
    }
}
