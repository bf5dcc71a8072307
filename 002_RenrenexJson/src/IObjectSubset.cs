/*
 * Lets code handle subsets of any type through named attributes, named relationships, metadata and
 * setters that fill them.
 */
using System;
using System.Collections.Generic;

namespace Renrenex.Json
{
    /// <summary>
    /// The untyped face of ObjectSubset&lt;T&gt;, for code that handles subsets of any type.
    /// </summary>
    public interface IObjectSubset
    {
        bool IsIdentifierOnly { get; }
        Type FullType { get; }
        Dictionary<string, object> Attributes { get; }
        /// <summary>
        /// Each relationship slot is a SingleOrList, so one name can carry a single child subset or
        /// a list of them.
        /// </summary>
        Dictionary<string, SingleOrList<IObjectSubset>> Relationships { get; }
        /// <summary>
        /// Meta alone has a setter, so callers can replace it whole; the other dictionaries can
        /// only be filled in place.
        /// </summary>
        Dictionary<string, object> Meta { get; set; }
        Dictionary<string, object> InternalMeta { get; }
        HashSet<string> AllRelationships { get; }

        void SetAttribute(string attributeName, object value);
        void SetRelationship(string relationshipName, IObjectSubset subset, bool one2one = true);
        void SetRelationshipList(string relationshipName, IEnumerable<IObjectSubset> subsetList);
        IEnumerable<IObjectSubset> GetDirectChildSubsets();
    }
}
