/*
 * Builds a mapping from `ObjectSubset<TSource>` to `ObjectSubset<TTarget>` and then applies it.
 * The fluent calls record two things: custom attribute mappers, each keyed by target property
 * name, and relationship maps that link a source property path to a target property.
 * `MapWithoutRecursion` first adds every mapped relationship name to the target. It then runs each
 * custom mapper whose source dependencies are all present. Finally it copies the remaining source
 * attributes whose names exist as properties on both types, converting types and applying the
 * empty-string rule. An attribute is registered only when `Attribute` is followed by `As`,
 * `AsMaybe` or `Alias`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Renrenex.inFlow.Sdk;
using Renrenex.LanguageExtensions;
using Strilanc.Value;

namespace Renrenex.Json
{
    public class ObjectSubsetMapping<TSource, TTarget> : IObjectSubsetMapping
        where TSource : class
        where TTarget : class
    {
        /// <summary>
        /// Holds pending state for one target property. Nothing reaches the parent until `As`,
        /// `AsMaybe` or `Alias` adds a mapper, so a definer left without one of these calls has no
        /// effect.
        /// </summary>
        public class AttributeDefiner
        {
            private readonly ObjectSubsetMapping<TSource, TTarget> _parent;

            private readonly PropertyInfo _targetProperty;

            private List<string> _dependentAttributes;

            /// <summary>
            /// Keyed by source relationship property name. `Add` throws if the same relationship is
            /// named twice on one definer.
            /// </summary>
            private Dictionary<string, IBlueprintRequirements> _dependentRelationships;

            public AttributeDefiner(ObjectSubsetMapping<TSource, TTarget> parent, PropertyInfo targetProperty)
            {
                _parent = parent;
                _targetProperty = targetProperty;
            }

            public AttributeDefiner From(params System.Linq.Expressions.Expression<Func<TSource, object>>[] dependentAttributes)
            {
                // A second call replaces the earlier list rather than appending to it, and an
                // explicitly passed null array gives an empty list.
                _dependentAttributes = dependentAttributes?
                    .Select(x => x.GetPropertyInfoFromExpression().Name)
                    .ToList() ?? new List<string>();

                return this;
            }

            public RelationshipDefiner<TRelated, AttributeDefiner> FromRelationship<TRelated>(System.Linq.Expressions.Expression<Func<TSource, List<TRelated>>> relationshipExp)
            {
                if (_dependentRelationships == null)
                    _dependentRelationships = new Dictionary<string, IBlueprintRequirements>();

                // The returned definer's `WithAttributes` hands back this `AttributeDefiner`, so
                // the chain can go on to `As`, `AsMaybe` or `Alias`.
                var relationship = RelationshipDefiner<TRelated>.Create(this);
                _dependentRelationships.Add(relationshipExp.GetPropertyInfoFromExpression().Name, relationship);
                return relationship;
            }

            public RelationshipDefiner<TRelated, AttributeDefiner> FromRelationship<TRelated>(System.Linq.Expressions.Expression<Func<TSource, ICollection<TRelated>>> relationshipExp)
            {
                if (_dependentRelationships == null)
                    _dependentRelationships = new Dictionary<string, IBlueprintRequirements>();

                var relationship = RelationshipDefiner<TRelated>.Create(this);
                _dependentRelationships.Add(relationshipExp.GetPropertyInfoFromExpression().Name, relationship);
                return relationship;
            }

            public RelationshipDefiner<TRelated, AttributeDefiner> FromRelationship<TRelated>(System.Linq.Expressions.Expression<Func<TSource, TRelated>> relationshipExp)
            {
                if (_dependentRelationships == null)
                    _dependentRelationships = new Dictionary<string, IBlueprintRequirements>();

                var relationship = RelationshipDefiner<TRelated>.Create(this);
                _dependentRelationships.Add(relationshipExp.GetPropertyInfoFromExpression().Name, relationship);
                return relationship;
            }

            public ObjectSubsetMapping<TSource, TTarget> As<TTargetProperty>(Func<ObjectSubset<TSource>, TTargetProperty> transform)
            {
                // The dictionary ignores case, so registering the same target property twice, in
                // any casing, throws here. The setter writes the transform result even when it is
                // null.
                _parent._customAttributeMapping.Add(_targetProperty.Name, new ObjectSubsetCustomAttributeMapper<TSource, TTarget>
                {
                    DependentSourceProperties = _dependentAttributes ?? new List<string>(),
                    DependentRelationships = _dependentRelationships ?? new Dictionary<string, IBlueprintRequirements>(),
                    SetAttribute = (source, target) => target.Attributes[_targetProperty.Name] = transform(source)
                });
                return _parent;
            }

            public ObjectSubsetMapping<TSource, TTarget> AsMaybe<TTargetProperty>(Func<ObjectSubset<TSource>, Maybe<TTargetProperty>> transform)
            {
                _parent._customAttributeMapping.Add(_targetProperty.Name, new ObjectSubsetCustomAttributeMapper<TSource, TTarget>
                {
                    DependentSourceProperties = _dependentAttributes ?? new List<string>(),
                    DependentRelationships = _dependentRelationships ?? new Dictionary<string, IBlueprintRequirements>(),
                    SetAttribute = (source, target) =>
                    {
                        var value = transform(source);
                        // An empty `Maybe` leaves the attribute absent from the target instead of
                        // setting it to null.
                        if (value.HasValue) target.Attributes[_targetProperty.Name] = value.Value;
                    }
                });

                return _parent;
            }

            public ObjectSubsetMapping<TSource, TTarget> Alias<TTargetProperty>(System.Linq.Expressions.Expression<Func<TSource, TTargetProperty>> sourcePropertyExpression)
            {
                var sourceProperty = sourcePropertyExpression.GetPropertyInfoFromExpression();
                // The only dependency is the aliased source property, so any list given to `From`
                // is ignored, while relationships from `FromRelationship` are kept. The value is
                // copied as is, without the type conversion of the default path; for example, an
                // alias of source `Name` for target `Title` copies `Attributes["Name"]` into
                // `Attributes["Title"]`.
                _parent._customAttributeMapping.Add(_targetProperty.Name, new ObjectSubsetCustomAttributeMapper<TSource, TTarget>
                {
                    DependentSourceProperties = new List<string> { sourceProperty.Name },
                    DependentRelationships = _dependentRelationships ?? new Dictionary<string, IBlueprintRequirements>(),
                    SetAttribute = (source, target) => target.Attributes[_targetProperty.Name] = source.Attributes[sourceProperty.Name]
                });
                return _parent;
            }
        }

        public IEnumerable<ObjectSubsetRelationshipMapper> RelationshipMaps => _relationshipMaps;

        /// <summary>
        /// Applies only to the default copy path for string target properties, not to custom
        /// mappers.
        /// </summary>
        public EmptyStringBehaviour EmptyStringBehaviour { get; set; }

        public ObjectSubsetMapping<TSource, TTarget> HandleEmptyString(EmptyStringBehaviour behaviour)
        {
            EmptyStringBehaviour = behaviour;

            return this;
        }

        public IEnumerable<IObjectSubsetCustomAttributeMapper> GetCustomAttributeMappers() => _customAttributeMapping.Values;

        public IObjectSubsetCustomAttributeMapper GetCustomAttributeMapper(string targetProperty)
        {
            return _customAttributeMapping.GetWithDefault(targetProperty, null);
        }

        /// <summary>
        /// The case-insensitive comparer also decides which source attributes the default copy
        /// skips, so a mapper keyed "name" claims a source attribute "Name".
        /// </summary>
        private readonly Dictionary<string, ObjectSubsetCustomAttributeMapper<TSource, TTarget>> _customAttributeMapping
            = new Dictionary<string, ObjectSubsetCustomAttributeMapper<TSource, TTarget>>(StringComparer.OrdinalIgnoreCase);

        public ObjectSubsetMapping<TSource, TTarget> UnmappedAttributes(params System.Linq.Expressions.Expression<Func<TTarget, object>>[] targetPropertyExpressions)
        {
            // Folds each expression through `UnmappedAttribute`, which returns this same instance
            // each time.
            return targetPropertyExpressions.Aggregate(this, (current, e) => current.UnmappedAttribute(e));
        }

        public ObjectSubsetMapping<TSource, TTarget> UnmappedAttribute<TTargetProperty>(System.Linq.Expressions.Expression<Func<TTarget, TTargetProperty>> targetPropertyExpression)
        {
            var targetProp = targetPropertyExpression.GetPropertyInfoFromExpression();

            // With no dependencies and a null setter, this mapper always passes the checks but
            // writes nothing. Its key still excludes the same-named source attribute from the
            // default copy, so that attribute is dropped.
            _customAttributeMapping.Add(targetProp.Name, new ObjectSubsetCustomAttributeMapper<TSource, TTarget>
            {
                DependentSourceProperties = new List<string>(),
                DependentRelationships = new Dictionary<string, IBlueprintRequirements>(),
                SetAttribute = null
            });

            return this;
        }

        public AttributeDefiner Attribute<TTargetProperty>(System.Linq.Expressions.Expression<Func<TTarget, TTargetProperty>> targetPropertyExpression)
        {
            var targetProp = targetPropertyExpression.GetPropertyInfoFromExpression();
            return new AttributeDefiner(this, targetProp);
        }

        public ObjectSubsetMapping<TSource, TTarget> ToOneRelationship<TSourceRelationship, TTargetRelationship>(
            System.Linq.Expressions.Expression<Func<TSource, TSourceRelationship>> sourceRelationshipExpression,
            System.Linq.Expressions.Expression<Func<TTarget, TTargetRelationship>> targetRelationshipExpression)
            where TSourceRelationship : class, new()
            where TTargetRelationship : class, new()
        {
            // The source side is kept as a chain of properties, while the target is one property.
            var sourceChain = sourceRelationshipExpression.GetPropertyInfoChainFromExpression<TSource, TSourceRelationship>()
                .Select(x => new SimplePropertyInfo(x));

            var targetInfo = new SimplePropertyInfo(targetRelationshipExpression.GetPropertyInfoFromExpression());

            _relationshipMaps.Add(new ObjectSubsetRelationshipMapper(sourceChain, targetInfo));
            return this;
        }

        public ObjectSubsetMapping<TSource, TTarget> ToManyRelationship<TSourceRelationship, TTargetRelationship>(
            System.Linq.Expressions.Expression<Func<TSource, IEnumerable<TSourceRelationship>>> sourceRelationshipExpression,
            System.Linq.Expressions.Expression<Func<TTarget, IEnumerable<TTargetRelationship>>> targetRelationshipExpression)
            where TSourceRelationship : class, new()
            where TTargetRelationship : class, new()
        {
            // The to-many form only types its expressions as `IEnumerable`, and it produces the
            // same kind of relationship mapper as the to-one form.
            var sourceChain = sourceRelationshipExpression.GetPropertyInfoChainFromExpression<TSource, TSourceRelationship>()
                .Select(x => new SimplePropertyInfo(x));

            var targetInfo = new SimplePropertyInfo(targetRelationshipExpression.GetPropertyInfoFromExpression());

            _relationshipMaps.Add(new ObjectSubsetRelationshipMapper(sourceChain, targetInfo));
            return this;
        }

        private readonly List<ObjectSubsetRelationshipMapper> _relationshipMaps = new List<ObjectSubsetRelationshipMapper>();

        public IObjectSubset MapWithoutRecursion(IObjectSubset source)
        {
            // The cast throws `InvalidCastException` if the subset is not an
            // `ObjectSubset<TSource>`.
            return MapWithoutRecursion((ObjectSubset<TSource>)source);
        }

        public ObjectSubset<TTarget> MapWithoutRecursion(ObjectSubset<TSource> source)
        {
            var target = new ObjectSubset<TTarget>();

            // Every mapped relationship is listed on the target, whatever the source contains.
            foreach (var relationshipName in _relationshipMaps.Select(x => x.Target.Name))
                target.AllRelationships.Add(relationshipName);

            foreach (var attr in _customAttributeMapping)
            {
                // A mapper runs only when all its inputs are present. For example, a mapper
                // depending on `FirstName` and `LastName` is skipped when the source holds only
                // `FirstName`, and the target then gets no such attribute.
                if (attr.Value.DependentSourceProperties.Any(s => !source.Attributes.ContainsKey(s)))
                    continue;

                bool anyMissingDependentRelationship = attr.Value.DependentRelationships
                    .Any(s => !source.Relationships.ContainsKey(s.Key));

                if (anyMissingDependentRelationship)
                    continue;

                // The null setter of an unmapped attribute makes this a no-op.
                attr.Value.SetAttribute?.Invoke(source, target);
            }

            foreach (var sourceAttribute in source.Attributes.Where(x => !_customAttributeMapping.ContainsKey(x.Key)))
            {
                // The attribute is silently dropped unless both types have a property of that
                // name, matched ignoring case. The target key keeps the source's spelling.
                PropertyInfo targetProp = ReflectionHelper.GetRunTimePropertyCaseInsensitive(typeof(TTarget), sourceAttribute.Key);
                PropertyInfo sourceProp = ReflectionHelper.GetRunTimePropertyCaseInsensitive(typeof(TSource), sourceAttribute.Key);

                if (targetProp == null || sourceProp == null)
                    continue;

                object value = source.Attributes[sourceAttribute.Key];

                // Type handling
                // Source property being ulong and target property being a Rowversion are mapped on row versions being passed for the patch instead of numbers.
                if (sourceProp.PropertyType == typeof(ulong) && targetProp.PropertyType == typeof(RowVersion))
                {
                    target.Attributes[sourceAttribute.Key] = value == null ? null : new RowVersion((ulong)value);
                }
                else if (sourceProp.PropertyType == typeof(RowVersion) && targetProp.PropertyType == typeof(ulong))
                {
                    // A null `RowVersion` becomes 0.
                    target.Attributes[sourceAttribute.Key] = ((RowVersion)value)?.IntValue ?? 0;
                }
                else if (targetProp.PropertyType.GetTypeInfo().IsAssignableFrom(sourceProp.PropertyType.GetTypeInfo()))
                {
                    target.Attributes[sourceAttribute.Key] = value;
                }
                else if (value == null && targetProp.PropertyType.IsGenericType &&
                         targetProp.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    // Let it be null, but set a concrete version of the generic
                    target.Attributes[sourceAttribute.Key] = Activator.CreateInstance(targetProp.PropertyType);
                }
                else
                {
                    // try to convert
                    try
                    {
                        // For example, a long 5 becomes an int 5 for an int or int? target, and "abc"
                        // for an int target raises FormatException.
                        target.Attributes[sourceAttribute.Key] = Convert.ChangeType(value, Nullable.GetUnderlyingType(targetProp.PropertyType) ?? targetProp.PropertyType);
                    }
                    catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
                    {
                        // Only cast, format and overflow failures become this 400 error naming the
                        // attribute; other exceptions propagate unchanged.
                        throw new JsonErrorException(new[]
                        {
                            new Error
                            {
                                Id = "invalid_attribute_value",
                                Title = $"Invalid value for '{sourceAttribute.Key}'.",
                                Status = StatusCodes.Status400BadRequest
                            }
                        });
                    }
                }

                // For a string target, null or "" becomes "" under `EmptyStringOnly` and null
                // under any other non-`None` setting. For example, under `EmptyStringOnly` a null
                // `Title` is stored as "".
                if (EmptyStringBehaviour != EmptyStringBehaviour.None)
                {
                    // ReSharper disable once PossibleNullReferenceException - the value is already created and set in the attributes previously.
                    if (targetProp.PropertyType == typeof(string) && string.IsNullOrEmpty((string)target.Attributes[sourceAttribute.Key]))
                        target.Attributes[sourceAttribute.Key] = EmptyStringBehaviour == EmptyStringBehaviour.EmptyStringOnly ? "" : null;
                }
            }

            return target;
        }

        /// <summary>
        /// These two properties expose the generic arguments to callers that hold only
        /// `IObjectSubsetMapping`.
        /// </summary>
        public Type SourceType => typeof(TSource);

        public Type TargetType => typeof(TTarget);
    }
}
