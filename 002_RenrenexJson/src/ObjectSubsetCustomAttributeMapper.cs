/*
 * Bundles one custom attribute mapping: the source properties and relationships it depends on, and
 * the action that copies data from a source subset into a target subset.
 */
using System;
using System.Collections.Generic;

namespace Renrenex.Json
{
    public class ObjectSubsetCustomAttributeMapper<TSource, TTarget> : IObjectSubsetCustomAttributeMapper where TSource : class where TTarget : class
    {
        public List<string> DependentSourceProperties { get; set; }
        public Dictionary<string, IBlueprintRequirements> DependentRelationships { get; set; }
        public Action<ObjectSubset<TSource>, ObjectSubset<TTarget>> SetAttribute { get; set; }
    }
}
