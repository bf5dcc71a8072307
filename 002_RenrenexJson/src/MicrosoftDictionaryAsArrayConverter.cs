using System;
using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{
	public class MicrosoftDictionaryAsArrayConverter : JsonConverter<IDictionary>
	{
		public override IDictionary Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			Type typeOfKey = typeof(object), typeOfValue = typeof(object);
			IDictionary dictionary;
			if (typeToConvert.IsGenericType)
			{
				typeOfKey = typeToConvert.GetGenericArguments()[0];
				typeOfValue = typeToConvert.GetGenericArguments()[1];
				var typeOfDictionary = typeof(System.Collections.Generic.Dictionary<,>).MakeGenericType(typeOfKey, typeOfValue);
				dictionary = (IDictionary)Activator.CreateInstance(typeOfDictionary);
			}
			else
				// non-generic dictionaries cannot be typed other than as IDictionary,
				// so the requested type is created as is and its keys and values are read as objects.
				// this should really be a last resort. The ability to get element types is
				// a limitation of .NET for non-generic collections.
				dictionary = (IDictionary)Activator.CreateInstance(typeToConvert);

			if (reader.TokenType == JsonTokenType.Null)
				return null;

			if (reader.TokenType != JsonTokenType.StartArray)
				throw new JsonException();

			while (reader.Read())
			{
				if (reader.TokenType == JsonTokenType.EndArray)
					return dictionary;

				if (reader.TokenType != JsonTokenType.StartArray)
					throw new JsonException();

				// we read-ahead such that key & value are read in one loop iteration
				// we therefore need to read to position the tokenreader for each value in sequence
				// and read again to position to the start of the next key/value set. The read-ahead
				// also subsequently requires us to check if the reader ends and break out of the while.
				// This means we need a bunch more 'read' checks than say using a recursive method
				// for each individual key and value, but it allows us to be more performant and not
				// have to use recursive methods which have their own issues; bringing this closer to
				// a state-machine based approach with OOTB interfaces.
				reader.Read();
				var key = JsonSerializer.Deserialize(ref reader, typeOfKey, options);

				reader.Read();
				var value = JsonSerializer.Deserialize(ref reader, typeOfValue, options);

				dictionary.Add(key, value);

				reader.Read();
				if (reader.TokenType != JsonTokenType.EndArray)
					throw new JsonException();
			}

			throw new JsonException();
		}

		public override void Write(Utf8JsonWriter writer, IDictionary value, JsonSerializerOptions options)
		{
			writer.WriteStartArray();
			var enumerator = value.GetEnumerator();
			while (enumerator.MoveNext())
			{
				writer.WriteStartArray();
				JsonSerializer.Serialize(writer, enumerator.Key, options);
				JsonSerializer.Serialize(writer, enumerator.Value, options);
				writer.WriteEndArray();
			}
			writer.WriteEndArray();
		}

		public override bool CanConvert(Type objectType) => typeof(IDictionary).IsAssignableFrom(objectType);
	}
}
