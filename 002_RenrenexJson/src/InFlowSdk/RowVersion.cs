/*
 * Wraps a row version as an unsigned 64-bit number, made from a number or from timestamp text and
 * written back as "0x" plus sixteen hex digits. Equality and hashing use only the number.
 */
using System;
using System.Buffers.Binary;

namespace Renrenex.inFlow.Sdk
{
    /// <summary>
    /// A row's concurrency token: an eight-byte counter, written in the string form of
    /// TimestampHelper.
    /// </summary>
    public class RowVersion
    {
        public RowVersion(ulong value)
        {
            IntValue = value;
        }

        /// <summary>
        /// The bytes are read most significant first, so "0x102" is padded to sixteen digits and
        /// gives 258.
        /// </summary>
        public RowVersion(string timestamp) : this(BinaryPrimitives.ReadUInt64BigEndian(TimestampHelper.FromTimestampString(timestamp)))
        {
        }

        /// <summary>
        /// Null or empty text gives null, because the string constructor cannot read a timestamp
        /// with no bytes.
        /// </summary>
        public static RowVersion Create(string timestamp) => string.IsNullOrEmpty(timestamp) ? null : new RowVersion(timestamp);

        public ulong IntValue { get; }

        public override bool Equals(object obj) => obj is RowVersion other && other.IntValue == IntValue;

        public override int GetHashCode() => IntValue.GetHashCode();

        public override string ToString()
        {
            var bytes = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(bytes, IntValue);
            // ToHexString writes uppercase, so 258 becomes "0x0000000000000102".
            return "0x" + Convert.ToHexString(bytes);
        }
    }
}
