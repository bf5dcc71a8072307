/*
 * Immutable description of one relationship: its name, its type, and whether it is to-many, with
 * IsToOne always the opposite.
 */
using System;
using System.Diagnostics;

namespace Renrenex.Json
{
	[DebuggerDisplay("{RelationshipName}, IsToMany={IsToMany}")]
	public class BlueprintRelationshipInfo
	{
		public BlueprintRelationshipInfo(bool isToMany, string relationshipName, Type relationshipType)
		{
			IsToMany = isToMany;
			RelationshipName = relationshipName;
			RelationshipType = relationshipType;
		}

		public bool IsToMany { get; }
		public bool IsToOne => !IsToMany;
		public string RelationshipName { get; }
		public Type RelationshipType { get; }
	}
}
