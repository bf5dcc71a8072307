/*
 * Lists the source properties and relationships that a custom attribute mapping depends on.
 */
using System.Collections.Generic;

namespace Renrenex.Json
{
    public interface IObjectSubsetCustomAttributeMapper
    {
        List<string> DependentSourceProperties { get; }
        Dictionary<string, IBlueprintRequirements> DependentRelationships { get; }
    }
}
