using System;

namespace Renrenex.inFlow.Sdk
{
    /// <summary>
    /// A database timestamp as text: "0x" and sixteen hex digits, the eight bytes most significant
    /// first, the form RowVersion.ToString writes. Text without "0x" is read as base64, the form
    /// both serializers write byte arrays in.
    /// </summary>
    public static class TimestampHelper
    {
        public static byte[] FromTimestampString(string timestamp)
        {
            if (string.IsNullOrEmpty(timestamp)) return null;
            if (!timestamp.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Convert.FromBase64String(timestamp);
            return Convert.FromHexString(timestamp.Substring(2).PadLeft(16, '0'));
        }
    }
}
