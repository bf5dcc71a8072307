using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Renrenex.LanguageExtensions;
using Newtonsoft.Json;
using SystemJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Renrenex.Json;

/// <summary>
/// A subset of SDK entity properties used for API request and response bodies.
/// Created by user via source generated code (using SetAttribute and SetRelationship), and internally using reflection.
/// </summary>
/// <typeparam name="TFullType"></typeparam>
public class ObjectSubset<TFullType> : IObjectSubset
	where TFullType : class
{
	/// <summary>
	/// True when every attribute key is the id property name and there are no relationships, so an
	/// empty subset also counts; if the type has no id property, any attribute makes this false.
	/// </summary>
	[JsonIgnore, SystemJsonIgnore]
	public virtual bool IsIdentifierOnly => Attributes.All(x => x.Key == ResourceHelper.GetIdProperty(FullType)?.Name) && !Relationships.Any();

	/// <summary>
	/// Ignored by both serializers so the type handle never reaches request or response bodies.
	/// </summary>
	[JsonIgnore, SystemJsonIgnore]
	public Type FullType => typeof(TFullType);

	/// <summary>
	/// Sets a relationship in the subset.
	/// For single relationship.
	/// </summary>
	/// <param name="expression">Expression to extract the name of the property in <see cref="Relationships"/> dictionary.</param>
	/// <param name="subset"></param>
	public void SetRelationship(Expression<Func<TFullType, object?>> expression, IObjectSubset? subset)
	{
		//Expression<Func<TFullType, object?>> - object? is to handle nullable types
		string? name = expression.GetPropertyNameFromExpression();
		// A null name from the expression makes this a silent no-op rather than an error.
		if (name != null)
		{
			SetRelationship(name, subset, verifyPropertyExists: true);
		}
	}

	/// <summary>
	/// Sets a single relationship to a stub holding only the child's id, so it serializes as an
	/// identifier-only reference.
	/// </summary>
	public void SetRelationshipOnly<TChildType>(Expression<Func<TFullType, TChildType?>> expression, Guid id)
		where TChildType : class
	{
		string? name = expression.GetPropertyNameFromExpression();
		if (name != null)
		{
			ObjectSubset<TChildType> subset = new();
			// The null-forgiving access throws if TChildType has no id property.
			subset.SetAttribute(ResourceHelper.GetIdProperty(typeof(TChildType))!.Name, id);
			// Uses the default verifyPropertyExists of true, so an unknown relationship name
			// throws.
			SetRelationship(name, subset);
		}
	}

	public ObjectSubset<TRelationship>? GetRelationshipOrNull<TRelationship>(Expression<Func<TFullType, TRelationship?>> relationshipExpression)
		where TRelationship : class
		=> GetRelationshipOrNull<TRelationship>(relationshipExpression.GetPropertyInfoFromExpression());

	public ObjectSubset<TRelationship>? GetRelationshipOrNull<TRelationship>(PropertyInfo relationshipProperty)
		where TRelationship : class
	{
		// Collections are rejected here because only the first item would be returned.
		if (ReflectionHelper.IsCollection(relationshipProperty.PropertyType)) throw new InvalidOperationException("Use GetRelationshipList instead for collections.");
		// Returns null both when the relationship is absent and when it was set to null.
		return Relationships.TryGetValue(relationshipProperty.Name, out var rel)
			? (ObjectSubset<TRelationship>?)rel.FirstOrDefault()
			: null;
	}

	public ObjectSubset<TRelationship> GetRelationship<TRelationship>(Expression<Func<TFullType, TRelationship>> relationshipExpression)
		where TRelationship : class
		=> GetRelationship<TRelationship>(relationshipExpression.GetPropertyInfoFromExpression());

	public ObjectSubset<TRelationship> GetRelationship<TRelationship>(PropertyInfo relationshipProperty)
		where TRelationship : class
	{
		if (ReflectionHelper.IsCollection(relationshipProperty.PropertyType)) throw new InvalidOperationException("Use GetRelationshipList instead for collections.");
		if (!Relationships.ContainsKey(relationshipProperty.Name)) throw new InvalidOperationException("Relationship does not exist");
		// The cast throws if the stored subset is for a different type than TRelationship.
		return (ObjectSubset<TRelationship>)Relationships[relationshipProperty.Name].First();
	}

	/// <summary>
	/// Sets a relationship in the subset.
	/// For single relationship.
	/// </summary>
	/// <param name="relationshipName"></param>
	/// <param name="subset"></param>
	public void SetRelationship(string relationshipName, IObjectSubset? subset, bool verifyPropertyExists = true)
	{
		// Lookup is case-insensitive, matching the OrdinalIgnoreCase key comparison of
		// Relationships.
		var property = ReflectionHelper.GetRunTimePropertyCaseInsensitive(FullType, relationshipName);
		if (property == null && verifyPropertyExists)
			throw new NotSupportedRelationshipException(FullType.Name, relationshipName);

		// AllRelationships uses the default comparer, so names differing only in case are tracked
		// separately here while sharing one Relationships entry.
		AllRelationships.Add(relationshipName);
		// A null subset is still stored as a single entry, so HasRelationship stays true and
		// serializes an explicit empty link.
		Relationships[relationshipName] = new SingleOrList<IObjectSubset>(subset);
	}

	public List<ObjectSubset<TRelationship>>? GetRelationshipListOrNull<TRelationship>(Expression<Func<TFullType, IEnumerable<TRelationship>?>> relationshipExpression)
		where TRelationship : class, new()
	{
		PropertyInfo property = relationshipExpression.GetPropertyInfoFromExpression();
		return GetRelationshipListOrNull<TRelationship>(property);
	}
	/// <summary>
	/// Returns null only when the relationship was never set; an empty list means it was set with
	/// no items.
	/// </summary>
	public List<ObjectSubset<TRelationship>>? GetRelationshipListOrNull<TRelationship>(PropertyInfo relationshipProperty)
		where TRelationship : class, new()
	{
		if (!ReflectionHelper.IsCollection(relationshipProperty.PropertyType)) throw new InvalidOperationException("Use GetRelationship instead for single entities.");
		if (!Relationships.ContainsKey(relationshipProperty.Name)) return null;
		return Relationships[relationshipProperty.Name].Cast<ObjectSubset<TRelationship>>().ToList();
	}

	/// <summary>
	/// Throws instead of returning null when the relationship is absent.
	/// </summary>
	public List<ObjectSubset<TRelationship>> GetRelationshipList<TRelationship>(Expression<Func<TFullType, IEnumerable<TRelationship>?>> relationshipExpression)
		where TRelationship : class, new()
	{
		PropertyInfo property = relationshipExpression.GetPropertyInfoFromExpression();
		return GetRelationshipList<TRelationship>(property);
	}
	public List<ObjectSubset<TRelationship>> GetRelationshipList<TRelationship>(PropertyInfo relationshipProperty)
		where TRelationship : class, new()
	{
		if (!ReflectionHelper.IsCollection(relationshipProperty.PropertyType)) throw new InvalidOperationException("Use GetRelationship instead for single entities.");
		if (!Relationships.ContainsKey(relationshipProperty.Name)) throw new InvalidOperationException("Relationship does not exist");
		return Relationships[relationshipProperty.Name].Cast<ObjectSubset<TRelationship>>().ToList();
	}

	/// <summary>
	/// Sets a relationship in the subset.
	/// For plural relationship.
	/// </summary>
	/// <param name="expression">Expression to extract the name of the property in <see cref="Relationships"/> dictionary.</param>
	/// <param name="subsetList"></param>
	public void SetRelationshipList<TProperty>(Expression<Func<TFullType, TProperty>> expression, IEnumerable<IObjectSubset> subsetList)
	{
		string? name = expression.GetPropertyNameFromExpression();
		// A null name leaves the subset unchanged without error.
		if (name != null)
		{
			SetRelationshipList(name, subsetList);
		}
	}

	/// <summary>
	/// Sets a relationship in the subset.
	/// For plural relationship.
	/// </summary>
	/// <param name="relationshipName"></param>
	/// <param name="subsetList"></param>
	public void SetRelationshipList(string relationshipName, IEnumerable<IObjectSubset> subsetList)
	{
		var property = ReflectionHelper.GetRunTimePropertyCaseInsensitive(FullType, relationshipName);

		// Unlike the single form, this has no option to skip the property check.
		if (property == null)
		{
			throw new NotSupportedRelationshipException(FullType.Name, relationshipName);
		}

		AllRelationships.Add(relationshipName);
		// Replaces any earlier list for this name rather than appending to it.
		Relationships[relationshipName] = new SingleOrList<IObjectSubset>(false, subsetList);
	}

	/// <summary>
	/// Returns true if [calling subset] has a property in the FullType corresponding to the expression, and that property is specified in this subset.
	/// </summary>
	public bool HasAttribute<TProperty>(Expression<Func<TFullType, TProperty>> propertyExpression)
	{
		// Checks the key only, so an attribute explicitly set to null still counts as present.
		var property = propertyExpression.GetPropertyInfoFromExpression();
		return Attributes.ContainsKey(property.Name);
	}

	/// <summary>
	/// Returns true if [calling subset] has a relationship property corresponding to the expression, and that property is specified in this subset.
	/// </summary>
	public bool HasRelationship<TProperty>(Expression<Func<TFullType, TProperty>> propertyExpression)
	{
		var property = propertyExpression.GetPropertyInfoFromExpression();
		return Relationships.ContainsKey(property.Name);
	}

	/// <summary>
	/// Gets an attribute.
	/// </summary>
	/// <typeparam name="TProperty">The attribute.</typeparam>
	/// <param name="propertyExpression">The property on the FullType corresponding to the attribute.</param>
	/// <returns></returns>
	public TProperty GetAttribute<TProperty>(Expression<Func<TFullType, TProperty>> propertyExpression)
	{
		// Presence is what matters: a stored null is returned, not treated as missing.
		if (TryGetAttribute<TProperty>(propertyExpression, out var output)) return output;
		var property = propertyExpression.GetPropertyInfoFromExpression();
		throw new InvalidOperationException($"Attribute {property.Name} was not included.");
	}

	public TProperty GetAttributeWithDefault<TProperty>(Expression<Func<TFullType, TProperty>> propertyExpression, TProperty defaultValue)
	{
		return TryGetAttribute<TProperty>(propertyExpression, out var output) ? output : defaultValue;
	}

	/// <summary>
	/// Tries to get an attribute.
	/// </summary>
	/// <typeparam name="TProperty">The type of the property.</typeparam>
	/// <param name="propertyExpression">The property on the FullType corresponding to the attribute.</param>
	/// <param name="output">The output.</param>
	/// <returns></returns>
	public bool TryGetAttribute<TProperty>(Expression<Func<TFullType, TProperty>> propertyExpression, out TProperty output)
	{
		var property = propertyExpression.GetPropertyInfoFromExpression();
		var hasAttribute = Attributes.ContainsKey(property.Name);
		// The cast throws InvalidCastException when the stored value's type differs from
		// TProperty, for example a boxed int read as long.
		output = hasAttribute ? (TProperty)Attributes[property.Name]! : default!;
		return hasAttribute;
	}

	/// <summary>
	/// Sets the attribute.
	/// </summary>
	/// <typeparam name="TProperty">The type of the property.</typeparam>
	/// <param name="propertyExpression">The property on the FullType corresponding to the attribute.</param>
	/// <param name="value">The value to set the attribute to.</param>
	public void SetAttribute<TProperty>(Expression<Func<TFullType, TProperty>> propertyExpression, TProperty value)
	{
		var property = propertyExpression.GetPropertyInfoFromExpression();
		SetAttribute(property.Name, value);
	}

	/// <summary>
	/// Sets the attribute.
	/// </summary>
	/// <param name="attributeName">The property on the FullType corresponding to the attribute.</param>
	/// <param name="value">The value to set the attribute to.</param>
	public void SetAttribute(string attributeName, object? value) => Attributes[attributeName] = value;

	/// <summary>
	/// Gets all the child subsets of this subset.
	/// This is a first level deep traversal.
	/// </summary>
	/// <returns></returns>
	public IEnumerable<IObjectSubset> GetDirectChildSubsets()
	{
		foreach (var relationship in Relationships.Values)
		{
			// Single relationships set to null are skipped, so a null link adds nothing to
			// traversal.
			if (relationship.IsSingle)
			{
				//returns an empty list if null - this is exactly how it needs to be for the ObjectSubsetHelper.GetSubsetOf method to work
				var value = relationship.FirstOrDefault();
				if (value != null)
					yield return value;
			}
			else
			{
				foreach (var child in relationship)
					yield return child;
			}
		}

	}

	/// <summary>
	/// Case-insensitive so names from JSON and from property names resolve to the same entry.
	/// </summary>
	public Dictionary<string, object?> Attributes { get; init; } = new(StringComparer.OrdinalIgnoreCase);
	public Dictionary<string, SingleOrList<IObjectSubset>> Relationships { get; init; } = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Can be used to store resource-specific metadata, which is serialized in the JSON:API output.
	/// The computed "type" is added automatically always.
	/// </summary>
	public Dictionary<string, object?> Meta { get; set; } = new(StringComparer.OrdinalIgnoreCase);
	
	/// <summary>
	/// Can be used for internal logic flags that are stored for UpdateAsync after prior data fetched etc - will not get serialized into the JSON:API output.
	/// </summary>
	[JsonIgnore, SystemJsonIgnore]
	public Dictionary<string, object?> InternalMeta { get; } = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Records every relationship name ever set or patched, including ones later filtered out.
	/// </summary>
	[JsonIgnore, SystemJsonIgnore]
	public HashSet<string> AllRelationships { get; } = new();
}
