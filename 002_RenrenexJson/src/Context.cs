/*
 * Holds the configuration, the route values and the request URI for one request, and derives from
 * that URI a base address with the path, query and fragment cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace Renrenex.Json
{
    public class Context
    {
        public Context(JsonApiSettings configuration, Dictionary<string, object> routeData, Uri requestUri)
        {
            Configuration = configuration;
            RouteData = routeData;
            RequestUri = requestUri;
        }

        public JsonApiSettings Configuration { get; }

        public Dictionary<string, object> RouteData { get; }

        public Uri RequestUri { get; }

        public string BaseUri
        {
            get
            {
                // Remove any query/relative infos from the URI
                UriBuilder uriBuilder = new UriBuilder(RequestUri);
                uriBuilder.Path = null;
                uriBuilder.Query = null;
                uriBuilder.Fragment = null;

                return uriBuilder.Uri.ToString();
            }
        }
    }
}
