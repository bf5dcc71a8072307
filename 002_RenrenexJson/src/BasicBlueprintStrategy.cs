/*
 * Supplies a blueprint strategy that treats member types outside System namespaces, except enums
 * and RowVersion, as relationships, requiring no setter.
 */
using System;
using System.Reflection;
using Renrenex.inFlow.Sdk;

namespace Renrenex.Json
{
	public class BasicBlueprintStrategy : IBlueprintStrategy
	{
		public bool IsRelationship(Type t) => ReflectionHelper.GetSingularType(t)?.Namespace?.StartsWith("System") != true && !ReflectionHelper.GetSingularType(t).GetTypeInfo().IsEnum && ReflectionHelper.GetSingularType(t) != typeof(RowVersion);
		public bool RequiresSetter => false;
		public bool ExtraMemberFilter(MemberInfo mi) => true;
	}
}
