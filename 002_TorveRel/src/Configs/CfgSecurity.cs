using TorveRel.Cards;

namespace TorveRel.Configs
{
    /// <summary>
    /// Security block stored as 27 bytes: data length, general block, key type, two reserved bytes,
    /// a 6-byte key, then a 16-byte key.
    /// </summary>
    public struct CfgSecurity
    {
        /// <summary>
        /// The security mode flags.
        /// </summary>
        public SecurityModeFlags securityMode;

        /// <summary>
        /// The type of authentication used for MIFARE credentials.
        /// </summary>
        public KeyType mifareAuthType;

        /// <summary>
        /// The sector of MIFARE Data or MASTER tag (0..15).
        /// </summary>
        public byte sector;

        /// <summary>
        /// The Data/Master Block (0..3).
        /// <para>Data blocks specifies which block is read from a Mifare tag in case of a valid sector. Master block specifies the block where Master authentication key is located.</para>
        /// </summary>
        public byte block;

        /// <summary>
        /// The length of the read data block.
        /// </summary>
        public byte readDataLen;

        /// <summary>
        /// The MIFARE authentication key of the Data block (short key, 6 bytes).
        /// </summary>
        public byte[]? shortKey;

        /// <summary>
        /// The long authentication key (16 bytes).
        /// </summary>
        public byte[]? longKey;

        /// <summary>
        /// Gets or sets the mifare general block from sector and block number.
        /// <para>Get block as sector * 4 + block. Set sector and block from block.</para>
        /// </summary>
        /// <value>
        /// The mifare general block.
        /// </value>
        public byte MifareGeneralBlock
        {
            get
            {
                uint sector = this.sector;
                uint block = this.block;
                // Derived block, as the summary says: for example sector 2 and block 1 give 2 * 4
                // + 1 = 9.
                return (byte)MifareUtil.GetRealBlock(sector, block);
            }

            // Setting splits a general block number back into the sector and block fields.
            set => MifareUtil.SetRealBlock(value, out sector, out block);
        }

        /// <summary>
        /// Load security config from bytes from start index
        /// </summary>
        /// <param name="bytes">The bytes to load from</param>
        /// <param name="readLen">Returned number of read bytes (always 27)</param>
        /// <returns>Loaded security config</returns>
        public static CfgSecurity FromBytes(in byte[] bytes, out int readLen)
        {
            return FromBytes(bytes, 0, out readLen);
        }

        /// <summary>
        /// Load security config from bytes from index from
        /// </summary>
        /// <param name="bytes">The bytes to load from</param>
        /// <param name="from">The start index to load from</param>
        /// <param name="readLen">Returned number of read bytes (always 27)</param>
        /// <returns>Loaded security config</returns>
        public static CfgSecurity FromBytes(in byte[] bytes, int from, out int readLen)
        {
            CfgSecurity cfg = default;
            int index = from;
            cfg.readDataLen = bytes[index++];
            // Goes through the property setter, so a single stored byte fills both the sector and
            // block fields.
            cfg.MifareGeneralBlock = bytes[index++];
            cfg.mifareAuthType = (KeyType)bytes[index++];
            // The two reserved bytes are skipped on read and written as 0 by ToBytes, keeping the
            // layout at 27 bytes.
            index += 2; // reserved
            cfg.shortKey = new byte[6];
            System.Array.Copy(bytes, index, cfg.shortKey, 0, 6);
            index += 6;
            cfg.longKey = new byte[16];
            System.Array.Copy(bytes, index, cfg.longKey, 0, 16);
            index += 16;

            readLen = index - from;
            return cfg;
        }

        /// <summary>
        /// Convert security config to byte at index
        /// </summary>
        /// <param name="data">The info bytes</param>
        /// <param name="cfg">The security config</param>
        /// <param name="startIndex">The start index</param>
        /// <returns>Number of configured bytes (always 27)</returns>
        public static int ToBytes(ref byte[] data, in CfgSecurity cfg, int startIndex)
        {
            int index = startIndex;
            data[index++] = cfg.readDataLen;
            data[index++] = cfg.MifareGeneralBlock;
            data[index++] = (byte)cfg.mifareAuthType;
            data[index++] = 0; // reserved
            data[index++] = 0; // reserved
            // Null keys are written as zeros; non-null keys must hold at least 6 and 16 bytes
            // respectively.
            System.Array.Copy(cfg.shortKey ?? new byte[6], 0, data, index, 6);
            index += 6;
            System.Array.Copy(cfg.longKey ?? new byte[16], 0, data, index, 16);
            index += 16;

            return index - startIndex;
        }
    }
}
