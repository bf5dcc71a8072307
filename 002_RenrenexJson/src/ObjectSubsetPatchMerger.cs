using System;
using System.Collections.Generic;
using System.Linq;

namespace Renrenex.Json;

/// <summary>
/// Merges multiple ObjectSubsetPatch instances into a single unified patch, preserving attribute state and relationship operations.
/// </summary>
public static class ObjectSubsetPatchMerger
{
	/// <summary>
	/// Merge two patches: <paramref name="earlier"/> is applied first, then <paramref name="later"/>.
	/// </summary>
	public static ObjectSubsetPatch<T> Merge<T>(ObjectSubsetPatch<T> earlier, ObjectSubsetPatch<T> later)
		where T : class
	{
		// Only attributes and relationship patches carry over; single relationships and Meta are
		// dropped.
		var result = new ObjectSubsetPatch<T>();

		// Merge attributes: later overwrites earlier
		foreach (var kvp in earlier.Attributes)
			result.Attributes[kvp.Key] = kvp.Value;
		foreach (var kvp in later.Attributes)
			result.Attributes[kvp.Key] = kvp.Value;

		// Case-insensitive union so "Items" and "items" merge into one relationship patch.
		var allRelationshipNames = earlier.RelationshipPatches.Keys
			.Union(later.RelationshipPatches.Keys, StringComparer.OrdinalIgnoreCase);

		foreach (var relName in allRelationshipNames)
		{
			earlier.RelationshipPatches.TryGetValue(relName, out var earlierPatch);
			later.RelationshipPatches.TryGetValue(relName, out var laterPatch);

			var merged = MergeRelationshipPatch(earlierPatch, laterPatch);
			// Relationships whose operations cancel out, such as add then remove, are left out.
			if (merged.HasOperations)
				result.RelationshipPatches[relName] = merged;
		}

		return result;
	}

	/// <summary>
	/// Merge multiple patches in order (first applied first).
	/// </summary>
	public static ObjectSubsetPatch<T> MergeAll<T>(params ObjectSubsetPatch<T>[] patches)
		where T : class
	{
		// With a single patch, that same instance is returned rather than a merged copy.
		if (patches.Length == 0) return new ObjectSubsetPatch<T>();
		var result = patches[0];
		for (var i = 1; i < patches.Length; i++)
			result = Merge(result, patches[i]);
		return result;
	}

	/// <summary>
	/// Per patch, Modify runs first, then Add, then Remove. Example: earlier adds id 5, later
	/// removes 5, so both vanish; earlier removes 5, later adds 5, so 5 ends in adds only.
	/// </summary>
	private static RelationshipPatch MergeRelationshipPatch(RelationshipPatch? earlier, RelationshipPatch? later)
	{
		// Build a canonical state per entity ID from both patches
		// Key: entity ID (from resource identifier attribute, or random for new unidentified entities)
		var adds = new Dictionary<object, IObjectSubset>();
		// Stored items are clones, so merging attributes later never alters the caller's subsets.
		var modifies = new Dictionary<object, IObjectSubset>();
		var removes = new HashSet<object>();

		ApplyPatchOps(earlier, adds, modifies, removes);
		ApplyPatchOps(later, adds, modifies, removes);

		var merged = new RelationshipPatch();
		merged.Add.AddRange(adds.Values);
		merged.Modify.AddRange(modifies.Values);
		merged.Remove.AddRange(removes);
		return merged;
	}

	private static void ApplyPatchOps(RelationshipPatch? patch, Dictionary<object, IObjectSubset> adds,
		Dictionary<object, IObjectSubset> modifies, HashSet<object> removes)
	{
		if (patch == null) return;

		foreach (var item in patch.Modify)
		{
			var id = GetId(item);
			// Modify items without an id are dropped from the merge.
			if (id == null) continue; // can't track identity without an ID — shouldn't happen for Modify

			if (adds.TryGetValue(id, out var existingAdd))
			{
				// Combine modify data into the pending add
				MergeAttributes(existingAdd, item);
			}
			else if (removes.Contains(id))
			{
				// Restore + modify: move from removes to modifies
				removes.Remove(id);
				// Restoring a removed item via modify keeps it as a modify, not an add.
				modifies[id] = CloneSubset(item);
			}
			else
			{
				if (modifies.TryGetValue(id, out var existingModify))
				{
					// Combine attribute updates
					MergeAttributes(existingModify, item);
				}
				else
				{
					modifies[id] = CloneSubset(item);
				}
			}
		}

		foreach (var item in patch.Add)
		{
			var id = GetId(item);
			if (id == null)
			{
				// New entity without an ID — assign a random key so multiple adds don't collide
				adds[Guid.NewGuid()] = CloneSubset(item);
			}
			else if (removes.Contains(id))
			{
				// Restore: move from removes to adds
				removes.Remove(id);
				// Replaces any earlier add with this id, dropping its attributes rather than
				// combining them.
				adds[id] = CloneSubset(item);
			}
			else
			{
				adds[id] = CloneSubset(item);
			}
		}

		foreach (var id in patch.Remove)
		{
			// An add without an id got a random key, so no remove can cancel it.
			if (adds.ContainsKey(id))
			{
				// Add + Remove → no-op (entity never existed in DB)
				adds.Remove(id);
			}
			else if (modifies.ContainsKey(id))
			{
				// Remove supersedes pending modify
				modifies.Remove(id);
				removes.Add(id);
			}
			else
			{
				removes.Add(id);
			}
		}
	}

	/// <summary>
	/// Returns null when the type has no id property or the id attribute was not set.
	/// </summary>
	private static object? GetId(IObjectSubset subset)
	{
		var idProp = ResourceHelper.GetIdProperty(subset.FullType);
		if (idProp == null) return null;
		subset.Attributes.TryGetValue(idProp.Name, out var id);
		return id;
	}

	private static void MergeAttributes(IObjectSubset target, IObjectSubset source)
	{
		foreach (var kvp in source.Attributes)
			target.Attributes[kvp.Key] = kvp.Value;
	}

	private static IObjectSubset CloneSubset(IObjectSubset source)
	{
		// Clones hold attributes only; relationships of the source item are not carried into the
		// merged patch.
		var clone = (IObjectSubset)Activator.CreateInstance(typeof(ObjectSubset<>).MakeGenericType(source.FullType))!;
		foreach (var kvp in source.Attributes)
			clone.Attributes[kvp.Key] = kvp.Value;
		return clone;
	}
}
