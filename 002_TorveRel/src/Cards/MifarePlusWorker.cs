/*
 * Reads and writes one block of a MIFARE Plus card with AES authentication, bringing the card up
 * to security level 3 before writing. WriteDataInternal probes the level and walks SL0, SL1 and
 * SL3 in that order within one call. HandleSl0 personalizes data and keys and commits, HandleSl1
 * authenticates with the key HandleSl0 stored at 0x9003 and reconnects, and WriteSl3 does the
 * authenticated write. Reads and writes both decode the sector trailer's access bits through
 * GetAccessBytes and GetAccessByteIdx to decide whether key A suffices, key B is needed or access
 * is refused. Most failures throw ReaderException after a log entry.
 */
using System;
using TorveRel.Properties;
using TorveRel.Wrapper;
using Serilog;
using Util;
using static TorveRel.Wrapper.Commands;
using static TorveRel.Wrapper.Constants;


namespace TorveRel.Cards
{
    internal class MifarePlusWorker : CardWorker
    {
        private static readonly ILogger _log = Log.ForContext<MifarePlusWorker>();

        public MifarePlusWorker(byte[] uid) : base(uid)
        { }

        /// <summary>
        /// Each level handler, on success, advances st to the next level so the following if picks
        /// it up. For example, a card detected at Sl0 runs HandleSl0, HandleSl1 and WriteSl3 in
        /// turn. A handler that returns a non-Ok status skips every later stage.
        /// </summary>
        protected override Status WriteDataInternal(object param)
        {
            MifareMeta mifareMeta;
            // Anything other than a MifareMeta is rejected with ArgumentException before any card
            // command is sent.
            if (param is MifareMeta meta)
            {
                mifareMeta = meta;
            }
            else
            {
                _log.Warning("mifare plus: write data failed: " +
                                "The metadata type is not valid");
                throw new ArgumentException(Resources.InvalidCardMetadataType);
            }
            var status = Status.Ok;
            var st = DetectMifarePlusState();
            if (MifarePlusStates.Sl0 == st)
            {
                _log.Debug("mifare plus: write data: SL0 state detected");
                status = HandleSl0(in mifareMeta);
                if (Status.Ok == status)
                {
                    st = MifarePlusStates.Sl1;
                }
            }
            if (Status.Ok == status && MifarePlusStates.Sl1 == st)
            {
                _log.Debug("mifare plus: write data: SL1 state detected");
                status = HandleSl1(in mifareMeta);
                if (Status.Ok == status)
                {
                    st = MifarePlusStates.Sl3;
                }
            }
            if (Status.Ok == status && MifarePlusStates.Sl3 == st)
            {
                _log.Debug("mifare plus: write data: SL3 state detected");
                status = WriteSl3(ref mifareMeta);
            }
            if (Status.Ok == status && MifarePlusStates.Undefined == st)
            {
                _log.Warning("mifare plus: write data failed: " +
                                "The state of mifare plus is UNDEFINED");
                throw new ReaderException(ReaderErrors.ChipError);
            }
            if (Status.Ok == status)
            {
                _log.Debug("mifare plus: write data success");
            }
            else
            {
                _log.Debug("mifare plus: write data failed: " +
                                "Failed to write data to the card");
            }
            return status;
        }

        /// <summary>
        /// Authenticates with key A of the target block, then reads the sector trailer's access
        /// value for that block. A value of 7 refuses reading, 3 and 5 require switching to key B,
        /// and other values read under key A.
        /// </summary>
        protected override Status ReadDataInternal(ref object param)
        {
            MifareMeta mifareMeta;
            if (param is MifareMeta meta)
            {
                mifareMeta = meta;
            }
            else
            {
                _log.Warning("mifare plus: read data failed: " +
                                "The metadata type is not valid");
                throw new ArgumentException(Resources.InvalidCardMetadataType);
            }
            byte[] accessBytes = null;
            byte[] data = null;
            // A key A failure throws at once, so the steps below run only on an authenticated
            // session.
            var status = MifarePlusAuthAes(
                MifarePlusKeyNumber(mifareMeta.MifareGeneralBlock,
                                    KeyType.MfrKeyA),
                mifareMeta.key);

            if (Status.Ok != status)
            {
                _log.Warning("mifare plus: read data failed: " +
                                "Invalid authorization key");
                throw new ReaderException(ReaderErrors.InvalidAuthKey);
            }
            if (Status.Ok == status)
            {
                status = GetAccessBytes(in mifareMeta, out accessBytes);
            }
            if (Status.Ok != status)
            {
                _log.Warning("mifare plus: read data failed: " +
                                "Failed to read access rights.");
                throw new ReaderException(ReaderErrors.GetAccessFailed);
            }
            // For example, sector 5, block 2 uses accessBytes[2], and sector 35, block 7 uses
            // accessBytes[1].
            var byteIdx = GetAccessByteIdx(
                mifareMeta.sector, mifareMeta.block);
            if (7 == accessBytes[byteIdx])
            {
                _log.Warning("mifare plus: read data failed: " +
                                "No read access rights.");
                throw new ReaderException(ReaderErrors.ReadAccessWrongError);
            }
            if (5 == accessBytes[byteIdx] || 3 == accessBytes[byteIdx])
            {
                status = MifarePlusAuthAes(
                    MifarePlusKeyNumber(mifareMeta.MifareGeneralBlock,
                                        KeyType.MfrKeyB),
                    mifareMeta.key);
                // accessBytes[3] is the trailer's own access value. For 0, 1 and 2 a failed key B
                // login is reported as KeyBAccessWrong, and any other value falls through to
                // InvalidAuthKey below.
                if (Status.Ok != status)
                {
                    if (0 == accessBytes[3] ||
                        2 == accessBytes[3] ||
                        1 == accessBytes[3])
                    {
                        _log.Warning("mifare plus: read data failed: " +
                                        "Unable to authenticate with key B. " +
                                        "The key is readable.");
                        throw new ReaderException(
                            ReaderErrors.KeyBAccessWrong);
                    }
                }
            }
            if (Status.Ok != status)
            {
                _log.Warning("mifare plus: read data failed: " +
                                "Invalid authorization key");
                throw new ReaderException(ReaderErrors.InvalidAuthKey);
            }
            // data starts as null and is assigned to mifareMeta only when the read succeeds.
            status = MifareReadBlock(mifareMeta.MifareGeneralBlock, ref data);
            if (Status.Ok == status)
            {
                mifareMeta.data = data;
            }
            else
            {
                _log.Debug("mifare plus: read data failed: " +
                                "Failed to read data from the card");
            }
            // Written back so the caller of ReadData sees the block data.
            param = mifareMeta;
            return status;
        }

        /// <summary>
        /// Sends a personalization write to 0x9090 with the default key and classifies the card by
        /// the answer. MfrPlusInvalidBlockNumber means Sl0, MfrPlusConditionsNotSatisfied means
        /// Sl3, and any other result, success included, means Sl1, so Undefined is never returned.
        /// </summary>
        private MifarePlusStates DetectMifarePlusState()
        {
            var state = MifarePlusStates.Undefined;
            var status = MifarePlusWritePerso(
                0x9090,
                Constants.MifareDefaultKey);

            if (Status.MfrPlusInvalidBlockNumber == status)
            {
                state = MifarePlusStates.Sl0;
            }
            else if (Status.MfrPlusConditionsNotSatisfied == status)
            {
                state = MifarePlusStates.Sl3;
            }
            else
            {
                state = MifarePlusStates.Sl1;
            }
            return state;
        }

        /// <summary>
        /// Stores the block data, then the user key at the block's key A and key B numbers and at
        /// 0x9000, 0x9001 and 0x9003, stopping at the first failure, and then commits. Any failure
        /// up to and including the commit throws BasicInitializationError. After a successful
        /// commit the card must answer a reconnect, with one retry, or
        /// NoResponseAfterBasicInitialization is thrown.
        /// </summary>
        private Status HandleSl0(in MifareMeta mifareMeta)
        {
            var status = MifarePlusWritePerso(
                mifareMeta.MifareGeneralBlock, mifareMeta.data);
            if (Status.Ok == status)
            {
                var keyAddrA = MifarePlusKeyNumber(
                    mifareMeta.MifareGeneralBlock, KeyType.MfrKeyA);
                var keyAddrB = MifarePlusKeyNumber(
                    mifareMeta.MifareGeneralBlock, KeyType.MfrKeyB);
                if (Status.Ok == status)
                {
                    status = MifarePlusWritePerso(keyAddrA, mifareMeta.key);
                }
                if (Status.Ok == status)
                {
                    status = MifarePlusWritePerso(keyAddrB, mifareMeta.key);
                }
                if (Status.Ok == status)
                {
                    status = MifarePlusWritePerso(
                        0x9000, mifareMeta.key);
                }
                if (Status.Ok == status)
                {
                    status = MifarePlusWritePerso(
                        0x9001, mifareMeta.key);
                }
                if (Status.Ok == status)
                {
                    status = MifarePlusWritePerso(
                        0x9003, mifareMeta.key);
                }
            }
            if (Status.Ok == status)
            {
                status = MifarePlusCommitPerso();
            }
            if (Status.Ok == status)
            {
                status = CardConnect(out var cardInfo, Uid);
                if (Status.Ok != status)
                {
                    status = CardConnect(out var _, Uid);
                }
                if (Status.Ok != status)
                {
                    _log.Warning("mifare plus: write data failed: " +
                                    "No response after basic initialization");
                    throw new ReaderException(
                        ReaderErrors.NoResponseAfterBasicInitialization);
                }
            }
            else
            {
                _log.Warning("mifare plus: write data failed: " +
                                "Basic initialization error");
                throw new ReaderException(
                    ReaderErrors.BasicInitializationError);
            }
            return status;
        }

        /// <summary>
        /// Enables the layer-4 protocol and requires the returned ATS to match one of the three
        /// MIFARE Plus ATS values, else it throws ChipError. It then authenticates at 0x9003 with
        /// the user key that HandleSl0 wrote there, and reconnects. If the authentication fails,
        /// the fallback CardConnect alone decides the returned status, and only a failed connect
        /// throws NoResponseAfterSL3.
        /// </summary>
        private Status HandleSl1(in MifareMeta mifareMeta)
        {
            var status = RfcomSetL4(out var ats);
            if (Status.Ok != status || ats is null ||
                !MifarePlusCheck(ats))
            {
                _log.Warning("mifare plus: write data failed: " +
                                "Failed to enable L4 protocol");
                throw new ReaderException(ReaderErrors.ChipError);
            }
            status = MifarePlusAuthAes(
                0x9003, mifareMeta.key);
            if (Status.Ok == status)
            {
                status = CardConnect(out var cardInfo, Uid);
            }
            if (Status.Ok != status)
            {
                status = CardConnect(out var _, Uid);
            }
            if (Status.Ok != status)
            {
                _log.Warning("mifare plus: write data failed: " +
                                "No response after set SL3 state");
                throw new ReaderException(ReaderErrors.NoResponseAfterSL3);
            }
            return status;
        }

        /// <summary>
        /// Tries key A with the user key first; if that fails but the default key works,
        /// WriteNewKeySL3 installs the user key before continuing. Access values 1, 2, 5 and 7
        /// refuse writing, 3, 4 and 6 need key B, and 0 writes under key A. The block is read back
        /// after writing, and mifareMeta.data is replaced by what the card returned.
        /// </summary>
        private Status WriteSl3(ref MifareMeta mifareMeta)
        {
            byte[] accessBytes = null;
            byte[] newData = null;
            var keyAddrA = MifarePlusKeyNumber(mifareMeta.MifareGeneralBlock,
                                                KeyType.MfrKeyA);
            var status = MifarePlusAuthAes(keyAddrA, mifareMeta.key);

            if (Status.Ok != status)
            {
                status = MifarePlusAuthAes(keyAddrA, Constants.MifareDefaultKey);
                if (Status.Ok == status)
                {
                    status = WriteNewKeySL3(in mifareMeta);
                }
            }
            if (Status.Ok != status)
            {
                _log.Warning("mifare plus: write data failed: " +
                                "Invalid authorization key");
                throw new ReaderException(ReaderErrors.InvalidAuthKey);
            }
            if (Status.Ok == status)
            {
                status = GetAccessBytes(in mifareMeta, out accessBytes);
            }
            if (Status.Ok != status)
            {
                _log.Warning("mifare plus: write data failed: " +
                                "Failed to read access rights.");
                throw new ReaderException(ReaderErrors.GetAccessFailed);
            }
            var accessByteNumber = GetAccessByteIdx(mifareMeta.sector,
                                                    mifareMeta.block);
            if (1 == accessBytes[accessByteNumber] ||
                2 == accessBytes[accessByteNumber] ||
                5 == accessBytes[accessByteNumber] ||
                7 == accessBytes[accessByteNumber])
            {
                _log.Warning("mifare plus: write data failed: " +
                                "No write access rights.");
                throw new ReaderException(ReaderErrors.WriteAccessWrongError);
            }
            if (3 == accessBytes[accessByteNumber] ||
                4 == accessBytes[accessByteNumber] ||
                6 == accessBytes[accessByteNumber])
            {
                status = MifarePlusAuthAes(
                    MifarePlusKeyNumber(mifareMeta.MifareGeneralBlock,
                                        KeyType.MfrKeyB),
                    mifareMeta.key);
                if (Status.Ok != status)
                {
                    if (0 == accessBytes[3] ||
                        2 == accessBytes[3] ||
                        1 == accessBytes[3])
                    {
                        _log.Warning("mifare plus: write data failed: " +
                                        "Unable to authenticate with key B. " +
                                        "The key is readable.");
                        throw new ReaderException(
                            ReaderErrors.KeyBAccessWrong);
                    }
                }
            }
            if (Status.Ok != status)
            {
                _log.Warning("mifare plus: write data failed: " +
                                "Invalid authorization key");
                throw new ReaderException(ReaderErrors.InvalidAuthKey);
            }
            if (Status.Ok == status)
            {
                status = MifareWriteBlock(mifareMeta.MifareGeneralBlock,
                                          mifareMeta.data);
            }
            // The read-back returns its own status, so a failed read is reported even though the
            // write itself succeeded.
            if (Status.Ok == status)
            {
                status = MifareReadBlock(mifareMeta.MifareGeneralBlock,
                                         ref newData);
            }
            if (Status.Ok == status)
            {
                mifareMeta.data = newData;
            }
            return status;
        }

        /// <summary>
        /// Each reference ATS is compared over its own length, so ats may be longer than the
        /// reference.
        /// </summary>
        private bool MifarePlusCheck(in byte[] ats)
        {
            return ats.cmp(Constants.AtsMfrPlsSe, Constants.AtsMfrPlsSe.Length) ||
                   ats.cmp(Constants.AtsMfrPlsS, Constants.AtsMfrPlsS.Length) ||
                   ats.cmp(Constants.AtsMfrPlsX, Constants.AtsMfrPlsX.Length);
        }

        /// <summary>
        /// Replaces the default key A and key B of the block's sector with the user key. The check
        /// against MifareDefaultKey compares array references, so only that same array is skipped,
        /// not an equal copy. The default-key login uses key A when the trailer access value is 0
        /// or 1 and key B when it is 3 or 4; other values throw WriteAccessWrongError. After both
        /// keys are written, the session is re-authenticated with the new key A, leaving it valid
        /// for WriteSl3's later commands.
        /// </summary>
        private Status WriteNewKeySL3(in MifareMeta mifareMeta)
        {
            if (Constants.MifareDefaultKey == mifareMeta.key)
            {
                _log.Warning("mifare plus: write new keys failed: " +
                                "User key is equal with default.");
                return Status.Ok;
            }

            var status = GetAccessBytes(mifareMeta, out var accessBytes);
            if (Status.Ok != status)
            {
                _log.Warning("mifare plus: write new keys failed: " +
                                "Failed to get access bytes");
                return status;
            }
            var keyAddrA = MifarePlusKeyNumber(mifareMeta.MifareGeneralBlock,
                                                KeyType.MfrKeyA);
            var keyAddrB = MifarePlusKeyNumber(mifareMeta.MifareGeneralBlock,
                                                KeyType.MfrKeyB);
            if (0 == accessBytes[3] || 1 == accessBytes[3])
            {
                status = MifarePlusAuthAes(keyAddrA, Constants.MifareDefaultKey);
            }
            else if (4 == accessBytes[3] || 3 == accessBytes[3])
            {
                status = MifarePlusAuthAes(keyAddrB, Constants.MifareDefaultKey);
            }
            else
            {
                _log.Warning("mifare plus: write new keys failed: " +
                                "No write access rights");
                throw new ReaderException(ReaderErrors.WriteAccessWrongError);
            }
            if (Status.Ok == status)
            {
                status = MifareWriteBlock(keyAddrA, mifareMeta.key);
            }
            if (Status.Ok == status)
            {
                status = MifareWriteBlock(keyAddrB, mifareMeta.key);
            }
            if (Status.Ok == status)
            {
                status = MifarePlusAuthAes(keyAddrA, mifareMeta.key);
            }
            if (Status.Ok == status)
            {
                _log.Information("mifare plus: write new keys: " +
                                    "The Default Key was updated");
            }
            return status;
        }

        /// <summary>
        /// Reads the 16-byte sector trailer and unpacks its 12 access bits into four 3-bit values,
        /// one per block group, with index 3 for the trailer. accessBits holds the high nibble of
        /// byte 7 in bits 0–3 and byte 8 in bits 4–11. Bits are taken lowest first, and
        /// accessBytes[k] collects bits k, k+4 and k+8, with bit k ending up highest. Example: d[7]
        /// = 0x07 and d[8] = 0x80 give accessBits = 0x800, so only bit 11 is set and the result is
        /// {0, 0, 0, 1}.
        /// </summary>
        private Status GetAccessBytes(in MifareMeta mifareMeta,
                                      out byte[] accessBytes)
        {
            byte[] d = new byte[16];
            var status = MifareReadBlock(
                MifareUtil.GetTrailerBlock(mifareMeta.sector), ref d);

            if (Status.Ok != status)
            {
                accessBytes = null;
                return status;
            }

            accessBytes = new byte[4];
            var accessBits = (uint)(d[8] << 4 | (d[7] >> 4));

            for (var i = 0; i < 12; ++i)
            {
                accessBytes[i & 0x03] <<= 1;
                if ((accessBits & 0x01) == 0x01)
                {
                    accessBytes[i & 0x03] |= 0x01;
                }
                accessBits = (uint)(accessBits >> 1);
            }

            return Status.Ok;
        }

        /// <summary>
        /// Sectors above 0x1F group their blocks by five, so block 12 maps to 2 and block 15 maps
        /// to 3. Lower sectors use blk directly, so blk must stay within 0–3 there or the
        /// accessBytes lookup goes out of range.
        /// </summary>
        private int GetAccessByteIdx(byte sec, byte blk)
        {
            if (0x1F < sec)
            {
                return (byte)(blk / 5);
            }
            else
            {
                return blk;
            }
        }

        private enum MifarePlusStates
        {
            Undefined,
            Sl0,
            Sl1,
            Sl3
        }
    }
}
