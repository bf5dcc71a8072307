/*
 * Groups the deserialization and serialization options, each pre-initialized so a new
 * JsonApiSettings works without further setup.
 */
namespace Renrenex.Json
{
    public class JsonApiSettings
    {
        public JsonApiDeserializationSettings DeserializationSettings { get; set; } = new JsonApiDeserializationSettings();
        public JsonApiSerializationSettings SerializationSettings { get; set; } = new JsonApiSerializationSettings();
    }

    public class JsonApiDeserializationSettings
    {
        public ITypeConverter TypeConverter { get; set; } = new MicrosoftJsonTypeConverter();
        public UnknownResourceTypeHandling UnknownResourceHandling { get; set; } = UnknownResourceTypeHandling.Ignore;
    }
    public class JsonApiSerializationSettings
    {
        /// <summary>
        /// When true, SerializeSubset throws for a null or empty id. Otherwise the resource's Id is
        /// left null.
        /// </summary>
        public bool ThrowsErrorOnMissingId { get; set; } = true;
        public bool ThrowsErrorOnMissingResourceAttribute { get; set; } = true;

        /// <summary>
        /// Null by default. Its entries are copied into document Meta only for keys not already
        /// present.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> DocumentMetaData { get; set; }
    }

}
