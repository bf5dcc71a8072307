/*
 * Reads and writes DateTimeOffset values as JSON strings through the reader's and writer's
 * built-in DateTimeOffset handling; a FormatException on read becomes a JsonException that quotes
 * the offending text.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{
	public class MicrosoftDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
	{
		public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			try
			{
				return reader.GetDateTimeOffset();
			}
			catch (FormatException ex)
			{
				throw new JsonException($"JSON value '{reader.GetString()}' could not be converted to DateTimeOffset", ex);
			}
		}

		public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
		{
			writer.WriteStringValue(value);// write value in UTC as is.
		}
	}
}
