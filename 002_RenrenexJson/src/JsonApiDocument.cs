/*
 * Models a top-level JSON:API document for Newtonsoft.Json, with meta, data, included and errors
 * members, each left out of the output when null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Renrenex.Json
{
    public class JsonApiDocument
    {
        public const string JSON_API_MIME_TYPE = "application/vnd.api+json";

        public static JsonApiDocument Empty 
        {
            // Every access returns a new document, so callers can change it freely; its Data is an
            // empty list with IsSingle false.
            get => new JsonApiDocument { Data = new SingleOrList<Resource>() };
        }

        [JsonProperty(PropertyName = "meta", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> Meta { get; set; }

        [JsonProperty(PropertyName = "data", NullValueHandling = NullValueHandling.Ignore)]
        public SingleOrList<Resource> Data { get; set; }

        [JsonProperty(PropertyName = "included", NullValueHandling = NullValueHandling.Ignore)]
        public List<Resource> Included { get; set; }

        [JsonProperty(PropertyName = "errors", NullValueHandling = NullValueHandling.Ignore)]
        public List<Error> Errors { get; set; }
    }
}
