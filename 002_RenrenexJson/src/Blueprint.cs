/*
 * Describes which attributes and relationships of a type exist and which are included, reads their
 * values by case-insensitive reflection, and supports cloning and merging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renrenex.LanguageExtensions;

namespace Renrenex.Json
{
	public class Blueprint
	{
		/// <summary>
		/// Chooses fields instead of properties in GetValue; Merge refuses two blueprints that
		/// differ here.
		/// </summary>
		public bool UseFields { get; set; }

		public HashSet<string> AllAttributes { get; set; }

		public HashSet<string> IncludedAttributes { get; set; }

		public Dictionary<string, BlueprintRelationshipInfo> AllRelationships { get; set; }

		public Dictionary<string, BlueprintRelationshipInfo> IncludedRelationships { get; set; }

		/// <summary>
		/// The member is looked up on the runtime type of source, not a declared type, so a null
		/// source throws NullReferenceException.
		/// </summary>
		public object GetValue(string attributeOrRelationship, object source)
		{
			if (UseFields)
			{
				return ReflectionHelper.GetRunTimeFieldCaseInsensitive(source.GetType(), attributeOrRelationship).GetValue(source);
			}
			else
				return ReflectionHelper.GetRunTimePropertyCaseInsensitive(source.GetType(), attributeOrRelationship).GetValue(source);
		}

		/// <summary>
		/// The sets and dictionaries are copied shallowly, with their comparers, so the
		/// BlueprintRelationshipInfo instances are shared with the source.
		/// </summary>
		public Blueprint Clone() => new Blueprint
		{
			UseFields = UseFields,
			AllAttributes = new HashSet<string>(AllAttributes, AllAttributes.Comparer),
			IncludedAttributes = new HashSet<string>(IncludedAttributes, IncludedAttributes.Comparer),
			AllRelationships = new Dictionary<string, BlueprintRelationshipInfo>(AllRelationships, AllRelationships.Comparer),
			IncludedRelationships = new Dictionary<string, BlueprintRelationshipInfo>(IncludedRelationships, IncludedRelationships.Comparer)
		};

		/// <summary>
		/// The result shares b1's AllAttributes and AllRelationships instead of copying them.
		/// Included attributes are a plain union, but included relationships are filtered through
		/// b1.AllRelationships: with b1 All {a, b}, b1 including {a} and b2 including {b, c}, the
		/// result includes {a, b}, and c is dropped.
		/// </summary>
		public static Blueprint Merge(Blueprint b1, Blueprint b2)
		{
			if (b1.UseFields != b2.UseFields)
			{
				throw new InvalidOperationException("Can't merge two blueprints with different UseFields values");
			}

			return new Blueprint
			{
				UseFields = b1.UseFields,
				AllAttributes = b1.AllAttributes,
				AllRelationships = b1.AllRelationships,
				IncludedAttributes = b1.IncludedAttributes.Concat(b2.IncludedAttributes).MakeHashSet(),
				IncludedRelationships = b1.AllRelationships.Where(x => b1.IncludedRelationships.ContainsKey(x.Key) || b2.IncludedRelationships.ContainsKey(x.Key)).ToDictionary(x => x.Key, x => x.Value)
			};
		}
	}
}
