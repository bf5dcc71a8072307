using System;

namespace Renrenex.Json
{
    /// <summary>
    /// A mapping from subsets of SourceType to subsets of TargetType.
    /// </summary>
    public interface IObjectSubsetMapping
    {
        Type SourceType { get; }
        Type TargetType { get; }
        IObjectSubset MapWithoutRecursion(IObjectSubset source);
    }
}
