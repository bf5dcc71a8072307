using System;
using System.Reflection;

namespace Renrenex.Json
{
    /// <summary>
    /// Decides which members a blueprint takes and which of them are relationships.
    /// </summary>
    public interface IBlueprintStrategy
    {
        bool IsRelationship(Type t);
        bool RequiresSetter { get; }
        bool ExtraMemberFilter(MemberInfo mi);
    }
}
