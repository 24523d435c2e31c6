using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Serilog;
using Serilog.Context;

namespace TorveRel.Wrapper
{
    /// <summary>
    /// Static facade over the two native transports; every call picks the HID or serial library by
    /// IsHid, so IsHid must match the transport that last attached.
    /// </summary>
    internal static class Commands
    {
        private static readonly ILogger _log = Log.ForContext(typeof(Commands));                

        private static readonly CfgColor Red = CfgColor.FromRgb(r: 255, g: 0, b: 0);
        private static readonly CfgColor Green = CfgColor.FromRgb(r: 0, g: 255, b: 0);
        private static readonly CfgColor Blue = CfgColor.FromRgb(r: 0, g: 0, b: 255);
        private static readonly CfgColor Yellow = CfgColor.FromRgb(r: 255, g: 255, b: 0);
        private static readonly CfgColor Violet = CfgColor.FromRgb(r: 238, g: 130, b: 238);

        /// <summary>
        /// Gets or sets a value indicating whether is usb or com.
        /// </summary>
        public static bool IsHid { get; set; } = true;

        /// <summary>
        /// Debug and log Status code
        /// </summary>
        /// <param name="funcName"><see cref="string"/>Function name</param>
        /// <param name="funcResult"><see cref="Nullable{T}">nullable</see><see cref="Status"/>Function returned Status code.</param>
        /// <returns><see cref="Nullable{T}">nullable</see><see cref="Status"/>Function returned Status code.(Returned again.)</returns>
        public static Status? Debug(string funcName, Status? funcResult = null)
        {
            // Result and transport are pushed as log context properties, so they are attached to
            // this one debug entry only and dropped when the using blocks end.
            using (LogContext.PushProperty("result", funcResult))
            using (LogContext.PushProperty("device", IsHid ? "HID" : "COM"))
            {
                _log.Debug(funcName);
            }

            // The status is returned unchanged so a call can be wrapped inline without changing
            // its result.
            return funcResult;
        }

        /// <summary>
        /// Cycles red, green, blue, yellow and violet, each with a short beep; every step lasts at
        /// least 250 ms plus the reader call time, so the whole sequence blocks the calling thread.
        /// </summary>
        private static void ConfigAppliedIndication()
        {
            List<CfgColor> indications = new List<CfgColor> { Red, Green, Blue, Yellow, Violet };
            foreach (var color in indications)
            {
                TestColor(color.r, color.g, color.b, 250);
                TestSound(100, 40, 1);
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Two red flashes with longer beeps than the success sequence, so the two outcomes can be
        /// told apart by sound and light.
        /// </summary>
        private static void ConfigFailedIndication()
        {
            List<CfgColor> indications = new List<CfgColor> { Red, Red };
            foreach (var color in indications)
            {
                TestColor(color.r, color.g, color.b, 150);
                TestSound(100, 80, 1);
                Thread.Sleep(150);
            }
        }

        /// <summary>
        /// Zero means success here; any other status, including warnings, plays the failure
        /// sequence. The status is returned unchanged so callers can chain it.
        /// </summary>
        public static Status ConfigIndicationByStatus(in Status status)
        {
            if (status == 0)
            {
                ConfigAppliedIndication();
            }
            else
            {
                ConfigFailedIndication();
            }

            return status;
        }

        /// <summary>
        /// Attach callback function to device.
        /// <para>The function must be called before using all "cfg_" and "rfcom_" function to get command results.</para>
        /// </summary>
        /// <returns><see cref="Status.SuccessReply"/> when reader communication library loaded successfully.</returns>
        public static Status ElroliaAttach()
        {
            // Starts as an error so a failure before any native call still returns a non-zero
            // status.
            Status hidOpen = Status.Error;
            try
            {
                // HID is tried first; the serial library is tried only when HID attach returns
                // non-zero.
                hidOpen = NativeHid.elrolia_attach();
                if (hidOpen == 0)
                {
                    IsHid = true;
                }
                else
                {
                    // If both attaches fail, IsHid is left at its previous value and the serial
                    // status is returned.
                    hidOpen = NativeCom.elrolia_attach();
                    if (hidOpen == 0)
                    {
                        IsHid = false;
                    }
                }
            }
            catch (Exception exception)
            {
                hidOpen = Status.ReaderError;

                // Only a native SEH fault becomes a ReaderException; other exceptions are
                // swallowed and reported as ReaderError.
                if (exception is SEHException)
                {
                    throw new ReaderException(ReaderErrors.ReaderDllFaild);
                }
            }

            return hidOpen;
        }

        /// <summary>
        /// Detach callback function.
        /// </summary>
        public static void ElroliaDetach()
        {
            // Detaches only the transport chosen by the last successful attach.
            if (IsHid)
            {
                NativeHid.elrolia_detach();
            }
            else
            {
                NativeCom.elrolia_detach();
            }
        }

        /// <summary>
        /// Load configuration parameters for specified area.
        /// </summary>
        /// <param name="type"><see cref="ConfLoadType"/> any one of: Security, Verify, Format, Crypto, Default, SensiBall.</param>
        /// <returns><see cref="Status.SuccessReply"/> when loaded successfully.</returns>
        public static Status LoadConfig(ConfLoadType type)
        {
            if (!IsHid)
            {
                return NativeCom.cfg_load_conf(type);
            }

            return NativeHid.cfg_load_conf(type);
        }

        /// <summary>
        /// Save current configuration parameters to non-volatile memory.
        /// </summary>
        /// <returns><see cref="Status.SuccessReply"/> when saved successfully.</returns>
        public static Status SaveConfig()
        {
            if (!IsHid)
            {
                return NativeCom.cfg_save_conf();
            }

            return NativeHid.cfg_save_conf();
        }

        /// <summary>
        /// Test buzzer.
        /// </summary>
        /// <param name="volume"><see cref="byte"/> 0 .. 15.</param>
        /// <param name="duration"><see cref="int"/> 1 .. 100 * 10 msec. (100 == 1 second)</param>
        /// <param name="repeat"><see cref="byte"/> 0 .. 10.</param>
        /// <returns><see cref="Status.SuccessReply"/> when reader finished test.</returns>
        /// <example>
        /// <code>
        /// TestSound(5, 20, 3);
        /// </code>
        /// </example>
        public static Status TestSound(byte volume, int duration, byte repeat)
        {
            if (!IsHid)
            {
                return NativeCom.cfg_beep(volume, duration, repeat);
            }

            return NativeHid.cfg_beep(volume, duration, repeat);
        }

        /// <summary>
        /// Test RGB indicator.
        /// </summary>
        /// <param name="r"><see cref="byte"/> .</param>
        /// <param name="g"><see cref="byte"/> .</param>
        /// <param name="b"><see cref="byte"/> .</param>
        /// <param name="milliseconds"><see cref="byte"/> .</param>
        /// <returns><see cref="Status.SuccessReply"/> when reader finished test.</returns>
        /// <example>
        /// <code>
        /// TestColor(255, 0, 0, 1200);
        /// </code>
        /// </example>
        public static Status TestColor(byte r, byte g, byte b, int milliseconds)
        {
            if (!IsHid)
            {
                return NativeCom.cfg_led(r, g, b, milliseconds);
            }

            return NativeHid.cfg_led(r, g, b, milliseconds);
        }

        public static Status GetSoundColorSettings(out SoundColorSettings settings)
        {
            // Unlike most wrappers here, this read logs its result through Debug.
            Status result = IsHid ? NativeHid.cfg_get_beep_led(out settings) : NativeCom.cfg_get_beep_led(out settings);
            Debug(MethodBase.GetCurrentMethod().Name, result);
            return result;
        }

        public static Status SetSoundColorSettings(in SoundColorSettings settings)
        {
            if (!IsHid)
            {
                return NativeCom.cfg_set_beep_led(settings);
            }

            return NativeHid.cfg_set_beep_led(settings);
        }

        /// <summary>
        /// Get configured output format.
        /// </summary>
        /// <param name="formatType"><see cref="FormatType"/>.</param>
        /// <param name="groups"><see cref="string"/> , return parameter. group ID format, string format is a combination of value (Mifare AC0 - AC7, LF byte 0 - 3, HF byte 0 - 6) with the following format (examples): &quot;0.4.6-7.0.5&quot; value, .  delimiter 1, .  delimiter &lt;= 3, - range delimiter.</param>
        /// <param name="format"><see cref="string"/> , return parameter. byte order format, string format is a combination of value (Mifare AC0 - AC7, LF byte 0 - 3, HF byte 0 - 6) with the following format (examples): &quot;0.3.6&quot; value, .  delimiter 1, .  delimiter &lt;= 3.</param>
        /// <returns><see cref="Status.SuccessReply"/> when configuration has been read out successfully.</returns>
        public static Status GetOutputFormat(FormatType formatType, out string groups, out string format)
        {
            // Native code writes into fixed-capacity buffers; each returned string is whatever the
            // reader placed in them, and is empty if nothing was written.
            var groupBuff = new StringBuilder(63);
            var formatBuff = new StringBuilder(63);
            var result = IsHid ? NativeHid.cfg_get_format(formatType, groupBuff, formatBuff) : NativeCom.cfg_get_format(formatType, groupBuff, formatBuff);
            groups = groupBuff.ToString();
            format = formatBuff.ToString();
            return result;
        }

        /// <summary>
        /// Sets the output format.
        /// </summary>
        /// <param name="cfg">The configuration.</param>
        /// <param name="groups">The groups.</param>
        /// <param name="format">The format.</param>
        /// <returns>Last <see cref="Status"/> information.</returns>
        /// <example>
        /// <code>
        /// Status result = SetOutputFormat(FormatType.Wiegand, &quot;0.4-6.3&quot;, &quot;0.1.3&quot;);
        /// if (result != Status.SuccessReply)
        /// {
        ///     return result;
        /// }
        /// </code>
        /// </example>
        public static Status SetOutputFormat(FormatType cfg, in string groups, in string format)
        {
            if (!IsHid)
            {
                return NativeCom.cfg_set_format(cfg, groups, format);
            }

            return NativeHid.cfg_set_format(cfg, groups, format);
        }

        /// <summary>
        /// Sets the authentication key value. (value simple, not include authentication command)
        /// </summary>
        /// <param name="crypto"><see cref="CryptType"/> .</param>
        /// <param name="keyType"><see cref="KeyType"/> MIFARE authentication key type.</param>
        /// <param name="block"><see cref="byte"/> key block number.</param>
        /// <param name="dataLength"><see cref="byte"/> read data blocks length.</param>
        /// <param name="key"><see cref="string"/> </param>
        /// <returns><see cref="Status.SuccessReply"/> when key has been set successfully.</returns>
        public static Status ConfigSetKey(CryptType crypto, KeyType keyType, byte block, byte dataLength, in byte[] key)
        {
            // A null key is rejected before any unmanaged memory is allocated.
            if (key is null)
            {
                return Status.ParameterError;
            }

            // Crypto value 0 takes a 6-byte key and every other value a 16-byte key; a shorter key
            // array makes Marshal.Copy throw, and extra bytes are ignored.
            ushort len = crypto == 0 ? (ushort)6 : (ushort)16;
            IntPtr destination = Marshal.AllocHGlobal(len);
            try
            {
                Marshal.Copy(key, 0, destination, len);
                return IsHid ? NativeHid.cfg_set_key(crypto, keyType, block, dataLength, destination) : NativeCom.cfg_set_key(crypto, keyType, block, dataLength, destination);
            }
            finally
            {
                // Freed also when the copy or the native call throws.
                Marshal.FreeHGlobal(destination);
            }
        }

        /// <summary>
        /// Sets the security mode flags.
        /// </summary>
        /// <param name="flags">The flags are L4 response to commands, allow modify and erase authentication key.</param>
        /// <returns><see cref="Status.SuccessReply"/> when configuration has been applied successfully.</returns>
        public static Status SetSecurityModeFlags(SecurityModeFlags flags)
        {
            if (!IsHid)
            {
                return NativeCom.cfg_set_protect((byte)flags);
            }

            return NativeHid.cfg_set_protect((byte)flags);
        }

        /// <summary>
        /// Gets the security mode flags.
        /// </summary>
        /// <param name="flags">The flags are L4 response to commands, allow modify and erase authentication key.(Returned again.)</param>
        /// <returns><see cref="Status.SuccessReply"/> when configuration has been read out successfully.</returns>
        public static Status GetSecurityModeFlags(out SecurityModeFlags flags)
        {
            // One byte is allocated for the native call to write the flag byte into.
            IntPtr config = Marshal.AllocHGlobal(1);
            var result = IsHid ? NativeHid.cfg_get_protect(config) : NativeCom.cfg_get_protect(config);
            // On failure the buffer is not read and the flags come back as 0, so callers must
            // check the status before trusting the flags.
            int value = result != 0 ? 0 : Marshal.ReadByte(config);

            flags = (SecurityModeFlags)value;
            Marshal.FreeHGlobal(config);

            Debug(MethodBase.GetCurrentMethod().Name, result);

            return result;
        }

        /// <summary>
        /// Sets the operation mode.
        /// </summary>
        /// <param name="Mode">The mode channel type of RF command or dynamic mode.</param>
        /// <returns><see cref="Status"/>SuccessReply when card and host channel authenticated. other when authenticate card failed.</returns>
        public static Status SetOperationMode(ReaderOperationMode Mode)
        {
            // true selects command mode; every other mode value passes false.
            bool value = Mode == ReaderOperationMode.Command;
            return IsHid ? NativeHid.rfcom_set_mode(value) : NativeCom.rfcom_set_mode(value);
        }

        /// <summary>
        /// Generates the mifare card secure channel key.
        /// </summary>
        /// <param name="sharedKey">The share key.(Returned again.)</param>
        /// <param name="publicKey">The public key.(Returned again.)</param>
        public static void GenerateMcKey(ref byte[] sharedKey, ref byte[] publicKey)
        {
            // Shared key is 24 bytes and public key 25 bytes; both ref arrays must be at least
            // that long or Marshal.Copy throws. The native call returns no status, and the buffers
            // are copied regardless.
            IntPtr outsharedKey = Marshal.AllocHGlobal(24);
            IntPtr outpublicKey = Marshal.AllocHGlobal(24 + 1);
            try
            {
                if (IsHid)
                {
                    NativeHid.rfcom_gen_shared(outsharedKey, outpublicKey);
                }
                else
                {
                    NativeCom.rfcom_gen_shared(outsharedKey, outpublicKey);
                }

                Marshal.Copy(outsharedKey, sharedKey, 0, 24);
                Marshal.Copy(outpublicKey, publicKey, 0, 24 + 1);
            }
            finally
            {
                Marshal.FreeHGlobal(outsharedKey);
                Marshal.FreeHGlobal(outpublicKey);
            }
        }

        private static Status RfcomConnect(ref CardInfo cardInfo)
        {
            if (!IsHid)
            {
                return NativeCom.rfcom_connect(ref cardInfo);
            }

            return NativeHid.rfcom_connect(ref cardInfo);
        }

        private static Status RfcomSelect(in byte[]? uid, ref CardInfo cardInfo)
        {
            // uid must not be null here; CardConnect routes null to RfcomConnect instead.
            IntPtr destination = Marshal.AllocHGlobal(uid.Length);
            Marshal.Copy(uid, 0, destination, uid.Length);
            var result = IsHid ? NativeHid.rfcom_select((uint)uid.Length, destination, ref cardInfo) : NativeCom.rfcom_select((uint)uid.Length, destination, ref cardInfo);
            Marshal.FreeHGlobal(destination);
            return result;
        }

        /// <summary>
        /// Connect to card. If uid is set, reader will select card by UID parameter.
        /// </summary>
        /// <param name="cardInfo"><see cref="CardInfo"/> card info of selected card.(Returned again.)</param>
        /// <param name="uid"><see cref="byte"/>[] (optional) card UID: size available 4, 7.</param>
        /// <returns>
        /// <see cref="Status.SuccessReply"/>when card is connected successfully.
        /// </returns>
        public static Status CardConnect(out CardInfo cardInfo, in byte[]? uid = null)
        {
            // cardInfo is created before the native call fills it in through ref, so it holds
            // defaults when the call fails.
            cardInfo = new CardInfo();

            Status result;
            // With no UID the reader connects to any card in the field; with a UID it selects that
            // card.
            if (uid is null)
            {
                result = RfcomConnect(ref cardInfo);
            }
            else
            {
                result = RfcomSelect(uid, ref cardInfo);
            }

            return result;
        }

        /// <summary>
        /// Disconnect from card. If card is still physically on the contactless interface, then reader will start polling again.
        /// </summary>
        /// <returns><see cref="Status.SuccessReply"/>when card is disconnected OK.</returns>
        public static Status CardDisconnect()
        {
            if (!IsHid)
            {
                return NativeCom.rfcom_disconnect();
            }

            return NativeHid.rfcom_disconnect();
        }

        /// <summary>
        /// Send L4 command with response from card. Reader will find card listed and pass it through to card without change.
        /// </summary>
        /// <param name="ats">Layerr 4 command data.</param>
        /// <returns><see cref="Status.SuccessReply"/>when card is is processed command successfully.</returns>
        public static Status RfcomSetL4(out byte[]? ats)
        {
            // 64-byte buffer holding a length byte followed by the data; for example value[0] = 5
            // yields a 5-byte result taken from value[1..5].
            var value = new byte[64];
            var result = IsHid ? NativeHid.rfcom_set_L4(value) : NativeCom.rfcom_set_L4(value);

            if (result == 0)
            {
                // A length above 63 would read past the buffer and throw.
                var length = value[0];
                ats = new byte[length];
                Array.Copy(value, 1, ats, 0, ats.Length);
            }
            else
            {
                ats = null;
            }

            return result;
        }

        /// <summary>
        /// Switches RF transmitter off based on reader configuration
        /// </summary>
        /// <returns><see cref="Status.SuccessReply"/>when RF transmitter is switched off.</returns>
        public static Status RfcomSetRfOff()
        {
            if (!IsHid)
            {
                return NativeCom.rfcom_RF_off();
            }

            return NativeHid.rfcom_RF_off();
        }

        /// <summary>
        /// Read LF physical serial number.
        /// </summary>
        /// <param name="uid"><see cref="byte"/>[] unique identifier of reader card.(Returned again.)</param>
        /// <returns><see cref="Status.SuccessReply"/>when LF physical serial number is read successfully.</returns>
        public static Status RfcomReadLf(ref byte[]? uid)
        {
            // An LF serial number is 5 bytes; on failure uid keeps the value it had before the
            // call.
            var destination = Marshal.AllocHGlobal(5);
            var result = IsHid ? NativeHid.rfcom_read_LF(destination) : NativeCom.rfcom_read_LF(destination);
            if (result == 0)
            {
                uid = new byte[5];
                Marshal.Copy(destination, uid, 0, 5);
            }

            Marshal.FreeHGlobal(destination);
            return result;
        }

        public static Status MifareAuthClassic(uint block, KeyType keyType, in byte[] key)
        {
            IntPtr destination = Marshal.AllocHGlobal(6);
            // Keys longer than 6 bytes are cut to 6; shorter keys leave the remaining unmanaged
            // bytes uninitialised.
            Marshal.Copy(key, 0, destination, key.Length > 6 ? 6 : key.Length);
            var result = IsHid ? NativeHid.mf_auth_cls(block, keyType, destination) : NativeCom.mf_auth_cls(block, keyType, destination);
            Marshal.FreeHGlobal(destination);
            return result;
        }

        public static Status MifarePlusAuthAes(uint keyNo, in byte[] key)
        {
            IntPtr destination = Marshal.AllocHGlobal(16);
            // Keys longer than 16 bytes are cut to 16; shorter keys leave the remaining bytes
            // uninitialised.
            Marshal.Copy(key, 0, destination, key.Length > 16 ? 16 : key.Length);
            var result = IsHid ? NativeHid.mf_auth_aes(keyNo, destination) : NativeCom.mf_auth_aes(keyNo, destination);
            Marshal.FreeHGlobal(destination);
            return result;
        }

        public static Status MifareReadBlock(uint blk, ref byte[]? data)
        {
            // A null data array is replaced by a new 16-byte one; a non-null array must hold at
            // least 16 bytes. On failure its contents are left unchanged.
            data ??= new byte[16];
            var destination = Marshal.AllocHGlobal(16);
            var result = IsHid ? NativeHid.mf_read_block(blk, destination) : NativeCom.mf_read_block(blk, destination);
            if (result == 0)
            {
                Marshal.Copy(destination, data, 0, 16);
            }

            Marshal.FreeHGlobal(destination);
            return result;
        }

        public static Status MifareWriteBlock(uint blk, in byte[] data)
        {
            IntPtr destination = Marshal.AllocHGlobal(16);
            // Data is cut to one 16-byte block; shorter input leaves the tail of the block
            // uninitialised.
            Marshal.Copy(data, 0, destination, data.Length > 16 ? 16 : data.Length);
            var result = IsHid ? NativeHid.mf_write_block(blk, destination) : NativeCom.mf_write_block(blk, destination);
            Marshal.FreeHGlobal(destination);
            return result;
        }

        public static Status MifarePlusWritePerso(uint block, in byte[] data)
        {
            IntPtr destination = Marshal.AllocHGlobal(16);
            Marshal.Copy(data, 0, destination, data.Length > 16 ? 16 : data.Length);
            var result = IsHid ? NativeHid.mfp_write_perso(block, destination) : NativeCom.mfp_write_perso(block, destination);
            Marshal.FreeHGlobal(destination);
            return result;
        }

        public static Status MifarePlusCommitPerso()
        {
            if (!IsHid)
            {
                return NativeCom.mfp_commit_perso();
            }

            return NativeHid.mfp_commit_perso();
        }

        public static ushort MifarePlusKeyNumber(ushort blk, KeyType tp)
        {
            if (!IsHid)
            {
                return NativeCom.mfp_calc_keyno(blk, tp);
            }

            return NativeHid.mfp_calc_keyno(blk, tp);
        }

        public static Status CipurseSelectFile(ushort fid)
        {
            if (!IsHid)
            {
                return NativeCom.cps_select_fid(fid);
            }

            return NativeHid.cps_select_fid(fid);
        }

        public static Status CipurseSelectName(byte[] name)
        {
            // Names longer than 16 bytes are cut to 16, and the length passed matches the bytes
            // copied.
            ushort len = name.Length > 16 ? (ushort)16 : (ushort)name.Length;
            IntPtr destination = Marshal.AllocHGlobal(len);
            Marshal.Copy(name, 0, destination, len);
            var result = IsHid ? NativeHid.cps_select_name(len, destination) : NativeCom.cps_select_name(len, destination);
            Marshal.FreeHGlobal(destination);
            return result;
        }

        public static Status CipurseAuth(ushort keyNo, byte[] key)
        {
            IntPtr destination = Marshal.AllocHGlobal(16);
            try
            {
                // The key must be at least 16 bytes, otherwise Marshal.Copy throws; only the first
                // 16 are sent.
                Marshal.Copy(key, 0, destination, 16);
                return IsHid ? NativeHid.cps_auth(keyNo, destination) : NativeCom.cps_auth(keyNo, destination);
            }
            finally
            {
                Marshal.FreeHGlobal(destination);
            }
        }

        public static Status CipurseReadBinary(byte[] data, ushort len, ushort offset, CipurseProtectType type)
        {
            // data must be able to hold len bytes; the reader reports the actual count, which is
            // read back as a 16-bit value into rbytes.
            IntPtr destination = Marshal.AllocHGlobal(len);
            IntPtr rbytes = Marshal.AllocHGlobal(2);
            var result = IsHid ? NativeHid.cps_read_bin(offset, len, destination, rbytes, type) : NativeCom.cps_read_bin(offset, len, destination, rbytes, type);
            if (result == 0)
            {
                // Copies only the byte count the reader reports, which can be less than len.
                Marshal.Copy(destination, data, 0, (ushort)Marshal.ReadInt16(rbytes));
            }

            Marshal.FreeHGlobal(destination);
            Marshal.FreeHGlobal(rbytes);
            return result;
        }

        public static Status CipurseWriteBinary(byte[] data, ushort offset, CipurseProtectType type)
        {
            IntPtr destination = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, destination, data.Length);
            // data.Length is cast to ushort, so arrays longer than 65535 bytes send a truncated
            // length.
            var result = IsHid ? NativeHid.cps_write_bin(offset, (ushort)data.Length, destination, type) : NativeCom.cps_write_bin(offset, (ushort)data.Length, destination, type);
            Marshal.FreeHGlobal(destination);
            return result;
        }

        public static Status CipurseReadAttribute(ref FileAttributes fa, CipurseProtectType type)
        {
            if (!IsHid)
            {
                return NativeCom.cps_read_attr(ref fa, type);
            }

            return NativeHid.cps_read_attr(ref fa, type);
        }

        public static Status CipurseWriteAttributes(byte keyCount, short smr, byte[] art, CipurseProtectType type)
        {
            // art must hold at least keyCount + 1 bytes; for example keyCount = 3 sends 4 bytes.
            int size = keyCount + 1;
            IntPtr destination = Marshal.AllocHGlobal(size);
            Marshal.Copy(art, 0, destination, size);
            var result = IsHid ? NativeHid.cps_write_attr(keyCount, smr, destination, type) : NativeCom.cps_write_attr(keyCount, smr, destination, type);
            Marshal.FreeHGlobal(destination);
            return result;
        }

        public static Status CipurseWriteKey(ushort keyNumber, byte[] key, byte addl, CipurseProtectType type)
        {
            IntPtr destination = Marshal.AllocHGlobal(16);
            try
            {
                // The key must be at least 16 bytes; only the first 16 are sent.
                Marshal.Copy(key, 0, destination, 16);
                return IsHid ? NativeHid.cps_write_key(keyNumber, destination, addl, type) : NativeCom.cps_write_key(keyNumber, destination, addl, type);
            }
            finally
            {
                Marshal.FreeHGlobal(destination);
            }
        }

        public static Status CipurseCreateAdf(CipurseType apptype, ushort fid, byte nbEF, byte nbSFID, byte nbKeys, string name, CipurseProtectType type)
        {
            // The string is converted to ANSI, and name.Length counts characters, so it equals the
            // byte count only for single-byte characters.
            IntPtr destination = Marshal.StringToHGlobalAnsi(name);
            var result = IsHid ? NativeHid.cps_create_adf((byte)apptype, fid, nbEF, nbSFID, nbKeys, (ushort)name.Length, destination, type) : NativeCom.cps_create_adf((byte)apptype, fid, nbEF, nbSFID, nbKeys, (ushort)name.Length, destination, type);
            Marshal.FreeHGlobal(destination);
            return result;
        }

        public static Status CipurseCreateEf(CipurseFileAttributes ftype, byte sfid, ushort fid, ushort size, byte recs, byte nbKeys, CipurseProtectType type)
        {
            if (!IsHid)
            {
                return NativeCom.cps_create_ef((byte)ftype, sfid, fid, size, recs, nbKeys, type);
            }

            return NativeHid.cps_create_ef((byte)ftype, sfid, fid, size, recs, nbKeys, type);
        }

        /// <summary>
        /// Send raw data command over UART; this is undocumented function which should not be used for external configuration only designed for internal use.
        /// </summary>
        /// <param name="txdat">Transmitted data.</param>
        /// <param name="rxdat">Received data.(Returned again.)</param>
        /// <returns>Status of the function; this is not the status received from reader.</returns>
        public static Status RawCommand(in byte[] txdat, out byte[]? rxdat)
        {
            // Raw commands are sent only over HID; over serial nothing is sent and NotAllowedError
            // is returned.
            Status result;
            if (IsHid)
            {
                var source = Marshal.AllocHGlobal(txdat.Length);
                Marshal.Copy(txdat, 0, source, txdat.Length);
                // The receive buffer is 64 bytes; rxdat is set only on success with a non-zero
                // received length.
                var destination = Marshal.AllocHGlobal(64);
                result = NativeHid.rfcom_raw_command((ushort)txdat.Length, source, out var rcvdLen, destination);
                if (result == 0 && rcvdLen > 0)
                {
                    rxdat = new byte[(int)rcvdLen];
                    Marshal.Copy(destination, rxdat, 0, (int)rcvdLen);
                }
                else
                {
                    rxdat = null;
                }

                Marshal.FreeHGlobal(source);
                Marshal.FreeHGlobal(destination);
            }
            else
            {
                rxdat = null;
                result = Status.NotAllowedError;
            }

            return result;
        }
    }
}
