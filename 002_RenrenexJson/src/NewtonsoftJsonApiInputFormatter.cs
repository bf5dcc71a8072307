/*
 * Reads request bodies sent as application/vnd.api+json into a JsonApiDocument using the default
 * settings. Depending on the parameter type, it hands the action the document, its resources, or
 * an object built from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;

namespace Renrenex.Json
{
    public class NewtonsoftJsonApiInputFormatter : InputFormatter
    {
        public NewtonsoftJsonApiInputFormatter()
        {
            SupportedMediaTypes.Add("application/vnd.api+json");
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            var targetType = context.ModelType;

            var request = context.HttpContext.Request;
            // Only a declared length of zero counts as empty: value types then get their default,
            // such as 0 for int, and other types get null; a missing length still reads the body.
            if (request.ContentLength == 0)
            {
                if (targetType.GetTypeInfo().IsValueType) return await InputFormatterResult.SuccessAsync(Activator.CreateInstance(context.ModelType));
                return await InputFormatterResult.SuccessAsync(null);
            }

            using (var reader = new StreamReader(context.HttpContext.Request.Body))
            {
                var json = await reader.ReadToEndAsync();
                var doc = JsonConvert.DeserializeObject<JsonApiDocument>(json, NewtonsoftDefaultSettings.DefaultSerializerSettings);
                // A body of JSON null gives null, as an empty body does.
                if (doc == null) return await InputFormatterResult.SuccessAsync(null);

                if (targetType == typeof(JsonApiDocument)) return await InputFormatterResult.SuccessAsync(doc);

                // List<Resource> receives Data as it is, and Resource receives its first entry, or
                // null when there is none.
                if (targetType == typeof(List<Resource>)) return await InputFormatterResult.SuccessAsync(doc.Data);

                if (targetType == typeof(Resource)) return await InputFormatterResult.SuccessAsync(doc.Data.FirstOrDefault());

                // Any other type is produced by the document's own ToObject.
                return await InputFormatterResult.SuccessAsync(doc.ToObject(targetType));
            }
        }
    }
}
