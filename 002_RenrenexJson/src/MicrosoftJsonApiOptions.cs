/*
 * Builds the System.Text.Json options used for JSON:API bodies: camel-case names, numbers readable
 * from strings, and this package's converters. Options builds one instance on first access and
 * reuses it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrenex.Json
{
	public static class MicrosoftJsonApiOptions
	{
		static JsonSerializerOptions _options;
		public static JsonSerializerOptions Options => _options ?? (_options = CreateNewOptions());

		/// <summary>
		/// Passing false leaves out only the enum converter factory; every other converter is
		/// always registered.
		/// </summary>
		public static JsonSerializerOptions CreateNewOptions(bool writeEnumAsString = true)
		{
			var options = new JsonSerializerOptions
			{
				PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
				// this only relates to serializing incoming string values as numbers
				NumberHandling = JsonNumberHandling.AllowReadingFromString
			};

			options.Converters.Add(new MicrosoftDateTimeConverter());
			options.Converters.Add(new MicrosoftDateTimeOffsetConverter());
			options.Converters.Add(new MicrosoftSingleOrListConverterFactory());

			// writing as string is already enabled by default for enums
			if (writeEnumAsString)
			{
				options.Converters.Add(new RenrenexEnumConverterFactory());
			}

			options.Converters.Add(new MicrosoftRowVersionConverter());
			options.Converters.Add(new MicrosoftDecimalConverter());
			// Converters are tried in list order, so any earlier converter that also accepts a
			// type takes it before JsonObjectSubsetConverter.
			options.Converters.Add(new JsonObjectSubsetConverter());

			return options;
		}
	}
}
