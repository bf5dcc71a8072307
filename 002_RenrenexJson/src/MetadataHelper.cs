/*
 * Keeps a per-request metadata dictionary in HttpContext.Items, which
 * ApplicationJsonOutputFormatter turns into X- response headers.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace Renrenex.Json
{
    public class MetadataHelper
    {
        private const string META_KEY = "Meta";

        /// <summary>
        /// The dictionary is created on first use; setting the same key again overwrites the
        /// earlier value.
        /// </summary>
        public static void AddMetadata(HttpContext context, string key, string value)
        {
            if (!context.Items.ContainsKey(META_KEY))
            {
                context.Items[META_KEY] = new Dictionary<string, object>();
            }

            ((Dictionary<string, object>) context.Items[META_KEY])[key] = value;
        }

        /// <summary>
        /// With no metadata stored, a new empty dictionary is returned that is not kept, so adding
        /// to it changes nothing for the request.
        /// </summary>
        public static Dictionary<string, object> GetMetadata(HttpContext context)
        {
            return context.Items.ContainsKey(META_KEY)
                ? (Dictionary<string, object>) context.Items[META_KEY]
                : new Dictionary<string, object>();
        }
    }
}
