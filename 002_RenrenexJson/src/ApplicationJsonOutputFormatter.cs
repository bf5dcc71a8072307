/*
 * Writes MVC action results as application/json with the shared application serializer, after
 * first copying per-request metadata into X- response headers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Newtonsoft.Json;

namespace Renrenex.Json
{
    public class ApplicationJsonOutputFormatter : OutputFormatter
    {
        public const string ApplicationJsonMimeType = "application/json";

        /// <summary>
        /// A single static instance from NewtonsoftDefaultSettings, shared by every formatter
        /// instance and every request.
        /// </summary>
        private readonly JsonSerializer _serializer = NewtonsoftDefaultSettings.ApplicationJsonSerializer;

        public ApplicationJsonOutputFormatter()
        {
            SupportedMediaTypes.Add(ApplicationJsonMimeType);
        }

        public override bool CanWriteResult(OutputFormatterCanWriteContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));

            // Accepts results with no chosen content type or one starting with application/json,
            // which also admits values such as application/json; charset=utf-8.
            return context.ContentType == null || context.ContentType.ToString().StartsWith(ApplicationJsonMimeType);
        }

        public override async Task WriteResponseBodyAsync(OutputFormatterWriteContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));

            var response = context.HttpContext.Response;

            response.ContentType = ApplicationJsonMimeType;

            // Add metadata to the response headers.
            var metadata = MetadataHelper.GetMetadata(context.HttpContext);
            // Headers are added before any body bytes are written, since they cannot change once
            // the body starts; a key such as Total becomes the header X-Total, and Add throws if
            // that header already exists.
            if (metadata?.Any() == true)
            {
                foreach (var kv in metadata)
                {
                    response.Headers.Add("X-" + kv.Key, kv.Value?.ToString());
                }
            }

            using (var writer = context.WriterFactory(response.Body, Encoding.UTF8))
            {
                // The JSON is built in memory first, so only asynchronous writes reach the body.
                using (var buffer = new StringWriter())
                using (var jsonWriter = new JsonTextWriter(buffer))
                {
                    _serializer.Serialize(jsonWriter, context.Object);
                    jsonWriter.Flush();
                    await writer.WriteAsync(buffer.ToString());
                    await writer.FlushAsync();
                }
            }
        }
    }
}
