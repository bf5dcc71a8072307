/*
 * Attribute that carries a resource type name plus two flags, both of which default to false.
 */
using System;

namespace Renrenex.Json
{
    public class ResourceAttribute : Attribute
    {
        public string ResourceType { get; set; }

        public bool SkipCodegen { get; set; } = false;

        public bool UnusedOnMobile { get; set; } = false;
    }
}
