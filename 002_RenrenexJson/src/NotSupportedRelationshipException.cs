/*
 * An exception whose message names a type and a relationship that it does not have.
 */
using System;

namespace Renrenex.Json
{
    public class NotSupportedRelationshipException : Exception
    {
        public NotSupportedRelationshipException(string typeName, string relationshipName)
            : base($"{typeName} has no relationship '{relationshipName}'.")
        {
        }
    }
}
