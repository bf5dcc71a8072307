using System;
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{
	/// <summary>
	/// http://stackoverflow.com/a/26252456/3600
	/// Serializes very-large and very-small numbers to not use scientific notation
	/// Output as string to signify that this was a very-large number of very-small number
	/// </summary>
	public class MicrosoftDecimalConverter : JsonConverter<decimal>
	{
		public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			if (reader.TokenType == JsonTokenType.String)
			{
				var memory = reader.HasValueSequence ? (ReadOnlySpan<byte>)reader.ValueSequence.ToArray() : reader.ValueSpan;
				if (Utf8Parser.TryParse(memory, out decimal value, out int bytesConsumed) &&
					memory.Length == bytesConsumed)
					return value;
				else
					throw new FormatException($"Error parsing decimal '{reader.GetString()}' from JSON");
			}

			// Handle for attribute
			else if (reader.TokenType == JsonTokenType.StartObject)
			{
				// Start parsing rest of attribute
				var rv = default(decimal);
				while (reader.Read())
				{
					// Is this the end of the attribute?
					if (reader.TokenType == JsonTokenType.EndObject)
						return rv;

					// Otherwise, keep looking for a string property called value    
					else if (reader.TokenType == JsonTokenType.PropertyName && reader.GetString() == "value")
					{
						// Get "value" property value
						reader.Read();
						rv = (reader.TokenType == JsonTokenType.String) ?
							decimal.Parse(reader.GetString(), CultureInfo.InvariantCulture) :
							reader.GetDecimal();
					}
					// Handle "sign" property 
					else if (reader.TokenType == JsonTokenType.PropertyName)
						reader.Read();
				}
				throw new FormatException("Unexpected end of BigNumber object");
			}

			// Default handling
			return reader.GetDecimal();
		}

		public override void Write(
			Utf8JsonWriter writer,
			decimal value,
			JsonSerializerOptions options)
			=> writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
	}
}
