/*
 * Writes decimal and nullable decimal values as JSON strings in invariant format, so 1234.50m
 * becomes "1234.50", keeping its scale and using a dot separator whatever the server culture.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Renrenex.Json
{
    public class DecimalConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(decimal) || objectType == typeof(decimal?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((decimal) value).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// With CanRead false, the serializer reads decimals itself and never calls ReadJson.
        /// </summary>
        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            => throw new NotSupportedException();
    }
}
