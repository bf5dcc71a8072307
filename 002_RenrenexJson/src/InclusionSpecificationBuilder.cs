using Renrenex.LanguageExtensions;

using System;
using System.Linq.Expressions;

namespace Renrenex.Json
{
    /// <summary>
    /// Fluent setup for one type T; all builders made from it share and write into the same
    /// InclusionSpecification.
    /// </summary>
    public class InclusionSpecificationBuilder<T>
    {
        private readonly InclusionSpecification _specification;

        public InclusionSpecificationBuilder(InclusionSpecification specification)
        {
            _specification = specification;
        }

        /// <summary>
        /// Mark relationship as "Included"
        /// </summary>
        public InclusionSpecificationBuilder<T> Included(params Expression<Func<T, object>>[] relationshipExpressions)
        {
            return SetStyleHelper(relationshipExpressions, JsonApiInclusionStyle.Included);
        }

        /// <summary>
        /// Marks relationship as "RelationshipOnly" - the relationship will be serialized but not included as a top level node
        /// </summary>
        public InclusionSpecificationBuilder<T> RelationshipOnly(params Expression<Func<T, object>>[] relationshipExpressions)
        {
            return SetStyleHelper(relationshipExpressions, JsonApiInclusionStyle.RelationshipOnly);
        }

        /// <summary>
        /// Removes the 'Included' flag from every relationship for this type
        /// </summary>
        public InclusionSpecificationBuilder<T> ExcludeAll()
        {
            _specification.ExcludeAll(typeof(T));
            return this;
        }

        public InclusionSpecificationBuilder<T> Excluded(params Expression<Func<T, object>>[] relationshipExpressions)
        {
            return SetStyleHelper(relationshipExpressions, JsonApiInclusionStyle.Excluded);
        }

        /// <summary>
        /// A null style removes the entry, so the lookup falls back to the default enum value.
        /// </summary>
        private InclusionSpecificationBuilder<T> SetStyleHelper(Expression<Func<T, object>>[] relationshipExpressions, JsonApiInclusionStyle? style)
        {
            foreach (var item in relationshipExpressions)
            {
                var propertyName = item.GetPropertyNameFromExpression();
                _specification.Set(typeof(T), propertyName, style);
            }

            return this;
        }

        // These just make the fluent apis chain better

        public InclusionSpecificationBuilder<TNewType> WithDefaults<TNewType>() => new InclusionSpecificationBuilder<TNewType>(_specification);
        /// <summary>
        /// Switching type resets the new type's existing entries to Excluded before further calls
        /// mark them.
        /// </summary>
        public InclusionSpecificationBuilder<TNewType> For<TNewType>()
        {
            var spec = new InclusionSpecificationBuilder<TNewType>(_specification);
            return spec.ExcludeAll();
        }
    }
}
