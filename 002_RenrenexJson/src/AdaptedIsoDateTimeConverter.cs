/*
 * Extends Newtonsoft.Json's ISO date converter so that DateTime values are written with an
 * Unspecified kind treated as UTC, and with a fixed format when none is configured. Other values,
 * such as DateTimeOffset, go to the base converter.
 */
using System;
using Newtonsoft.Json;

namespace Renrenex.Json
{
    /// <summary>
    /// A converter that retains this library's historic DateTime serialisation behaviour.
    /// </summary>
    public class AdaptedIsoDateTimeConverter : Newtonsoft.Json.Converters.IsoDateTimeConverter
    {
        // Do not modify this value.
        const string DefaultDateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK";

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Dates must be normalised into UTC / Zulu.
            if (value is DateTime dateTime)
            {
                // If the date is 'Unspecified', assume UTC.
                if (dateTime.Kind == DateTimeKind.Unspecified)
                {
                    // Without this step, an Unspecified value would be written with no offset
                    // suffix, because the K specifier prints nothing for that kind.
                    dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
                }

                // Local times keep their own offset unless AdjustToUniversal is set; for example,
                // a local time at UTC+2 is written ending in +02:00.
                if (this.DateTimeStyles.HasFlag(System.Globalization.DateTimeStyles.AdjustToUniversal))
                {
                    dateTime = dateTime.ToUniversalTime();
                }

                // Format it to a string with the appropriate format.
                string dateString = string.IsNullOrEmpty(this.DateTimeFormat) ? DefaultDateTimeFormat : this.DateTimeFormat;
                // The uppercase F specifiers drop trailing zeros, so whole seconds print with no
                // fraction, and K prints Z for UTC values; the converter's Culture is used for
                // formatting.
                writer.WriteValue(dateTime.ToString(dateString, this.Culture));
            }
            else
            {
                base.WriteJson(writer, value, serializer);
            }
        }
    }
}
