using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{
	// share a similar set of logic as Newtonsoft
	// https://github.com/JamesNK/Newtonsoft.Json/blob/568a4e81b4741bf8d950b0806e81fa355e0c6168/Src/Newtonsoft.Json/Converters/ObjectConverter.cs
	public class MicrosoftObjectConverter : JsonConverter<object>
	{
		object ConvertJsonElement(JsonElement rootElement)
		{
			// https://docs.microsoft.com/en-us/dotnet/api/system.text.json.jsonvaluekind?view=netcore-3.1
			switch (rootElement.ValueKind)
			{
				case JsonValueKind.Number:
					return rootElement.GetDouble();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				case JsonValueKind.String:
					return rootElement.GetString();
				case JsonValueKind.Null:
				case JsonValueKind.Undefined:
					return null;
				case JsonValueKind.Object:
				case JsonValueKind.Array:
					return rootElement; // JsonElement does have helper methods for dealing with DateTime, Dictionary, List, etc.
				default:
					// not supported.
					throw new JsonException();
			}
		}
		public override object Read(
			ref Utf8JsonReader reader,
			Type typeToConvert,
			JsonSerializerOptions options)
		{
			switch (reader.TokenType)
			{
				// values
				case JsonTokenType.False:
				case JsonTokenType.True:
					return reader.GetBoolean();
				case JsonTokenType.Number:
					return reader.GetDouble();
				case JsonTokenType.String:
					return reader.GetString();

				// move reader to the start of the next row for Null value kinds
				case JsonTokenType.Null:
					reader.Read();
					return null;

				// anything else is dealt with via default handling of JsonElement
				default:
					var converter = options.GetConverter(typeof(JsonElement)) as JsonConverter<JsonElement>;
					if (converter == null)
						throw new JsonException();

					var element = converter.Read(ref reader, typeToConvert, options);

					return ConvertJsonElement(element);
			}
		}

		public override void Write(
			Utf8JsonWriter writer,
			object value,
			JsonSerializerOptions options)
			=> throw new InvalidOperationException("Directly writing object not supported");
	}
}
