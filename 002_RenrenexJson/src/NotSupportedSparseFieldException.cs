/*
 * An exception whose message names a resource type and a field that it lacks.
 */
using System;

namespace Renrenex.Json
{
    public class NotSupportedSparseFieldException : Exception
    {
        public NotSupportedSparseFieldException(string resourceType, string field)
            : base($"Resource type '{resourceType}' has no field '{field}'.")
        {
        }
    }
}
