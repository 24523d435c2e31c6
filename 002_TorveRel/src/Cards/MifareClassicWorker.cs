/*
 * Reads and writes single MIFARE Classic blocks while obeying the access conditions in each sector
 * trailer. MifareUtil maps sector/block pairs to flat block numbers, with four-block sectors below
 * 32 and sixteen-block sectors from 32 on. Reads and writes both authenticate with key A, decode
 * the trailer's access bits per block group, refuse forbidden operations and switch to key B where
 * required. A write first installs the caller's key if the sector still opens with the default key
 * A, and reads the block back afterwards.
 */
using System;
using Serilog;

namespace TorveRel.Cards;

internal struct MifareMeta
{
    public byte block;
    public byte sector;
    public byte[] key;
    public byte[] data;

    /// <summary>
    /// Gives the flat block number, truncated to a byte. The largest, sector 39 block 15, is 128 +
    /// 7 × 16 + 15 = 255, so it still fits. The setter splits a flat number back into sector and
    /// block.
    /// </summary>
    public byte MifareGeneralBlock
    {
        get
        {
            var sector = (uint)this.sector;
            var block = (uint)this.block;
            return (byte)MifareUtil.GetRealBlock(in sector, in block);
        }
        set
        {
            MifareUtil.SetRealBlock((uint)(byte)value, out sector, out block);
        }
    }
}

internal static class MifareUtil
{
    private static readonly uint SectorBoundary = 32;
    private static readonly uint BlockCountBeforeBoundary = 4;
    private static readonly uint BlockCountAfterBoundary = 16;
    /// <summary>
    /// Sectors 0 to 31 hold 4 blocks each and use flat blocks 0 to 127, so the 16-block sectors
    /// start at 128.
    /// </summary>
    private static readonly uint BlockBoundary = SectorBoundary * BlockCountBeforeBoundary;

    /// <summary>
    /// Inverse of GetRealBlock: 9 gives sector 2, block 1, and 130 gives 130 − 128 = 2, so sector
    /// 32, block 2.
    /// </summary>
    public static void SetRealBlock(uint generalBlock, out byte sector, out byte block)
    {
        if (generalBlock < BlockBoundary)
        {
            sector = (byte)(generalBlock >> 2);
            block = (byte)(generalBlock & 3);
        }
        else
        {
            generalBlock -= (byte)(BlockBoundary);
            sector = (byte)(SectorBoundary + generalBlock / BlockCountAfterBoundary);
            block = (byte)(generalBlock % BlockCountAfterBoundary);
        }
    }

    /// <summary>
    /// Sector 5, block 1 gives 21, and sector 33, block 4 gives 128 + 16 + 4 = 148. The block value
    /// is not range-checked.
    /// </summary>
    public static uint GetRealBlock(in uint sector, in uint block)
    {
        if (sector < SectorBoundary)
        {
            return sector * BlockCountBeforeBoundary + block;
        }

        return BlockBoundary + (sector - SectorBoundary) * BlockCountAfterBoundary + block;
    }

    /// <summary>
    /// The last block of a sector is its trailer: block 3 below sector 32, block 15 from there on.
    /// </summary>
    public static uint GetTrailerBlock(uint sector)
    {
        var blockCount = sector < SectorBoundary ? BlockCountBeforeBoundary : BlockCountAfterBoundary;
        return GetRealBlock(in sector, blockCount - 1);
    }
}

internal class MifareClassicWorker : CardWorker
{
    public MifareClassicWorker(byte[] uid) : base(uid)
    {
    }
    
    protected override Status WriteDataInternal(object param)
    {
        MifareMeta mifareMeta;
        if (param is MifareMeta)
        {
            mifareMeta = (MifareMeta)param;
        }
        else
        {
            _log.Warning("mifare classic: write data failed: The metadata type is not valid.");
            throw new ArgumentException(Properties.Resources.InvalidCardMetadataType);
        }

        var status = Status.Ok;
        var dataBlock = new byte[16];

        // A sector that still opens with the default key A gets the caller's key installed first,
        // so WriteData below can authenticate with it.
        if (CheckDefaultKey(mifareMeta.MifareGeneralBlock))
        {
            status = WriteNewKeys(in mifareMeta);
        }

        if (status == Status.Ok)
        {
            status = WriteData(in mifareMeta);
        }

        if (status == Status.Ok)
        {
            // Reads the block back after writing, so a failed read is reported through the status.
            status = Wrapper.Commands.MifareReadBlock(mifareMeta.MifareGeneralBlock, ref dataBlock);
            if (status != Status.Ok)
            {
                _log.Warning("mifare classic: write data failed: Failed to read data.");
            }
        }

        if (status == Status.Ok)
        {
            mifareMeta.data = dataBlock;
        }

        return status;
    }

    protected override Status ReadDataInternal(ref object param)
    {
        MifareMeta mifareMeta;
        if (param is MifareMeta)
        {
            mifareMeta = (MifareMeta)param;
        }
        else
        {
            _log.Warning("mifare classic: read data failed: The metadata type is not valid.");
            throw new ArgumentException(Properties.Resources.InvalidCardMetadataType);
        }
            
        byte[]? accessBytes = null;
        var dataBlock = new byte[16];

        // Key A must open the sector even when key B turns out to be needed, because the trailer
        // read in GetAccessBytes comes after it.
        var status = Wrapper.Commands.MifareAuthClassic(mifareMeta.MifareGeneralBlock, KeyType.MfrKeyA, in mifareMeta.key);
        if (status != Status.Ok)
        {
            _log.Warning("mifare classic: read data failed: Failed to log in to the block.");
            throw new ReaderException(ReaderErrors.BlockAuthFailed);
        }

        if (status == Status.Ok)
        {
            status = GetAccessBytes(in mifareMeta, out accessBytes);
        }

        if (status != Status.Ok)
        {
            _log.Warning("mifare classic: read data failed: Failed to read access rights.");
            throw new ReaderException(ReaderErrors.GetAccessFailed);
        }

        // 0b111 for the block's group means there is no read access at all.
        var idx = GetAccessByteIdx(mifareMeta.sector, mifareMeta.block);
        if (0b111 == accessBytes[idx])
        {
            _log.Warning("mifare classic: read data failed: No read access rights.");
            throw new ReaderException(ReaderErrors.ReadAccessWrongError);
        }

        // For 0b101 and 0b011 the same key is tried as key B. If that fails while the trailer bits
        // are 000, 001 or 010, the key B error is thrown. Any other failure falls through to the
        // invalid-key error.
        if (0b101 == accessBytes[idx] || 0b011 == accessBytes[idx])
        {
            status = Wrapper.Commands.MifareAuthClassic(mifareMeta.MifareGeneralBlock, KeyType.MfrKeyB, in mifareMeta.key);
            if (status != Status.Ok)
            {
                if (accessBytes[3] == 0x00 || 0b010 == accessBytes[3] || 0b001 == accessBytes[3])
                {
                    _log.Warning("mifare classic: read data failed: Unable to authenticate with key B. The key is readable.");
                    throw new ReaderException(ReaderErrors.KeyBAccessWrong);
                }
            }
        }

        if (status != Status.Ok)
        {
            _log.Warning("mifare classic: read data failed: Invalid authorization key.");
            throw new ReaderException(ReaderErrors.InvalidAuthKey);
        }

        if (status == Status.Ok)
        {
            status = Wrapper.Commands.MifareReadBlock(mifareMeta.MifareGeneralBlock, ref dataBlock);
            if (status != Status.Ok)
            {
                _log.Warning("mifare classic: read data failed: Failed to read data.");
            }
        }

        if (status == Status.Ok)
        {
            mifareMeta.data = dataBlock;
        }

        param = (object)mifareMeta;
        return status;
    }

    /// <summary>
    /// On failure it reconnects to the card by its UID before returning false, so the commands that
    /// follow start from a fresh connection.
    /// </summary>
    private bool CheckDefaultKey(byte genblk)
    {
        var status = Wrapper.Commands.MifareAuthClassic(genblk, KeyType.MfrKeyA, in Constants.MifareDefaultKey);
        if (status != Status.Ok)
        {
            Wrapper.Commands.CardConnect(out _, Uid);
        }

        return status == Status.Ok;
    }

    /// <summary>
    /// Rewrites the trailer with the caller's key as both key A and key B around four fixed bytes
    /// at offsets 6 to 9, so the key needs at least 6 bytes. Trailer bits 010, 101, 110 and 111
    /// throw, while 011 and 100 need key B, still the default, before the write.
    /// </summary>
    private Status WriteNewKeys(in MifareMeta mifareMeta)
    {
        if (Constants.MifareDefaultKey == mifareMeta.key)
        {
            _log.Warning("mifare classic: write new keys failed: User key is equal with default.");
            return Status.Ok;
        }

        var status = GetAccessBytes(in mifareMeta, out var accessBytes);
        if (status != Status.Ok)
        {
            _log.Warning("mifare classic: write new keys failed: Failed to read access rights.");
            throw new ReaderException(ReaderErrors.GetAccessFailed);
        }

        if (0b010 == accessBytes[3] || 0b101 == accessBytes[3] || 0b110 == accessBytes[3] || 0b111 == accessBytes[3])
        {
            _log.Warning("mifare classic: write new keys failed: No write access rights.");
            throw new ReaderException(ReaderErrors.WriteAccessWrongError);
        }

        if (0b011 == accessBytes[3] || 0b100 == accessBytes[3])
        {
            status = Wrapper.Commands.MifareAuthClassic(mifareMeta.MifareGeneralBlock, KeyType.MfrKeyB, in Constants.MifareDefaultKey);
            if (status != Status.Ok)
            {
                _log.Warning("mifare classic: write new keys failed: Failed to log in to the block.");
                throw new ReaderException(ReaderErrors.BlockAuthFailed);
            }
        }

        var keyBuf = new byte[16];
        Array.Copy(mifareMeta.key, 0, keyBuf, 0, 6);
        Array.Copy(new byte[] { 255, 7, 128, 105 }, 0, keyBuf, 6, 4);
        Array.Copy(mifareMeta.key, 0, keyBuf, 10, 6);

        status = Wrapper.Commands.MifareWriteBlock(MifareUtil.GetTrailerBlock(mifareMeta.sector), in keyBuf);
        if (status != Status.Ok)
        {
            _log.Warning("mifare classic: write new keys failed: Failed to write new keys.");
        }

        return status;
    }

    /// <summary>
    /// Works like the read gate but for writes: group values 001, 010, 101 and 111 forbid writing,
    /// and 011, 100 and 110 need key B. That leaves 000 as the only value that writes with key A
    /// alone.
    /// </summary>
    private Status WriteData(in MifareMeta mifareMeta)
    {
        byte[]? accessBytes = null;

        var status = Wrapper.Commands.MifareAuthClassic(mifareMeta.MifareGeneralBlock, KeyType.MfrKeyA, in mifareMeta.key);
        if (status != Status.Ok)
        {
            _log.Warning("mifare classic: write data failed: Failed to log in to the block.");
            throw new ReaderException(ReaderErrors.BlockAuthFailed);
        }

        if (status == Status.Ok)
        {
            status = GetAccessBytes(in mifareMeta, out accessBytes);
        }

        if (status != Status.Ok)
        {
            _log.Warning("mifare classic: write data failed: Failed to read access rights.");
            throw new ReaderException(ReaderErrors.GetAccessFailed);
        }

        var idx = GetAccessByteIdx(mifareMeta.sector, mifareMeta.block);
        if (0b001 == accessBytes[idx] || 0b010 == accessBytes[idx] || 0b101 == accessBytes[idx] ||
            0b111 == accessBytes[idx])
        {
            _log.Warning("mifare classic: write data failed: No write access rights.");
            throw new ReaderException(ReaderErrors.WriteAccessWrongError);
        }

        if (0b011 == accessBytes[idx] || 0b100 == accessBytes[idx] || 0b110 == accessBytes[idx])
        {
            status = Wrapper.Commands.MifareAuthClassic(mifareMeta.MifareGeneralBlock, KeyType.MfrKeyB, in mifareMeta.key);
            if (status != Status.Ok)
            {
                if (accessBytes[3] == 0x00 || 0b010 == accessBytes[3] || 0b001 == accessBytes[3])
                {
                    _log.Warning("mifare classic: write data failed: Unable to authenticate with key B. The key is readable.");
                    throw new ReaderException(ReaderErrors.KeyBAccessWrong);
                }
            }
        }

        if (status != Status.Ok)
        {
            _log.Warning("mifare classic: write data failed: Invalid authorization key.");
            throw new ReaderException(ReaderErrors.InvalidAuthKey);
        }

        if (status == Status.Ok)
        {
            status = Wrapper.Commands.MifareWriteBlock(mifareMeta.MifareGeneralBlock, in mifareMeta.data);
        }

        if (status != Status.Ok)
        {
            _log.Warning("mifare classic: write data failed: Failed to write data.");
        }

        return status;
    }

    /// <summary>
    /// Builds one three-bit value per group, with indexes 0 to 2 for data and 3 for the trailer.
    /// Bits 0 to 3 of accessBits come from the high nibble of trailer byte 7, and bits 4 to 11 from
    /// byte 8. The loop deals bit i to entry i mod 4 and shifts earlier bits up, so the byte 7 bit
    /// ends highest. For example, byte 7 = 0x10 and byte 8 = 0x00 give accessBits 1 and entry 0 =
    /// 0b100.
    /// </summary>
    private Status GetAccessBytes(in MifareMeta mifareMeta, out byte[]? accessBytes)
    {
        var buffer = new byte[16];
        var status = Wrapper.Commands.MifareReadBlock(MifareUtil.GetTrailerBlock(mifareMeta.sector), ref buffer);
        if (status != Status.Ok)
        {
            accessBytes = null;
            return status;
        }

        accessBytes = new byte[4];
        var accessBits = ((uint)(buffer[8] << 4)) | ((uint)(buffer[7] >> 4));
        for (var i = 0; i < 12; i++)
        {
            accessBytes[i & 3] <<= 1;
            if (accessBits % 2 == 1)
            {
                accessBytes[i & 3] |= 0x01;
            }
            accessBits >>= 1;
        }
        return Status.Ok;
    }

    /// <summary>
    /// Below sector 32 each block has its own entry. Above that, blocks group by five: blocks 0–4
    /// map to 0, 5–9 to 1, 10–14 to 2, and the trailer, block 15, to 3.
    /// </summary>
    private int GetAccessByteIdx(byte sec, byte blk)
    {
        return (sec > 31) ? blk / 5 : blk;
    }

    private static readonly ILogger _log = Serilog.Log.ForContext<MifareClassicWorker>();

}
