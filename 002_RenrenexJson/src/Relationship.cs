/*
 * Models a JSON:API relationship object: data holds one or many resource identifiers, meta holds
 * string values, and null members are omitted.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renrenex.Json
{
    public class Relationship
    {
        [JsonProperty(PropertyName = "data", NullValueHandling = NullValueHandling.Ignore)]
        public SingleOrList<ResourceIdentifier> Data { get; set; }

        [JsonProperty(PropertyName = "meta", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Meta { get; set; }
    }
}
