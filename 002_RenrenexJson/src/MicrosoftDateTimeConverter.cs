using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{
	public class MicrosoftDateTimeConverter : JsonConverter<DateTime>
	{
		public override DateTime Read(
			ref Utf8JsonReader reader,
			Type typeToConvert,
			JsonSerializerOptions options)
		{
			try
			{
				return reader.GetDateTime();
			}
			catch (FormatException ex)
			{
				throw new JsonException($"JSON value '{reader.GetString()}' could not be converted to DateTime", ex);
			}
		}

		public override void Write(
			Utf8JsonWriter writer,
			DateTime value,
			JsonSerializerOptions options)
		{
			// use Utc as separators '+' and '-' are illegal path name characters
			writer.WriteStringValue(value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value); // write value in UTC as is.
		}
	}
}
