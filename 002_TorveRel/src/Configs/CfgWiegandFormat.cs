namespace TorveRel.Configs
{
    /// <summary>
    /// Four bytes: the type byte, then three bytes that each pack the HF setting in bit 0 and the
    /// LF setting from bit 1 upward.
    /// </summary>
    public struct CfgWiegandFormat
    {
        /// <summary>
        /// The type.
        /// <para>Format type defines the protocol in which that card UIDs are read. It can be defined as either: Standard 26 bit, 26 bit multiple site code, 34 bit without padding, 34 bit with padding or 37 bit.</para>
        /// </summary>
        public byte type;

        /// <summary>
        /// The byte order of high frequency type card UIDs.
        /// </summary>
        public byte hfOrder;

        /// <summary>
        /// The byte order of low frequency type card UIDs.
        /// </summary>
        public byte lfOrder;

        /// <summary>
        /// The high frequency type card UIDs padding <see cref="byte"/> padding settings.
        /// <para>Padding allows to define whether to append zeros to the card UID.</para>
        /// </summary>
        public byte hfPadding;

        /// <summary>
        /// The low frequency type card UIDs padding <see cref="byte"/> padding settings.
        /// <para>Padding allows to define whether to append zeros to the card UID.</para>
        /// </summary>
        public byte lfPadding;

        /// <summary>
        /// The high frequency type card UIDs trimming <see cref="byte"/> trimming settings.
        /// <para>Trimming setting allows to define whether the trailing NUL bytes should be removed for MIFARE and Cipurse cards which have UID of variable length.</para>
        /// </summary>
        public byte hfTrimming;

        /// <summary>
        /// The low frequency type card UIDs trimming <see cref="byte"/> trimming settings.
        /// <para>Trimming setting allows to define whether the trailing NUL bytes should be removed for MIFARE and Cipurse cards which have UID of variable length.</para>
        /// </summary>
        public byte lfTrimming;

        public static CfgWiegandFormat FromBytes(in byte[] bytes, out int readLen)
        {
            return FromBytes(bytes, 0, out readLen);
        }

        public static CfgWiegandFormat FromBytes(in byte[] bytes, int from, out int readLen)
        {
            CfgWiegandFormat cfg = default;
            int index = from;
            cfg.type = bytes[index++];
            cfg.hfOrder = (byte)(bytes[index] & 0b01);
            // LF takes every bit above bit 0, not just bit 1; for example 0b11 gives HF 1 and LF
            // 1.
            cfg.lfOrder = (byte)(bytes[index++] >> 1);
            cfg.hfPadding = (byte)(bytes[index] & 0b01);
            cfg.lfPadding = (byte)(bytes[index++] >> 1);
            cfg.hfTrimming = (byte)(bytes[index] & 0b01);
            cfg.lfTrimming = (byte)(bytes[index++] >> 1);

            readLen = index - from;
            return cfg;
        }

        public static int ToBytes(ref byte[] data, in CfgWiegandFormat cfg, int startIndex)
        {
            int index = startIndex;
            data[index++] = cfg.type;
            // Mirrors FromBytes; the LF value should be 0 or 1 so that it stays within one byte
            // after the shift.
            data[index++] = (byte)((cfg.lfOrder << 1) | cfg.hfOrder);
            data[index++] = (byte)((cfg.lfPadding << 1) | cfg.hfPadding);
            data[index++] = (byte)((cfg.lfTrimming << 1) | cfg.hfTrimming);

            return index - startIndex;
        }
    }
}
