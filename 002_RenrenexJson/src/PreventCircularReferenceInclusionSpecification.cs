/*
 * Chooses how each relationship is included: one whose type is in the visited set becomes resource
 * identification only, and any other is fully included. The set is the caller's instance, so
 * MarkVisited affects everyone holding it.
 */
using System;
using System.Collections.Generic;

namespace Renrenex.Json
{
    public class PreventCircularReferenceInclusionSpecification : IInclusionSpecification
    {
        private readonly HashSet<Type> _visitedTypes;

        public PreventCircularReferenceInclusionSpecification(HashSet<Type> visitedTypes)
        {
            _visitedTypes = visitedTypes;
        }

        public JsonApiInclusionStyle Get(Type type, string relationshipName, Type relationshipType)
        {
            return _visitedTypes.Contains(relationshipType) ? JsonApiInclusionStyle.ResourceIdentification : JsonApiInclusionStyle.Included;
        }

        public void MarkVisited(Type type)
        {
            _visitedTypes.Add(type);
        }
    }
}
