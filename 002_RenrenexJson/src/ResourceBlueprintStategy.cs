/*
 * Blueprint rules for resource types: a member is a relationship when GetSingularType of its type
 * carries ResourceAttribute, setters are required, and members marked with Newtonsoft's JsonIgnore
 * are filtered out.
 */
using System;
using System.Reflection;
using Renrenex.Json;
using Newtonsoft.Json;

namespace Renrenex.Json
{
    public class ResourceBlueprintStategy : IBlueprintStrategy
    {
        public bool IsRelationship(Type t)
        {
            return ReflectionHelper.GetSingularType(t).GetTypeInfo().GetCustomAttribute<ResourceAttribute>() != null;
        }

        public bool RequiresSetter => true;

        public bool ExtraMemberFilter(MemberInfo mi)
        {
            return mi.GetCustomAttribute<JsonIgnoreAttribute>() == null;
        }
    }
}
