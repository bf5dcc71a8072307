/*
 * Turns an ASP.NET Core request body with the JSON:API media type into the action's model. The
 * body is first deserialized as a JsonApiDocument with the shared options, and its meta entries
 * are copied onto the request as X- headers. Depending on the model type, the document itself, its
 * resource list, its first resource or an object converted from it is returned. A JsonException at
 * either stage surfaces as a JsonErrorException carrying a 400 status.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Renrenex.Json
{
	public class MicrosoftJsonApiInputFormatter : InputFormatter
	{
		public MicrosoftJsonApiInputFormatter() : base()
			=> SupportedMediaTypes.Add("application/vnd.api+json");

		public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
		{
			if (context == null) throw new ArgumentNullException(nameof(context));

			var targetType = context.ModelType;
			var request = context.HttpContext.Request;

			// A body declared empty yields the default for value-type models (for example 0 for
			// int) and null for anything else, without reading the stream.
			if (request.ContentLength == 0)
			{
				if (targetType.GetTypeInfo().IsValueType)
					return await InputFormatterResult.SuccessAsync(Activator.CreateInstance(context.ModelType));
				return await InputFormatterResult.SuccessAsync(null);
			}

			// parse the request body according to JSON:API serialized structure
			JsonApiDocument document;
			try
			{
				
				document = await JsonSerializer.DeserializeAsync<JsonApiDocument>(
					context.HttpContext.Request.Body,
					MicrosoftJsonApiOptions.Options);
			}
			catch (JsonException ex)
			{
				// if deserialization, returned a JSON error response
				throw new JsonErrorException(new Error
				{
					Id = "malformed-request-json",
					Title = "Malformed Request JSON",
					Detail = ex.Message,
					Status = StatusCodes.Status400BadRequest
				});
			}

			if (document == null) return await InputFormatterResult.SuccessAsync(null);

			// Meta may be null; each entry becomes a header such as X-total for the key total, and
			// a null value is passed on as null.
			foreach (var kv in document.Meta ?? new Dictionary<string, object>())
				context.HttpContext.Request.Headers.Append($"X-{kv.Key}", kv.Value?.ToString());

			if (targetType == typeof(JsonApiDocument)) return await InputFormatterResult.SuccessAsync(document);
			if (targetType == typeof(List<Resource>)) return await InputFormatterResult.SuccessAsync(document.Data);
			if (targetType == typeof(Resource)) return await InputFormatterResult.SuccessAsync(document.Data.FirstOrDefault());

			try
			{
				return await InputFormatterResult.SuccessAsync(document.ToObject(targetType));
			}
			catch (JsonException ex)
			{
				// if deserialization, returned a JSON error response
				throw new JsonErrorException(new Error
				{
					Id = "malformed-request-json-body",
					Title = "Malformed Request JSON Body",
					Detail = ex.Message,
					Status = StatusCodes.Status400BadRequest
				});
			}
		}
	}
}
