using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Renrenex.LanguageExtensions;
using Newtonsoft.Json;

namespace Renrenex.Json;

/// <summary>
/// Represents a partial update (PATCH) to a resource. In addition to attributes and single relationships (inherited from <see cref="ObjectSubset{TFullType}"/>),
/// toMany relationships use operation-based patches (add, modify, remove) rather than full replacement.
/// </summary>
public class ObjectSubsetPatch<TFullType> : ObjectSubset<TFullType>, IObjectSubsetPatch
	where TFullType : class
{
	/// <summary>
	/// To-many relationship patches, keyed by relationship name (OrdinalIgnoreCase).
	/// </summary>
	public Dictionary<string, RelationshipPatch> RelationshipPatches { get; init; } = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// A patch with pending to-many operations is never identifier-only.
	/// </summary>
	[JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
	public override bool IsIdentifierOnly => base.IsIdentifierOnly && !RelationshipPatches.Any();

	/// <summary>
	/// True if no attributes, relationships, or relationship patches are set.
	/// </summary>
	[JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
	public bool IsEmpty => Attributes.Count == 0 && Relationships.Count == 0 && RelationshipPatches.Count == 0;

	#region Operation Setters

	/// <summary>
	/// Adds to-many relationship patch operations that modify existing items (and add new if not found).
	/// Items are appended to any existing Modify operations for this relationship.
	/// </summary>
	public void ModifyToManyRelationshipItems<TChild>(Expression<Func<TFullType, IEnumerable<TChild>?>> expr, IEnumerable<ObjectSubset<TChild>> items)
		where TChild : class, new()
	{
		var name = expr.GetPropertyNameFromExpression();
		ModifyToManyRelationshipItems(name!, items.Cast<IObjectSubset>());
	}

	/// <summary>
	/// Adds to-many relationship patch operations that restore and/or add items, without removing items not in the list.
	/// Items are appended to any existing Add operations for this relationship.
	/// </summary>
	public void AddToManyRelationshipItems<TChild>(Expression<Func<TFullType, IEnumerable<TChild>?>> expr, IEnumerable<ObjectSubset<TChild>> items)
		where TChild : class, new()
	{
		var name = expr.GetPropertyNameFromExpression();
		AddToManyRelationshipItems(name!, items.Cast<IObjectSubset>());
	}

	/// <summary>
	/// Adds to-many relationship patch operations that soft-delete items by their identifiers.
	/// Identifiers are appended to any existing Remove operations for this relationship.
	/// </summary>
	public void RemoveToManyRelationshipItems<TChild>(Expression<Func<TFullType, IEnumerable<TChild>?>> expr, IEnumerable<object> ids)
		where TChild : class, new()
	{
		var name = expr.GetPropertyNameFromExpression();
		RemoveToManyRelationshipItems(name!, ids);
	}

	/// <summary>
	/// Adds to-many relationship patch operations that modify existing items (and add new if not found).
	/// Items are appended to any existing Modify operations for this relationship.
	/// </summary>
	public void ModifyToManyRelationshipItems(string name, IEnumerable<IObjectSubset> items)
	{
		// Validation runs before the patch entry is created so a rejected name leaves no empty
		// patch behind.
		ValidatePatchRelationship(name);
		GetOrCreatePatch(name).Modify.AddRange(items);
	}

	/// <summary>
	/// Adds to-many relationship patch operations that restore and/or add items, without removing items not in the list.
	/// Items are appended to any existing Add operations for this relationship.
	/// </summary>
	public void AddToManyRelationshipItems(string name, IEnumerable<IObjectSubset> items)
	{
		ValidatePatchRelationship(name);
		GetOrCreatePatch(name).Add.AddRange(items);
	}

	/// <summary>
	/// Adds to-many relationship patch operations that soft-delete items by their identifiers.
	/// Identifiers are appended to any existing Remove operations for this relationship.
	/// </summary>
	public void RemoveToManyRelationshipItems(string name, IEnumerable<object> ids)
	{
		ValidatePatchRelationship(name);
		GetOrCreatePatch(name).Remove.AddRange(ids);
	}

	#endregion

	#region Inclusion Filtering

	/// <summary>
	/// Returns a new patch with only the attributes and relationships included per the given inclusion specification.
	/// Relationship patches are only included if the relationship is included.
	/// </summary>
	public ObjectSubsetPatch<TFullType> FilterByInclusions(IInclusionSpecification inclusions)
	{
		// The attribute dictionary is shared, not copied, so changes to either patch's attributes
		// show in both.
		var filtered = new ObjectSubsetPatch<TFullType>
		{
			// Attributes are always included (primitives don't query the DB)
			Attributes = Attributes
		};

		// Filter single relationships by inclusion
		foreach (var kvp in Relationships)
		{
			var property = ReflectionHelper.GetRunTimePropertyCaseInsensitive(FullType, kvp.Key);
			// Relationship names with no matching property are dropped from the filtered result.
			if (property == null) continue;

			// Collections are reduced to their element type so inclusion is decided per related
			// type.
			var propertyType = ReflectionHelper.GetSingularType(property.PropertyType);
			if (inclusions.Get(FullType, kvp.Key, propertyType) == JsonApiInclusionStyle.Included)
				filtered.Relationships[kvp.Key] = kvp.Value;
		}

		// Filter relationship patches by inclusion
		foreach (var kvp in RelationshipPatches)
		{
			var property = ReflectionHelper.GetRunTimePropertyCaseInsensitive(FullType, kvp.Key);
			if (property == null) continue;

			var propertyType = ReflectionHelper.GetSingularType(property.PropertyType);
			if (inclusions.Get(FullType, kvp.Key, propertyType) == JsonApiInclusionStyle.Included)
				filtered.RelationshipPatches[kvp.Key] = kvp.Value;
		}

		// Meta, InternalMeta and AllRelationships start empty on the returned patch.
		return filtered;
	}

	#endregion
	
	#region Validation

	/// <summary>
	/// Patch operations need a real collection property that is not already set for full
	/// replacement; mixing both is rejected.
	/// </summary>
	private void ValidatePatchRelationship(string name)
	{
		var property = ReflectionHelper.GetRunTimePropertyCaseInsensitive(FullType, name);
		if (property == null) throw new NotSupportedRelationshipException(FullType.Name, name);
		if (!ReflectionHelper.IsCollection(property.PropertyType)) throw new InvalidOperationException($"Property {name} is not a collection — use SetRelationship instead.");
		if (Relationships.ContainsKey(name)) throw new InvalidOperationException($"Relationship '{name}' is already set for full replacement. Cannot mix replacement and patching.");
	}

	private RelationshipPatch GetOrCreatePatch(string name)
	{
		// Recorded even though the operation list may end up empty.
		AllRelationships.Add(name);
		if (!RelationshipPatches.TryGetValue(name, out var patch))
		{
			patch = new RelationshipPatch();
			RelationshipPatches[name] = patch;
		}
		return patch;
	}

	#endregion
	
}
