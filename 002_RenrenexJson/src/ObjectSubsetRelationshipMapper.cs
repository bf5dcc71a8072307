/*
 * Pairs a relationship's source property path with the target property it maps to. The three
 * constructors differ only in how the path arrives: one property, a sequence, or a ready
 * `SingleOrList`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renrenex.inFlow.Sdk;
using Newtonsoft.Json.Linq;
using Strilanc.Value;
using static System.String;

namespace Renrenex.Json
{
    public class ObjectSubsetRelationshipMapper
    {
        public ObjectSubsetRelationshipMapper(SimplePropertyInfo source, SimplePropertyInfo target)
        {
            SourceChain = SingleOrList.Single(source);
            Target = target;
        }

        public ObjectSubsetRelationshipMapper(IEnumerable<SimplePropertyInfo> sourceChain, SimplePropertyInfo target)
        {
            SourceChain = SingleOrList.List(sourceChain);
            Target = target;
        }

        public ObjectSubsetRelationshipMapper(SingleOrList<SimplePropertyInfo> sourceChain, SimplePropertyInfo target)
        {
            SourceChain = sourceChain;
            Target = target;
        }

        public SingleOrList<SimplePropertyInfo> SourceChain { get; }

        /// <summary>
        /// `ObjectSubsetMapping` reads `Target.Name` to list relationship names on each mapped
        /// subset.
        /// </summary>
        public SimplePropertyInfo Target { get; }
    }
}
