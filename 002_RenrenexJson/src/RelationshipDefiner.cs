/*
 * Records which attributes and nested relationships of a related type are required, as a tree of
 * `IBlueprintRequirements` keyed by property name. Each `WithRelationship` call adds a child
 * definer whose parent is the current definer. `WithAttributes` returns the parent, so each such
 * call in a fluent chain climbs back one level.
 */
using System;
using System.Collections.Generic;
using Renrenex.LanguageExtensions;

namespace Renrenex.Json
{
    public class RelationshipDefiner<TRelated, TParent> : IBlueprintRequirements
    {
        private readonly TParent _parent;
        public Type BlueprintType { get; }
        public List<string> Attributes { get; } = new List<string>();

        public Dictionary<string, IBlueprintRequirements> Relationships { get; } = new Dictionary<string, IBlueprintRequirements> { };

        public RelationshipDefiner(TParent parent)
        {
            _parent = parent;

            // `BlueprintType` is computed once, when the definer is constructed.
            BlueprintType = ReflectionHelper.GetSingularType(typeof(TRelated));
        }

        public RelationshipDefiner<TGrandRelated, RelationshipDefiner<TRelated, TParent>> WithRelationship<TGrandRelated>(
            System.Linq.Expressions.Expression<Func<TRelated, TGrandRelated>> exp)
        {
            var definer = RelationshipDefiner<TGrandRelated>.Create(this);
            // A repeated property name makes `Add` throw.
            Relationships.Add(exp.GetPropertyInfoFromExpression().Name, definer);
            return definer;
        }

        public RelationshipDefiner<TGrandRelated, RelationshipDefiner<TRelated, TParent>> WithRelationship<TGrandRelated>(
            System.Linq.Expressions.Expression<Func<TRelated, ICollection<TGrandRelated>>> exp)
        {
            var definer = RelationshipDefiner<TGrandRelated>.Create(this);
            Relationships.Add(exp.GetPropertyInfoFromExpression().Name, definer);
            return definer;
        }

        public RelationshipDefiner<TGrandRelated, RelationshipDefiner<TRelated, TParent>> WithRelationship<TGrandRelated>(
            System.Linq.Expressions.Expression<Func<TRelated, List<TGrandRelated>>> exp)
        {
            var definer = RelationshipDefiner<TGrandRelated>.Create(this);
            Relationships.Add(exp.GetPropertyInfoFromExpression().Name, definer);
            return definer;
        }

        public TParent WithAttributes(params System.Linq.Expressions.Expression<Func<TRelated, object>>[] exps)
        {
            foreach (var e in exps)
                Attributes.Add(e.GetPropertyInfoFromExpression().Name);
            return _parent;
        }
    }

    /// <summary>
    /// `Create` infers `TParent` from its argument, so callers write only `TRelated`.
    /// </summary>
    public class RelationshipDefiner<TRelated>
    {
        public static RelationshipDefiner<TRelated, TParent> Create<TParent>(TParent parent)
        {
            return new RelationshipDefiner<TRelated, TParent>(parent);
        }
    }
}
