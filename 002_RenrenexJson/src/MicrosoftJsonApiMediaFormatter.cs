/*
 * Gives System.Net.Http.Formatting pipelines the same JSON:API reading as the ASP.NET Core input
 * formatter, and writes only JsonApiDocument values. Reading deserializes a JsonApiDocument and
 * returns it, its resource list, its first resource or an object converted from it, depending on
 * the requested type. Writing merges the configured document metadata into the document's Meta
 * before serializing with the shared options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Renrenex.Json
{
	public class MicrosoftJsonApiMediaFormatter : MediaTypeFormatter
	{
		/// <summary>
		/// UTF-8 without a byte-order mark, and it throws on invalid bytes rather than substituting
		/// them.
		/// </summary>
		static readonly UTF8Encoding Encoding = new UTF8Encoding(false, true);
		readonly JsonApiSettings _settings;
		public JsonApiSerializationSettings SerializationSettings => _settings.SerializationSettings;

		/// <summary>
		/// Every type is accepted in both directions, yet writing still throws at runtime for any
		/// value that is not a JsonApiDocument.
		/// </summary>
		public override bool CanReadType(Type type) => true;
		public override bool CanWriteType(Type type) => true;

		public MicrosoftJsonApiMediaFormatter(JsonApiSettings settings) : base()
		{
			_settings = settings;
			SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/vnd.api+json"));
			SupportedEncodings.Add(Encoding);
		}

		public override async Task<object> ReadFromStreamAsync(Type type, Stream readStream, HttpContent content, IFormatterLogger formatterLogger, CancellationToken cancellationToken)
		{
			var document = await JsonSerializer.DeserializeAsync<JsonApiDocument>(readStream, MicrosoftJsonApiOptions.Options, cancellationToken);

			// if deserialized goodly
			if (document == null) return null;
			if (type == typeof(JsonApiDocument)) return document;
			if (type == typeof(List<Resource>)) return document.Data;
			if (type == typeof(Resource)) return document.Data.FirstOrDefault();
			return document.ToObject(type);
		}

		public override async Task WriteToStreamAsync(Type type, object value, Stream writeStream, HttpContent content, TransportContext transportContext, CancellationToken cancellationToken)
		{
			var document = value as JsonApiDocument;
			if (document == null) throw new InvalidOperationException("Must use JsonApiDocument for JsonApiMediaFormatter");

			// Configured entries are added only for keys the document lacks, so the document's own
			// meta wins; Meta is created if null and changed in place.
			if (_settings.SerializationSettings.DocumentMetaData?.Any() == true)
			{
				if (document.Meta == null)
					document.Meta = new Dictionary<string, object>();
				foreach (var metaDataToAdd in _settings.SerializationSettings.DocumentMetaData)
					if (!document.Meta.ContainsKey(metaDataToAdd.Key))
						document.Meta.Add(metaDataToAdd.Key, metaDataToAdd.Value);
			}

			await JsonSerializer.SerializeAsync(writeStream, document, MicrosoftJsonApiOptions.Options);
		}
	}
}
