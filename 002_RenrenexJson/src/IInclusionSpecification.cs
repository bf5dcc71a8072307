using System;

namespace Renrenex.Json
{
    /// <summary>
    /// Controls which relationships to include when serializing
    /// </summary>
    public interface IInclusionSpecification
    {
        /// <summary>
        /// Answers how a named relationship on a type should be serialized; relationshipType may be
        /// a collection or its element type depending on the caller.
        /// </summary>
        JsonApiInclusionStyle Get(Type type, string relationshipName, Type relationshipType);
        void MarkVisited(Type type);
    }
}
