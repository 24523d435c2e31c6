using TorveRel.Wrapper;

namespace TorveRel.Configs
{
    /// <summary>
    /// Wiegand block: four profiles followed by four RGB colors of 3 bytes each, read and written
    /// in the same fixed order.
    /// </summary>
    public struct CfgWiegand
    {
        public const int profileCount = 4;

        /// <summary>
        /// The profiles parameters.
        /// </summary>
        public CfgWiegandProfile[] profiles;

        /// <summary>
        /// The rg wiegand color.
        /// <para>Wiegand reads specifies the illuminating RGB diodes color indicating successful reading.</para>
        /// </summary>
        public CfgColor rgColor;

        /// <summary>
        /// The wiegand red hw color.
        /// <para>Specifies the color value of the red hardware wire master 0 indicating waiting for Host.</para>
        /// </summary>
        public CfgColor rColor;

        /// <summary>
        /// The wiegand green hw color.
        /// <para>Specifies the color value of the green hardware wire master 1 indicating waiting for card.</para>
        /// </summary>
        public CfgColor gColor;

        /// <summary>
        /// The stand by color.
        /// <para>Specifies the color value of the RGB idle mode.</para>
        /// </summary>
        public CfgColor standByColor;

        /// <summary>
        /// Load Wiegand config from bytes from start index
        /// </summary>
        /// <param name="bytes">The bytes to load from</param>
        /// <param name="readLen">Returned number of read bytes</param>
        /// <returns>Loaded Wiegand config</returns>
        public static CfgWiegand FromBytes(in byte[] bytes, out int readLen)
        {
            return FromBytes(bytes, 0, out readLen);
        }

        /// <summary>
        /// Load Wiegand config from bytes from index from
        /// </summary>
        /// <param name="bytes">The bytes to load from</param>
        /// <param name="from">The start index to load from</param>
        /// <param name="readLen">Returned number of read bytes</param>
        /// <returns>Loaded Wiegand config</returns>
        public static CfgWiegand FromBytes(in byte[] bytes, int from, out int readLen)
        {
            CfgWiegand wiegand = default;
            int index = from;
            wiegand.profiles = new CfgWiegandProfile[profileCount];
            for (int i = 0; i < profileCount; i++)
            {
                // Each profile reports its own length, and the offset advances by that length, so
                // profile size changes need no change here.
                wiegand.profiles[i] = CfgWiegandProfile.FromBytes(bytes, index, out readLen);
                index += readLen;
            }

            // The 12 color bytes come after all the profiles: rg, red wire, green wire, then
            // standby, each as r, g, b.
            wiegand.rgColor = CfgColor.FromRgb(bytes[index], bytes[index + 1], bytes[index + 2]);
            index += 3;
            wiegand.rColor = CfgColor.FromRgb(bytes[index], bytes[index + 1], bytes[index + 2]);
            index += 3;
            wiegand.gColor = CfgColor.FromRgb(bytes[index], bytes[index + 1], bytes[index + 2]);
            index += 3;
            wiegand.standByColor = CfgColor.FromRgb(bytes[index], bytes[index + 1], bytes[index + 2]);
            index += 3;

            // Total length is the sum of the profile lengths plus 12.
            readLen = index - from;
            return wiegand;
        }

        /// <summary>
        /// Convert Wiegand config to byte at index
        /// </summary>
        /// <param name="data">The info bytes</param>
        /// <param name="cfg">The Wiegand config</param>
        /// <param name="startIndex">The start index</param>
        /// <returns>Number of configured bytes</returns>
        public static int ToBytes(ref byte[] data, in CfgWiegand cfg, int startIndex = 0)
        {
            int index = startIndex;
            for (int i = 0; i < profileCount; i++)
            {
                // profiles must contain at least profileCount entries; a default struct has a null
                // array and throws here.
                index += CfgWiegandProfile.ToBytes(ref data, cfg.profiles[i], index);
            }

            data[index++] = cfg.rgColor.r;
            data[index++] = cfg.rgColor.g;
            data[index++] = cfg.rgColor.b;
            data[index++] = cfg.rColor.r;
            data[index++] = cfg.rColor.g;
            data[index++] = cfg.rColor.b;
            data[index++] = cfg.gColor.r;
            data[index++] = cfg.gColor.g;
            data[index++] = cfg.gColor.b;
            data[index++] = cfg.standByColor.r;
            data[index++] = cfg.standByColor.g;
            data[index++] = cfg.standByColor.b;
            return index - startIndex;
        }
    }
}
