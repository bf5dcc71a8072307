/*
 * Stand-in for the Strilanc.Value package, which no registry here serves: only the optional value
 * type Maybe<T> that Renrenex.Json calls. A default Maybe<T> holds no value; new Maybe<T>(v)
 * holds v.
 */
using System;

namespace Strilanc.Value
{
    public readonly struct Maybe<T>
    {
        private readonly T _value;

        public Maybe(T value)
        {
            _value = value;
            HasValue = true;
        }

        public bool HasValue { get; }

        public T Value => HasValue ? _value : throw new InvalidOperationException("No value");
    }
}
