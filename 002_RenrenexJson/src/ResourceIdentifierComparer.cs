/*
 * Lets sets and dictionaries key on resource identifiers.
 */
using System;
using System.Collections.Generic;

namespace Renrenex.Json
{
    /// <summary>
    /// Two identifiers are equal when type (ignoring case) and id match.
    /// </summary>
    public class ResourceIdentifierComparer : IEqualityComparer<IResourceIdentifier>
    {
        public static ResourceIdentifierComparer Default { get; } = new ResourceIdentifierComparer();

        public bool Equals(IResourceIdentifier x, IResourceIdentifier y)
        {
            if (ReferenceEquals(x, y)) return true;
            // Two nulls already matched the reference check above, so only a single null reaches
            // this line and it is unequal.
            if (x == null || y == null) return false;
            return string.Equals(x.Type, y.Type, StringComparison.OrdinalIgnoreCase) && x.Id == y.Id;
        }

        /// <summary>
        /// The type is hashed ignoring case to match Equals, so "Order" and "order" hash alike, and
        /// a null type hashes like "". The id is compared and hashed exactly, with case.
        /// </summary>
        public int GetHashCode(IResourceIdentifier obj)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Type ?? ""), obj.Id);
    }
}
