/*
 * Models a JSON:API resource object for Newtonsoft.Json. Id and type identify the resource, while
 * attributes, relationships and meta carry its content, and null members are left out.
 */
using System;
using System.Collections.Generic;
using Renrenex.LanguageExtensions;
using Newtonsoft.Json;

namespace Renrenex.Json
{
    public class Resource : IResourceIdentifier
    {
        /// <summary>
        /// Because a null Id is ignored, a resource without an id is written with no id member at
        /// all.
        /// </summary>
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        /// <summary>
        /// Attribute values are typed as object, so the JSON shape of each value follows its
        /// runtime type when it is serialized.
        /// </summary>
        [JsonProperty(PropertyName = "attributes", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> Attributes { get; set; }

        [JsonProperty(PropertyName = "relationships", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, Relationship> Relationships { get; set; }

        [JsonProperty(PropertyName = "meta", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> Meta { get; set; }
    }
}
