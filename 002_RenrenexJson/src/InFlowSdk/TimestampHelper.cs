using System;

namespace Renrenex.inFlow.Sdk
{
    /// <summary>
    /// A database timestamp as text: "0x" and sixteen hex digits, the eight bytes most significant
    /// first, the form RowVersion.ToString writes.
    /// </summary>
    public static class TimestampHelper
    {
        public static byte[] FromTimestampString(string timestamp)
        {
            if (string.IsNullOrEmpty(timestamp)) return null;
            var hex = timestamp.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? timestamp.Substring(2) : timestamp;
            return Convert.FromHexString(hex.PadLeft(16, '0'));
        }
    }
}
