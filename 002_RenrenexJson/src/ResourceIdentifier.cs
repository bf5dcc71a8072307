/*
 * Models the id and type pair that JSON:API relationships use to point at a resource, with either
 * member omitted when it is null.
 */
using System;
using Newtonsoft.Json;

namespace Renrenex.Json
{
    public class ResourceIdentifier : IResourceIdentifier
    {
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }
    }
}
