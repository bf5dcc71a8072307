/*
 * Builds the shared Newtonsoft configuration: a default set of converters with camel-case property
 * names and ignored reference loops, plus an application set that also adds the object-subset
 * converter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Renrenex.Json
{
    public static class NewtonsoftDefaultSettings
    {
        /// <summary>
        /// Each get builds a new settings object, so a caller can change it without affecting
        /// others.
        /// </summary>
        public static JsonSerializerSettings DefaultSerializerSettings
        {
            get
            {
                var settings = new JsonSerializerSettings();
                ApplyDefaultSettings(settings);
                return settings;
            }
        }

        public static JsonSerializerSettings ApplicationJsonSerializerSettings
        {
            get
            {
                var settings = new JsonSerializerSettings();
                ApplyDefaultSettings(settings);
                ApplyApplicationJsonSettings(settings);
                return settings;
            }
        }

        /// <summary>
        /// Both serializers are created once, when the class is first used, and shared afterwards.
        /// </summary>
        public static JsonSerializer DefaultJsonSerializer { get; } = JsonSerializer.Create(DefaultSerializerSettings);

        public static JsonSerializer ApplicationJsonSerializer { get; } = JsonSerializer.Create(ApplicationJsonSerializerSettings);

        public static void ApplyDefaultSettings(JsonSerializerSettings settings)
        {
            // Newtonsoft uses the first converter in the list whose CanConvert matches a type, so
            // list order decides which converter wins when several match.
            settings.Converters.Add(new AdaptedIsoDateTimeConverter());
            settings.Converters.Add(new NewtonsoftCaseInsensitiveStringEnumConverter());
            settings.Converters.Add(new SingleOrListConverter());
            settings.Converters.Add(new RowVersionConverter());
            settings.Converters.Add(new DecimalConverter());
            // Ignore skips a property that would point back to an object already being written
            // instead of throwing.
            settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
        }

        public static void ApplyApplicationJsonSettings(JsonSerializerSettings settings)
        {
            ApplyDefaultSettings(settings);
            settings.Converters.Add(new ApplicationJsonObjectSubsetConverter());
        }

        public static void DisableFormatting(JsonSerializer serializer)
        {
            serializer.Formatting = Formatting.None;
        }
    }
}
