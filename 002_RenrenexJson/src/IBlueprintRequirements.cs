using System;
using System.Collections.Generic;

namespace Renrenex.Json
{
    /// <summary>
    /// The attributes and nested relationships of one type that a mapping rule needs loaded.
    /// </summary>
    public interface IBlueprintRequirements
    {
        Type BlueprintType { get; }
        List<string> Attributes { get; }
        Dictionary<string, IBlueprintRequirements> Relationships { get; }
    }
}
