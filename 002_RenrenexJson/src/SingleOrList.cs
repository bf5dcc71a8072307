/*
 * A List<T> that also records whether it stands for one value or a collection, so JSON:API data
 * can be written back as a single object or as an array. The static SingleOrList class offers
 * shorthand factories for the two forms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace Renrenex.Json
{
    public class SingleOrList<T> : List<T>, ISingleOrList
    {
        /// <summary>
        /// The parameterless constructor builds the list form.
        /// </summary>
        public SingleOrList() : this(false) { }
        public SingleOrList(T single)
        {
            IsSingle = true;
            Add(single);
        }
        /// <summary>
        /// Passing true with no items creates an empty single, which the System.Text.Json converter
        /// writes as null.
        /// </summary>
        public SingleOrList(bool isSingle)
        {
            IsSingle = isSingle;
        }
        public SingleOrList(bool isSingle, IEnumerable<T> collection) : base(collection)
        {
            IsSingle = isSingle;
        }

        public bool IsSingle { get; set; }

        public Type SingleType { get => typeof(T); }
    }

    public static class SingleOrList
    {
        public static SingleOrList<T> Single<T>(T single) => new SingleOrList<T>(single);
        public static SingleOrList<T> List<T>(IEnumerable<T> collection) => new SingleOrList<T>(false, collection);
    }
}
