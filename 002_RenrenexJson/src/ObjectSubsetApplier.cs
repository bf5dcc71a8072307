/*
 * Turns object subsets into live objects, either building new instances or writing onto existing
 * ones, through case-insensitive property reflection. Each public entry point creates or takes one
 * dictionary from subset to object and threads it through the recursive Apply and ToObject calls,
 * so a subset reached twice, even through a cycle, yields a single instance. Apply writes
 * attributes first, then replaces single and list relationships, and then, for patch subsets, runs
 * remove, modify and add operations on list relationships. ApplyAttributeOnly reports whether any
 * attribute really changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Renrenex.LanguageExtensions;
using static Renrenex.LanguageExtensions.DictionaryExtensions;

namespace Renrenex.Json
{
	public static class ObjectSubsetApplier
	{
		/// <summary>
		/// One dictionary serves every subset, so a subset shared between roots maps to one object;
		/// ToList builds all objects before returning.
		/// </summary>
		public static IEnumerable<object> ToObjects(this IEnumerable<IObjectSubset> subsets)
		{
			Dictionary<IObjectSubset, object> constructedObjects = new Dictionary<IObjectSubset, object>();
			return subsets.Select(subset => subset.ToObject(constructedObjects)).ToList();
		}

		/// <summary>
		/// A built object that is not a T fails the cast with InvalidCastException.
		/// </summary>
		public static IEnumerable<T> ToObjects<T>(this IEnumerable<IObjectSubset> subsets)
		{
			Dictionary<IObjectSubset, object> constructedObjects = new Dictionary<IObjectSubset, object>();
			return subsets.Select(subset => (T) subset.ToObject(constructedObjects)).ToList();
		}

		public static IEnumerable<object> ApplyAll(IEnumerable<Tuple<IObjectSubset, object>> rootObjects)
		{
			Dictionary<IObjectSubset, object> constructedObjects = new Dictionary<IObjectSubset, object>();
			// An array input is used as it is; other sequences are read once, so the loop and the
			// result see the same pairs.
			Tuple<IObjectSubset, object>[] objects = rootObjects as Tuple<IObjectSubset, object>[] ?? rootObjects.ToArray();

			foreach (var (subset, obj) in objects)
			{
				// Only the exact runtime type passes, so a derived type is rejected; earlier pairs
				// are already applied when this throws.
				if (subset.FullType != obj.GetType()) throw new InvalidOperationException("Type of subset and applied object don't match");
				Apply(subset, obj, constructedObjects);
			}

			return objects.Select(x => x.Item2).ToList();
		}

		public static T ToFullObject<T>(this ObjectSubset<T> subset) where T : class => (T) subset.ToObject();

		public static object ToObject(this IObjectSubset subset) => subset.ToObject(new Dictionary<IObjectSubset, object>());

		public static object ToObject(this IObjectSubset subset, Dictionary<IObjectSubset, object> constructedObjects)
		{
			// A registered subset returns its object without being applied again, which ends
			// recursion through cycles.
			if (constructedObjects.ContainsKey(subset)) return constructedObjects[subset];

			// Needs a parameterless constructor; Apply registers the new object before filling it,
			// so children pointing back here get this same instance.
			var newObject = Activator.CreateInstance(subset.FullType);
			subset.Apply(newObject, constructedObjects);
			return newObject;
		}

		public static void Apply(this IObjectSubset subset, object inputObject) => subset.Apply(inputObject, new Dictionary<IObjectSubset, object>());

		public static void Apply(this IObjectSubset subset, object inputObject, Dictionary<IObjectSubset, object> constructedObjects)
		{
			// Registering the target before recursing lets repeated or cyclic subsets resolve to
			// it instead of looping.
			if (constructedObjects.ContainsKey(subset)) return;
			constructedObjects.Add(subset, inputObject);

			if (inputObject.GetType() != subset.FullType) throw new InvalidOperationException("Applying ObjectSubset to the wrong type");

			subset.ApplyAttributeOnly(inputObject);

			foreach (var relationship in subset.Relationships)
			{
				string relationshipKey = relationship.Key;
				var relationshipValue = relationship.Value;
				PropertyInfo relationshipProperty = ReflectionHelper.GetRunTimePropertyCaseInsensitive(subset.FullType, relationshipKey);

				if (relationshipValue.IsSingle)
				{
					var singleRelationshipValue = relationshipValue.FirstOrDefault();

					// A null or identifier-only value leaves the property unchanged.
					if (singleRelationshipValue != null && !singleRelationshipValue.IsIdentifierOnly)
					{
						object newObject;

						// Reuses an object already built for this subset; otherwise the current
						// value is updated in place, or a new object is built when the property is
						// null.
						if (constructedObjects.TryGetValue(singleRelationshipValue, out var alreadyCreatedObject))
						{
							newObject = alreadyCreatedObject;
						}
						else
						{
							newObject = relationshipProperty.GetValue(inputObject);
							if (newObject == null) newObject = singleRelationshipValue.ToObject(constructedObjects);
							else singleRelationshipValue.Apply(newObject, constructedObjects);
						}

						relationshipProperty.SetValue(inputObject, newObject);
					}
				}
				else
				{
					PropertyInfo listProperty = ReflectionHelper.GetRunTimePropertyCaseInsensitive(subset.FullType, relationshipKey);
					Type childType = ReflectionHelper.GetSingularType(listProperty.PropertyType);
					// Looks for a key named after the child type, for example "OrderLineId" for
					// OrderLine, and falls back to the child's "Id".
					PropertyInfo childKeyProperty = ReflectionHelper.GetRunTimePropertyCaseInsensitive(childType, childType.Name + "Id")
					                                ?? ReflectionHelper.GetRunTimePropertyCaseInsensitive(childType, "Id");

					Type listType = listProperty.PropertyType;

					if (listType.GetTypeInfo().IsGenericType)
					{
						Type genericListType = listType.GetGenericTypeDefinition();
						// Interface list types become List<childType>, since an interface can't be
						// instantiated; other list types need a parameterless constructor.
						if (genericListType.IsIn(typeof(ICollection<>), typeof(IList<>), typeof(IEnumerable<>))) listType = typeof(List<>).MakeGenericType(childType);
					}

					IList newList = (IList) Activator.CreateInstance(listType);

					// With a key, existing children are matched: for existing keys 1 and 2 and
					// subset keys 2 and 3, the new list holds child 2 updated in place and a new
					// child 3, and child 1 is dropped.
					if (childKeyProperty != null)
					{
						List<object> originalChildren = ((IEnumerable) listProperty.GetValue(inputObject))?.Cast<object>().ToList() ?? new List<object>();

						if (originalChildren.Count == 0)
						{
							foreach (IObjectSubset childValue in relationshipValue)
							{
								object newChild = childValue.ToObject(constructedObjects);
								newList.Add(newChild);
							}
						}
						else
						{
							// Duplicate keys among existing children make ToDictionary throw.
							Dictionary<object, object> originalChildrenDict = originalChildren.ToDictionary(x => childKeyProperty.GetValue(x));
							foreach (IObjectSubset childValue in relationshipValue)
							{
								// The key is converted to the key property's type first, so a key of
								// another numeric type, such as an int against a long key, still
								// finds the existing child.
								object key = ConvertId(childValue.Attributes.GetWithDefault(childKeyProperty.Name), childKeyProperty.PropertyType);

								// A child with no key or an unknown key becomes a new object.
								if (key != null && originalChildrenDict.ContainsKey(key))
								{
									childValue.Apply(originalChildrenDict[key], constructedObjects);
									newList.Add(originalChildrenDict[key]);
								}
								else
								{
									object newChild = childValue.ToObject(constructedObjects);
									newList.Add(newChild);
								}
							}
						}
					}
					else
					{
						foreach (IObjectSubset childValue in relationshipValue)
						{
							object newChild = childValue.ToObject(constructedObjects);
							newList.Add(newChild);
						}
					}

					listProperty.SetValue(inputObject, newList);
				}
			}

			// Patches run in the order remove, modify, add, so a removed child can't be modified
			// and added children are never removed or modified by the same patch.
			if (subset is IObjectSubsetPatch subsetWithPatches)
			{
				foreach (var patch in subsetWithPatches.RelationshipPatches)
				{
					string relationshipKey = patch.Key;
					var relationshipPatch = patch.Value;
					// Skipping empty patches leaves the property and its collection instance
					// untouched.
					if (!relationshipPatch.HasOperations) continue;

					var prop = ReflectionHelper.GetRunTimePropertyCaseInsensitive(subset.FullType, relationshipKey);
					var childType = ReflectionHelper.GetSingularType(prop.PropertyType);

					var existing = ((System.Collections.IEnumerable) prop.GetValue(inputObject))
					               ?.Cast<object>().ToList() ?? new List<object>();

					// Without an id property, remove and modify are skipped and only adds apply.
					var childIdProp = ResourceHelper.GetIdProperty(childType);

					if (relationshipPatch.Remove.Count > 0 && childIdProp != null)
					{
						var removeSet = new HashSet<object>(
							relationshipPatch.Remove.Select(id => ConvertId(id, childIdProp.PropertyType)));
						existing.RemoveAll(item => removeSet.Contains(childIdProp.GetValue(item)));
					}

					if (relationshipPatch.Modify.Count > 0 && childIdProp != null)
					{
						// Built after removal, so removed items can't be matched; duplicate ids
						// throw here.
						var dict = existing.ToDictionary(x => childIdProp.GetValue(x));
						foreach (IObjectSubset modifySubset in relationshipPatch.Modify)
						{
							object idVal = modifySubset.Attributes.GetWithDefault(childIdProp.Name);
							// Modify entries with no id, or an id not present, are ignored rather
							// than added.
							if (idVal != null)
							{
								object id = ConvertId(idVal, childIdProp.PropertyType);
								if (dict.TryGetValue(id, out object existingItem))
									modifySubset.Apply(existingItem, constructedObjects);
							}
						}
					}

					foreach (IObjectSubset addSubset in relationshipPatch.Add)
						existing.Add(addSubset.ToObject(constructedObjects));

					// As in full replacement, interface list types become List<childType> and the
					// rebuilt list replaces the property value.
					var listType = prop.PropertyType;
					if (listType.GetTypeInfo().IsGenericType)
					{
						var genericListType = listType.GetGenericTypeDefinition();
						if (genericListType.IsIn(typeof(ICollection<>), typeof(IList<>), typeof(IEnumerable<>)))
							listType = typeof(List<>).MakeGenericType(childType);
					}

					var newList = (System.Collections.IList) Activator.CreateInstance(listType);
					foreach (object item in existing)
						newList.Add(item);
					prop.SetValue(inputObject, newList);
				}
			}
		}

		/// <summary>
		/// Reads each value back after setting it, so a normalising setter is judged by what it
		/// stored; a missing property throws after earlier attributes are already written.
		/// </summary>
		public static bool ApplyAttributeOnly(this IObjectSubset subset, object inputObject)
		{
			bool hasChanges = false;

			foreach (var attribute in subset.Attributes)
			{
				string attributeKey = attribute.Key;
				object attributeValue = attribute.Value;
				var attributeProperty = ReflectionHelper.GetRunTimePropertyCaseInsensitive(subset.FullType, attributeKey) ?? throw new InvalidOperationException("Property " + attributeKey + " missing");
				var originalValue = attributeProperty.GetValue(inputObject);
				attributeProperty.SetValue(inputObject, attributeValue);
				var newValue = attributeProperty.GetValue(inputObject);
				if (!Equals(originalValue, newValue) && !BypassHack(attributeKey, originalValue, newValue, subset.FullType)) hasChanges = true;
			}

			return hasChanges;
		}

		/// <summary>
		/// Treats null and an empty string as equal, and ignores LineNum changes unless the type
		/// itself, not a base class, carries ManualLineNumberingAttribute.
		/// </summary>
		private static bool BypassHack(string propertyName, object originalValue, object newValue, Type fullType)
		{
			if ((originalValue == null && newValue as string == "") || (newValue == null && originalValue as string == "")) return true;
			if (propertyName == "LineNum" && !fullType.IsDefined(typeof(ManualLineNumberingAttribute), inherit: false)) return true;
			return false;
		}

		/// <summary>
		/// Example: an int 5 against a long key becomes 5L through Convert.ChangeType, a string
		/// against a Guid key is parsed and throws FormatException when malformed, and null stays
		/// null.
		/// </summary>
		private static object ConvertId(object id, Type targetType)
		{
			if (id == null) return null;
			if (targetType.IsInstanceOfType(id)) return id;
			if (targetType == typeof(Guid) && id is string s) return Guid.Parse(s);
			return Convert.ChangeType(id, targetType);
		}
	}
}
