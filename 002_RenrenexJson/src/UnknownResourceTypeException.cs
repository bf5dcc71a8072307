using System;

namespace Renrenex.Json
{
    /// <summary>
    /// A resource type that has no resource attribute, or that a document names without a known
    /// CLR type.
    /// </summary>
    public class UnknownResourceTypeException : Exception
    {
        public UnknownResourceTypeException() : base("Unknown resource type.")
        {
        }
    }
}
