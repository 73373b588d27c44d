using System;

namespace Common
{
    /// <summary>
    /// Byte access for hardware payloads; byte 0 is the least significant (little-endian).
    /// </summary>
    public static class ByteExtensions
    {
        public static byte GetByte(this int value, int index)
        {
            return (byte)(value >> (8 * index));
        }

        public static byte GetByte(this ushort value, int index)
        {
            return (byte)(value >> (8 * index));
        }

        /// <summary>
        /// All four bytes, least significant first.
        /// </summary>
        public static byte[] GetBytes(this int value)
        {
            return new[] { value.GetByte(0), value.GetByte(1), value.GetByte(2), value.GetByte(3) };
        }

        /// <summary>
        /// Hex pairs separated by dashes, e.g. "01-A0-FF".
        /// </summary>
        public static string ToHexString(this byte[] data)
        {
            return BitConverter.ToString(data);
        }
    }
}
