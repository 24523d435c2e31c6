/*
 * Computes a 16-bit CRC over a byte array using a lookup table filled once in the static
 * constructor; GetCrc is an extension method on byte[].
 */
namespace TorveRel.Common
{
    internal static class Crc16
    {
        private const ushort polynomial = 0x8408;
        private const ushort initial = 0x6363;
        private static readonly ushort[] table = new ushort[256];

        /// <summary>
        /// Builds the reflected table. Each entry is the byte i run through eight LSB-first shift
        /// steps with 0x8408, which is the bit-reversed form of 0x1021.
        /// </summary>
        static Crc16()
        {
            ushort value;
            ushort temp;
            for (ushort i = 0; i < table.Length; ++i)
            {
                value = 0;
                temp = i;
                for (byte j = 0; j < 8; ++j)
                {
                    if (((value ^ temp) & 0x01) != 0)
                    {
                        value = (ushort)((value >> 1) ^ polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }
                    temp >>= 1;
                }
                table[i] = value;
            }
        }

        /// <summary>
        /// Starts from 0x6363 with no final XOR, so an empty array returns 0x6363. Each byte
        /// indexes the table with the low byte of crc XOR that byte.
        /// </summary>
        public static ushort GetCrc(this byte[] source)
        {
            var crc = initial;
            for (var i = 0; i < source.Length; ++i)
            {
                var index = (byte)(crc ^ source[i]);
                crc = (ushort)((crc >> 8) ^ table[index]);
            }
            return crc;
        }
    }
}
