/*
 * Converts between hexadecimal text and byte arrays, returning null for null input and for empty
 * text.
 */
namespace Util
{
    using System;
    using System.Linq;

    public static class Converters
    {
        public static byte[] StringToByteArray(string hex)
        {
            if (hex != null && 0 < hex.Length) {
                // Parses each two-character pair at even offsets, so "0aFF" gives {0x0A, 0xFF}.
                return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
            }
            return null;
        }
        public static string ByteArrayToString(byte[] array)
        {
            if (array != null) {
                // BitConverter joins uppercase pairs with hyphens, which are removed.
                return BitConverter.ToString(array).Replace("-", "");
            }
            return null;
        }
    }
}
