/*
 * Stores and reads an encrypted configuration image on a MIFARE Plus card through AES key slots.
 * Writing builds a buffer from a generated public key and two encrypted sections. It then makes
 * sure slots 0x4001 to 0x4009 accept the password's key hash and fills fourteen data blocks.
 * Reading authenticates with slot 0x4001, gathers three blocks per sector over a sector range,
 * decrypts them and hands back the bytes after the config header through the ref parameter. The
 * shared encryptable must get its password before its key hash or cipher is used.
 */
using System;
using System.Linq;
using Util;

namespace TorveRel.Cards;

/// <summary>
/// Used in both directions: reads take the sector range and pwd, while writes take pwd and at least
/// 144 bytes in data.
/// </summary>
internal struct MasterCardMifareMeta
{
    public uint startSector;
    public uint endSector;
    public string pwd;
    public byte[] data;
}

internal class MasterCardWorker : CardWorker
{
    private const int BlockSize = 16;
    private const int ConfigSize = 160;

    private static readonly byte[] WiegandConfigHeader = new byte[] { 0x43, 0x4F, 0x4E, 0x46, 0x49, 0x47, 0x00, 0x00 }; // CONFIG 00 00
    private static readonly byte[] WiegandElroliaHeader = new byte[]
    {
        0x45, 0x4E, 0x54, 0x45, 0x52, 0x43, 0x41, 0x4D,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00 // ELROLIA 00 00 00 00 00 00
    };
    /// <summary>
    /// Targets for WriteBlocks, skipping 0 and the trailers 3, 7, 11 and 15; the 14 blocks take 224
    /// bytes of the write buffer.
    /// </summary>
    private static readonly byte[] CfgBlockNums = { 1, 2, 4, 5, 6, 8, 9, 10, 12, 13, 14, 16, 17, 18 };

    private readonly Encryptable encryptable = new Encryptable();

    public MasterCardWorker(byte[] uid) : base(uid)
    {
    }

    protected override Status ReadDataInternal(ref object param)
    {
        MasterCardMifareMeta mfMeta;
        if (param is MasterCardMifareMeta)
        {
            mfMeta = (MasterCardMifareMeta)param;
        }
        else
        {
            throw new ArgumentException(Properties.Resources.InvalidCardMetadataType);
        }

        var bufNum = 0;
        var dataBuf = new byte[BlockSize];
        // Each sector adds 48 bytes, so at most five sectors (240 bytes) fit; a sixth makes
        // Array.Copy throw.
        var rawData = new byte[256];

        encryptable.Password = mfMeta.pwd;
        var mfAuthKey = 0x4001u;
        var status = Wrapper.Commands.MifarePlusAuthAes(mfAuthKey, encryptable.KeyHash);
        if (status != Status.Ok)
        {
            var str = Properties.Resources.ResourceManager.GetString(ReaderErrors.MasterCardAuthError.ToString()) + $" 0x{mfAuthKey:X}";
            throw new ReaderException(ReaderErrors.MasterCardAuthError, str);
        }

        for (var i = mfMeta.startSector; i <= mfMeta.endSector; i++)
        {
            // Only the first three blocks of each sector are read, which skips the trailer; sector
            // 1 gives general blocks 4, 5 and 6.
            for (uint j = 0; j < 3; j++)
            {
                var blk = MifareUtil.GetRealBlock(in i, in j);
                status = Wrapper.Commands.MifareReadBlock(blk, ref dataBuf);
                if (status != Status.Ok)
                {
                    var str = $"{Properties.Resources.ResourceManager.GetString(ReaderErrors.MasterCardReadDataError.ToString())} 0x{blk:X}";
                    throw new ReaderException(ReaderErrors.MasterCardReadDataError, str);
                }
                Array.Copy(dataBuf, 0, rawData, bufNum, BlockSize);
                bufNum += BlockSize;
            }
        }

        var decryptData = encryptable.Decrypt(in rawData, bufNum);
        var iConfigIndex = CheckConfigHeader(decryptData);

        // Zero means the header was not found. The struct was copied out of param, so it is boxed
        // back into param for the caller.
        if (iConfigIndex > 0)
        {
            mfMeta.data = new byte[decryptData.Length - iConfigIndex];
            Array.Copy(decryptData, iConfigIndex, mfMeta.data, 0, decryptData.Length - iConfigIndex);
            param = (object)mfMeta;
        }
        else
        {
            throw new ReaderException(ReaderErrors.MasterCardConfigError, Properties.Resources.ResourceManager.GetString(ReaderErrors.MasterCardConfigError.ToString()));
        }

        return status;
    }

    protected override Status WriteDataInternal(object param)
    {
        MasterCardMifareMeta mfMeta;
        if (param is MasterCardMifareMeta)
        {
            mfMeta = (MasterCardMifareMeta)param;
        }
        else
        {
            throw new ArgumentException(Properties.Resources.InvalidCardMetadataType);
        }

        var keys = new byte[24];
        var publicKeyFlatBuf = new byte[25];

        var configBuf = new byte[ConfigSize];
        ushort configBufIndex = 0;

        var toWrite = new byte[256]; //belső írási buffer
        ushort toWriteIndex = 0;

        // Only the first 16 of the 24 key bytes are used, as the key for the first encrypted
        // section.
        Wrapper.Commands.GenerateMcKey(ref keys, ref publicKeyFlatBuf);
        encryptable.Password = mfMeta.pwd;

        //Write pubic key and crypt
        Array.Copy(publicKeyFlatBuf, toWrite, 25);
        // The 25-byte public key is padded to two full blocks, leaving bytes 25 to 31 zero.
        toWriteIndex += 2 * BlockSize;

        //Write Entecam header
        Array.Copy(WiegandElroliaHeader, configBuf, WiegandElroliaHeader.Length);
        configBufIndex += (ushort)WiegandElroliaHeader.Length;

        //Write Elrolia header CRC
        var CRC = TorveRel.Common.Crc16.GetCrc(encryptable.KeyHash);
        // The CRC is stored low byte first at offsets 14 and 15, right after the 14-byte header.
        configBuf[configBufIndex++] = (byte)(CRC & 0xFF);
        configBuf[configBufIndex++] = (byte)(CRC >> 8);
        //Write Elrolia header public key
        Array.Copy(encryptable.KeyHash, 0, configBuf, configBufIndex, encryptable.KeyHash.Length);
        configBufIndex += (ushort)encryptable.KeyHash.Length;

        var encryptedEncterCam = encryptable.Encrypt(configBuf, configBufIndex, keys.Take(BlockSize).ToArray());

        //write encrypted Elrolia header
        Array.Copy(encryptedEncterCam, 0, toWrite, toWriteIndex, encryptedEncterCam.Length);
        toWriteIndex += (ushort)encryptedEncterCam.Length;

        //Write header CONFIG config 
        configBufIndex = 0;
        Array.Copy(WiegandConfigHeader, 0 , configBuf, configBufIndex, WiegandConfigHeader.Length);
        // Bytes 8 to 13 are not rewritten here, so they keep the zeros left by the earlier header
        // at the same offsets.
        configBufIndex += 14; //CONFIG + reserved + lenget bytes
        
        //Write cfg data CRC
        Array.Copy(BitConverter.GetBytes(TorveRel.Common.Crc16.GetCrc(mfMeta.data)), 0, configBuf, configBufIndex, sizeof(ushort));
        configBufIndex += 2;
        
        //write cfg datas
        Array.Copy(mfMeta.data, 0, configBuf, configBufIndex, ConfigSize - BlockSize);
        configBufIndex += ConfigSize - BlockSize;

        encryptedEncterCam = encryptable.Encrypt(configBuf, configBufIndex);

        Array.Copy(encryptedEncterCam, 0, toWrite, toWriteIndex, encryptedEncterCam.Length);
        toWriteIndex += (ushort)encryptedEncterCam.Length;

        // Runs before the block writes so that every slot accepts the password hash first.
        WriteKeys();
        WriteBlocks(toWrite);
        return Status.Ok;
    }
    
    /// <summary>
    /// Checks only sector 0, block 2, which is byte offset 32; a match returns 48, the start of the
    /// next block, and a miss returns 0.
    /// </summary>
    private int CheckConfigHeader(in byte[] buffer)
    {
        var blockOffset = 0;
        uint sector = 0;
        uint block = 2;
        blockOffset = (int)MifareUtil.GetRealBlock(in sector, in block) * BlockSize;
        if (ArrayExt.cmp<byte>(buffer, blockOffset, WiegandConfigHeader, WiegandConfigHeader.Length))
        {
            return blockOffset + BlockSize;
        }
        return 0;
    }

    /// <summary>
    /// Visits each odd slot from 0x4001 to 0x4009. A slot that already accepts the password hash is
    /// left alone. Otherwise the default key must open it, the hash is written in, and a second
    /// authentication with the hash confirms the change. Every failure throws with the slot number.
    /// </summary>
    private void WriteKeys()
    {
        for (uint i = 1; i <  10; i = i + 2)
        {
            var keysPos = 0x4000u + i;
            var keyPos = keysPos; //4001,4003,4005,4007,4009
            var status = Wrapper.Commands.MifarePlusAuthAes(keyPos, encryptable.KeyHash);
            if (status != Status.Ok)
            {
                status = Wrapper.Commands.MifarePlusAuthAes(keysPos, Constants.MasterCardDefaultKey);
                if (status != Status.Ok)
                {
                    var str = $"{Properties.Resources.ResourceManager.GetString(ReaderErrors.MasterCardAuthError.ToString())} 0x{keysPos:X}";
                    throw new ReaderException(ReaderErrors.MasterCardAuthError, str);
                }

                Wrapper.Commands.MifareWriteBlock(keysPos, encryptable.KeyHash);
                status = Wrapper.Commands.MifarePlusAuthAes(keysPos, encryptable.KeyHash);

                if (status != Status.Ok)
                {
                    var str = $"{Properties.Resources.ResourceManager.GetString(ReaderErrors.MasterCardWriteDataError.ToString())} 0x{keysPos:X}";
                    throw new ReaderException(ReaderErrors.MasterCardWriteDataError, str);
                }
            }
        }
    }

    /// <summary>
    /// Stops with an exception at the first failed write, and blocks written before it stay
    /// written.
    /// </summary>
    private void WriteBlocks(in byte[] bufferToWrite)
    {
        var rawDataBufIdx = 0;
        var n = BlockSize;
        var sb = new byte[n];
        for (var i = 0; i < CfgBlockNums.Length; i++)
        {
            Array.Copy(bufferToWrite, rawDataBufIdx, sb, 0, n);
            rawDataBufIdx += n;
            var status = Wrapper.Commands.MifareWriteBlock(CfgBlockNums[i], sb);
            if (status != Status.Ok)
            {
                var str = $"{Properties.Resources.ResourceManager.GetString(ReaderErrors.MasterCardWriteDataError.ToString())} 0x{CfgBlockNums[i]:X}";
                throw new ReaderException(ReaderErrors.MasterCardWriteDataError, str);
            }
        }
    }
}
