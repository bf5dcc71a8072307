/*
 * Models one JSON:API error object. Orleans copies it between grains using the numbered Id slots,
 * and Newtonsoft.Json writes it with null members left out.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Orleans;

namespace Renrenex.Json
{
    [Serializable]
    [GenerateSerializer, Alias("RenrenexError")]
    public class Error
    {
        /// <summary>
        /// Orleans matches members by these Id numbers, so existing numbers must stay fixed for
        /// stored or in-flight data to keep matching.
        /// </summary>
        [Id(0), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// Status is a non-nullable int, so the null-ignore setting never drops it, and 0 is
        /// written when it is unset.
        /// </summary>
        [Id(1), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int Status { get; set; }

        [Id(2), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Title { get; set; }

        [Id(3), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Detail { get; set; }

        [Id(4), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Source { get; set; }

        [Id(5), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> Meta { get; set; } = null;
    }
}
