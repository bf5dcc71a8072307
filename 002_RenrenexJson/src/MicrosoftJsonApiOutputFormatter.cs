/*
 * Writes MVC action results as JSON:API documents when the negotiated content type starts with the
 * JSON:API media type. Settings come from the request's service provider, or from defaults when
 * none is registered. Configured document metadata is merged into the request's metadata, and each
 * entry is emitted as an X- response header. The result object is then converted to a
 * JsonApiDocument and serialized with the shared options.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Renrenex.Json
{
	public class MicrosoftJsonApiOutputFormatter : OutputFormatter
	{
		public MicrosoftJsonApiOutputFormatter() : base()
			=> SupportedMediaTypes.Add("application/vnd.api+json");

		public override bool CanWriteResult(OutputFormatterCanWriteContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			return context.ContentType.ToString().StartsWith("application/vnd.api+json");
		}

		public override async Task WriteResponseBodyAsync(OutputFormatterWriteContext context)
		{
			var defaultSettings = context.HttpContext.RequestServices.GetService(typeof(JsonApiSettings)) as JsonApiSettings ?? new JsonApiSettings();
			// Copies three serialization fields into a new settings object, which is then passed
			// to the document conversion.
			JsonApiSerializationSettings serializationSettings = new JsonApiSerializationSettings
			{
				DocumentMetaData = defaultSettings.SerializationSettings.DocumentMetaData,
				ThrowsErrorOnMissingId = defaultSettings.SerializationSettings.ThrowsErrorOnMissingId,
				ThrowsErrorOnMissingResourceAttribute = defaultSettings.SerializationSettings.ThrowsErrorOnMissingResourceAttribute
			};

			if (context == null)
				throw new ArgumentNullException(nameof(context));

			var httpContext = context.HttpContext;
			var response = httpContext.Response;

			response.ContentType = "application/vnd.api+json";

			var metadata = MetadataHelper.GetMetadata(context.HttpContext);
			// Configured entries fill only keys missing from the request metadata, so values
			// already present win.
			if (serializationSettings.DocumentMetaData?.Any() == true)
				foreach (var metaDataToAdd in serializationSettings.DocumentMetaData)
					if (!metadata.ContainsKey(metaDataToAdd.Key))
						metadata.Add(metaDataToAdd.Key, metaDataToAdd.Value);

			// add meta data as headers
			if (metadata != null && metadata.Any())
				foreach (var kv in metadata)
					response.Headers.Add($"X-{kv.Key}", kv.Value?.ToString());

			// to document and serialize
			var document = context.Object.ToJsonApiDocument(metadata, serializationSettings);
			await JsonSerializer.SerializeAsync(response.Body, document, typeof(JsonApiDocument), MicrosoftJsonApiOptions.Options);
		}
	}
}
