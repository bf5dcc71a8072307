/*
 * Inclusion rule that answers Included for every relationship of every type and ignores visits, so
 * a blueprint tree follows everything.
 */
using System;

namespace Renrenex.Json
{
    /// <summary>
    /// Specification that includes all relationships
    /// </summary>
    public class IncludeAllInclusionSpecification : IInclusionSpecification
    {
        public JsonApiInclusionStyle Get(Type type, string relationshipName, Type relationshipType) => JsonApiInclusionStyle.Included; 
        public void MarkVisited(Type type) { }
    }
}
