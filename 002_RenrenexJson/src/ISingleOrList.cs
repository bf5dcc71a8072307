/*
 * An untyped IList with a settable IsSingle flag and a SingleType.
 */
using System;
using System.Collections;

namespace Renrenex.Json
{
    public interface ISingleOrList : IList
    {
        bool IsSingle { get; set; }
        Type SingleType { get; }
    }
}
