/*
 * Attribute with two settings, SerializeRelatedLink and DefaultInclusion; DefaultInclusion
 * defaults to Excluded.
 */
using System;

namespace Renrenex.Json
{
    public class RelationshipAttribute : Attribute
    {
        public bool SerializeRelatedLink { get; set; }
        
        public JsonApiInclusionStyle DefaultInclusion { get; set; } = JsonApiInclusionStyle.Excluded;
    }
}
