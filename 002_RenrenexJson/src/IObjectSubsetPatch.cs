using System.Collections.Generic;

namespace Renrenex.Json
{
    /// <summary>
    /// A subset that also carries add, modify and remove operations for to-many relationships.
    /// </summary>
    public interface IObjectSubsetPatch : IObjectSubset
    {
        Dictionary<string, RelationshipPatch> RelationshipPatches { get; }
    }
}
