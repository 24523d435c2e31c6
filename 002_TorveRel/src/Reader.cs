/*
 * Drives the card reader through Commands: Attach and Detach bracket a session and take or release
 * a system-wide named mutex, the USB profile is read, written, saved or reset section by section,
 * and card data moves through the worker that CardDetector hands out. Each USB configuration step
 * checks the returned Status and throws a ReaderException on the first failure, with a message
 * looked up in the resources by the error name. The card methods shown return false on a non-Ok
 * status rather than throwing, except for the Mifare Plus key length check.
 */
using TorveRel.Configs;
using TorveRel.Wrapper;
using TorveRel.Cards;


namespace TorveRel
{
    public partial class Reader
    {
        /// <summary>
        /// Holds the last mode sent to the device. It is written only through the Mode setter, so
        /// it reflects what was requested, not a state the device confirmed.
        /// </summary>
        private ReaderOperationMode _mode;
        
        /// <summary>
        /// Stays null until Attach succeeds. Detach disposes it but keeps the reference, and a
        /// second dispose does nothing because ReaderMutex.Dispose returns early once disposed.
        /// </summary>
        private ReaderMutex mutex;

        /// <summary>
        /// Статус открытия считывателя (открыт/закрыт)
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Статус подключения считывателя (подключен/отключен)
        /// </summary>
        public bool IsConnected
        {
            // Each read sends a real GetSoundColorSettings command and discards the settings, so
            // this is a device round trip rather than a cached flag.
            get
            {
                return Commands.GetSoundColorSettings(out _) == Status.Ok;
            }
        }

        /// <summary>
        /// Fills usbConfig in place in a fixed order: sound/color, then the HF4, HF7 and LF output
        /// formats, then the security flags. A failure throws with its own error code, and fields
        /// read before it keep their new values.
        /// </summary>
        public void ReadUsbConfig(ref CfgUsbProfile usbConfig)
        {
            Status result;

            result = Commands.GetSoundColorSettings(out usbConfig.soundColorSettings);
            if (result != Status.Ok)
                throw new ReaderException(ReaderErrors.UsbReadSoundColorError, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbReadSoundColorError.ToString()));

            // Each format section comes back as two strings, the groups and the byte layout, from
            // Commands.GetOutputFormat with the matching FormatType.
            result = GetHF4Settings(out usbConfig.hf4Format.groups, out usbConfig.hf4Format.bytes);
            if (result != Status.Ok)
                throw new ReaderException(ReaderErrors.UsbReadHf4Error, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbReadHf4Error.ToString()));

            result = GetHF7Settings(out usbConfig.hf7Format.groups, out usbConfig.hf7Format.bytes);
            if (result != Status.Ok)
                throw new ReaderException(ReaderErrors.UsbReadHf7Error, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbReadHf7Error.ToString()));

            result = GetLFSettings(out usbConfig.lfFormat.groups, out usbConfig.lfFormat.bytes);
            if (result != Status.Ok)
                throw new ReaderException(ReaderErrors.UsbReadLfError, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbReadLfError.ToString()));

            result = Commands.GetSecurityModeFlags(out usbConfig.cfgSecurity.securityMode);
            if (result != Status.Ok)
                throw new ReaderException(ReaderErrors.UsbReadSecurityError, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbReadSecurityError.ToString()));
        }

        /// <summary>
        /// Writes the profile in the same order that ReadUsbConfig reads it, then the card keys.
        /// Nothing is rolled back, so a throw partway through leaves the earlier sections already
        /// written to the device.
        /// </summary>
        public void WriteUsbConfig(ref CfgUsbProfile usbConfig)
        {
            Status result;

            result = Commands.SetSoundColorSettings(usbConfig.soundColorSettings);
            if (result != Status.Ok)
                throw new ReaderException(ReaderErrors.UsbWriteSoundColorError, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbWriteSoundColorError.ToString()));

            // Null groups or format strings are sent as empty strings.
            string groups = usbConfig.hf4Format.groups ?? "";
            string format = usbConfig.hf4Format.bytes ?? "";
            result = SetHF4Settings(groups, format);
            if (result != Status.Ok)
                throw new ReaderException(ReaderErrors.UsbWriteHf4Error, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbWriteHf4Error.ToString()));

            groups = usbConfig.hf7Format.groups ?? "";
            format = usbConfig.hf7Format.bytes ?? "";
            result = SetHF7Settings(groups, format);
            if (result != Status.Ok)
                throw new ReaderException(ReaderErrors.UsbWriteHf7Error, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbWriteHf7Error.ToString()));

            groups = usbConfig.lfFormat.groups ?? "";
            format = usbConfig.lfFormat.bytes ?? "";
            result = SetLFSettings(groups, format);
            if (result != Status.Ok)
                throw new ReaderException(ReaderErrors.UsbWriteLfError, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbWriteLfError.ToString()));

            result = Commands.SetSecurityModeFlags(usbConfig.cfgSecurity.securityMode);
            if (result != Status.Ok)
                throw new ReaderException(ReaderErrors.UsbWriteSecurityError, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbWriteSecurityError.ToString()));

            // Key upload depends on the security flags just written. MifareClassic sends the short
            // key with Crypto1, and MifarePlus, Cipurse or Bank send the long key with Aes. Both
            // branches run when flags from both sets are present; for example, MifareClassic plus
            // Bank makes two ConfigSetKey calls.
            if (result == Status.Ok && usbConfig.cfgSecurity.securityMode.HasFlag(SecurityModeFlags.MifareClassic))
            {
                result = Commands.ConfigSetKey(CryptType.Crypto1, usbConfig.cfgSecurity.mifareAuthType, usbConfig.cfgSecurity.MifareGeneralBlock, usbConfig.cfgSecurity.readDataLen, usbConfig.cfgSecurity.shortKey);
                if (result != Status.Ok)
                    throw new ReaderException(ReaderErrors.UsbMifareClassicError, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbMifareClassicError.ToString()));
            }
                
            if (result == Status.Ok && (usbConfig.cfgSecurity.securityMode.HasFlag(SecurityModeFlags.MifarePlus) || usbConfig.cfgSecurity.securityMode.HasFlag(SecurityModeFlags.Cipurse) || usbConfig.cfgSecurity.securityMode.HasFlag(SecurityModeFlags.Bank)))
            {
                result = Commands.ConfigSetKey(CryptType.Aes, usbConfig.cfgSecurity.mifareAuthType, usbConfig.cfgSecurity.MifareGeneralBlock, usbConfig.cfgSecurity.readDataLen, usbConfig.cfgSecurity.longKey);
                if (result != Status.Ok)
                    throw new ReaderException(ReaderErrors.UsbMifarePlusError, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbMifarePlusError.ToString()));
            }
        }

        /// <summary>
        /// Saves the current configuration on the device. The save status is passed to
        /// ConfigIndicationByStatus, and only the status that call returns decides whether this
        /// method throws.
        /// </summary>
        public void FlushUsbConfig()
        {
            var result = Commands.SaveConfig();
            result = Commands.ConfigIndicationByStatus(result);
            if (result != Status.Ok)
                throw new ReaderException(ReaderErrors.UsbFlushConfigError, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbFlushConfigError.ToString()));
        }

        public void ResetUsbConfig()
        {
            var result = Commands.LoadConfig(ConfLoadType.Default);
            if (result != Status.Ok) throw new ReaderException(ReaderErrors.UsbResetConfigError, Properties.Resources.ResourceManager.GetString(ReaderErrors.UsbResetConfigError.ToString()));
        }

        /// <summary>
        /// These six wrappers only fix the FormatType for Commands.GetOutputFormat or
        /// SetOutputFormat and pass the returned status through.
        /// </summary>
        private Status GetHF4Settings(out string groups, out string format)
        {
            return Commands.GetOutputFormat(FormatType.Hf4Format, out groups, out format);
        }

        private Status GetHF7Settings(out string groups, out string format)
        {
            return Commands.GetOutputFormat(FormatType.Hf7Format, out groups, out format);
        }

        private Status GetLFSettings(out string groups, out string format)
        {
            return Commands.GetOutputFormat(FormatType.LfFormat, out groups, out format);
        }

        private Status SetHF4Settings(in string groups, in string format)
        {
            var result = Commands.SetOutputFormat(FormatType.Hf4Format, groups, format);
            return result;
        }

        private Status SetHF7Settings(in string groups, in string format)
        {
            var result = Commands.SetOutputFormat(FormatType.Hf7Format, groups, format);
            return result;
        }

        private Status SetLFSettings(in string groups, in string format)
        {
            var result = Commands.SetOutputFormat(FormatType.LfFormat, groups, format);
            return result;
        }

        /// <summary>
        /// Чтение параметров считывания с карты-ключа Elrolia
        /// </summary>
        /// <param name="wiegandConfig"></param>
        /// <param name="pwd"></param>
        /// <returns></returns>
        /// <exception cref="ReaderException"></exception>
        public bool ReadMasterCardConfig(ref CfgWiegand? wiegandConfig, in string pwd)
        {
            var worker = CardDetector.Instance.GetCardWorker(true);

            // Reads sectors 1 through 4 using pwd. ReadData receives the meta object by reference
            // and may replace it, so the cast below reads whatever object it left in data.
            object data = new MasterCardMifareMeta
            {
                startSector = 1,
                endSector = 4,
                pwd = pwd
            };

            var result = worker.ReadData(ref data);

            // On any status other than Ok, wiegandConfig is left unchanged rather than set to
            // null.
            if (result == Status.Ok)
            {
                var buffer = ((MasterCardMifareMeta)data).data;
                wiegandConfig = CfgWiegand.FromBytes(buffer, out _);
            }

            return result == Status.Ok;
        }

        /// <summary>
        /// Запись параметров считывания на карту-ключ Elrolia
        /// </summary>
        /// <param name="wiegandConfig"></param>
        /// <param name="pwd"></param>
        /// <returns></returns>
        /// <exception cref="ReaderException"></exception>
        public bool WriteMasterCardConfig(ref CfgWiegand wiegandConfig, in string pwd)
        {
            // CfgWiegand.ToBytes fills this buffer. Unlike the read path, no sector range is set
            // on the meta, only pwd and the buffer.
            var buffer = new byte[16 * 3 * 3]; //exactly 144 bytes for elrolia master card cwiegand structure!

            var worker = CardDetector.Instance.GetCardWorker(true);
            CfgWiegand.ToBytes(ref buffer, wiegandConfig);

            object data = new MasterCardMifareMeta()
            {
                pwd = pwd, 
                data = buffer 
            };
            return worker.WriteData(data) == Status.Ok;
        }

        public bool DetectCard(out byte[] uid, out string type)
        {
            // uid and type are copied from the detector's state only after a successful Detect;
            // otherwise both are null.
            bool result = CardDetector.Instance.Detect() == Status.Ok;
            if (result)
            {
                uid = CardDetector.Instance.Uid;
                type = CardDetector.Instance.CardName;
            }
            else
            {
                uid = null;
                type = null;
            }

            return result;
        }

        public bool DetectMasterCard(out bool isEmpty)
        {
            // True only when a card is detected and its type is ElroliaMasterCard. isEmpty is
            // false whenever this is false, and otherwise mirrors the detector's IsEmpty.
            bool result = ((CardDetector.Instance.Detect() == Status.Ok && CardDetector.Instance.CardType == CardTypes.ElroliaMasterCard));
            isEmpty = result && CardDetector.Instance.IsEmpty;
            return result;
        }

        public bool? WriteMifareCard(byte block, byte sector, in byte[] key, in byte[] data)
        {
            // Uses the detector's current card type without detecting again. DetectCard and
            // DetectMasterCard are the calls in this class that run Detect.
            var worker = CardDetector.Instance.GetCardWorker();
            // For any type from MifarePlus through MifarePlus_SX in enum order, keys shorter than
            // 16 bytes are rejected before the worker is called. For example, a 6-byte key throws
            // MifarePlusKeyLengthIsWrong and a 16-byte key passes. Other card types get no length
            // check here.
            if (CardDetector.Instance.CardType >= CardTypes.MifarePlus && CardDetector.Instance.CardType <= CardTypes.MifarePlus_SX && key.Length < 16)
                throw new ReaderException(ReaderErrors.MifarePlusKeyLengthIsWrong, Properties.Resources.ResourceManager.GetString(ReaderErrors.MifarePlusKeyLengthIsWrong.ToString()));

            object meta = new MifareMeta() { block = block, sector = sector, key = key, data = data};
            var result = worker.WriteData(meta);

            return result == Status.Ok;
        }

        public bool ReadMifareCard(byte block, byte sector, in byte[] key, out byte[] data)
        {
            var worker = CardDetector.Instance.GetCardWorker();

            object data_meta = new MifareMeta
            {
                block = block,
                sector = sector,
                key = key,
                data = null
            };
            // data stays null unless ReadData returns Ok, in which case it is taken from the meta
            // object that ReadData left behind.
            var result = worker.ReadData(ref data_meta);

            if (result == Status.Ok)
                data = ((MifareMeta)data_meta).data;
            else
                data = null;

            return result == Status.Ok;
        }

        /// <summary>
        /// Функция устанавливает режим работы считывателя
        /// </summary>
        public ReaderOperationMode Mode
        {
            get { return _mode; }
            // The setter stores the mode first and then sends SetOperationMode. The command's
            // status is not checked, so _mode changes even if the device refuses.
            private set
            {
                _mode = value;
                Commands.SetOperationMode(value);
            }
        }

        /// <summary>
        /// Прикрепление USB порта
        /// </summary>
        /// <returns></returns>
        private Status Attach(bool indicate = true)
        {
            // Attaches first, then claims the named mutex. If that mutex already exists,
            // ReaderMutex throws AllreadyAttached, which becomes Status.ReaderError with no
            // indication; any other ReaderException propagates.
            var result = Commands.ElroliaAttach();
            if (result == Status.Ok)
            {
                try
                {
                    mutex = new ReaderMutex();
                }
                catch (ReaderException e)
                {
                    if (e.Error == ReaderErrors.AllreadyAttached) return Status.ReaderError;
                    
                    throw e;
                }
            }
            // With indicate true, the device signals the attach status, and the caller receives
            // the status returned by ConfigIndicationByStatus, not the attach status.
            if (!indicate) return result;
            return Commands.ConfigIndicationByStatus(result);
        }

        /// <summary>
        /// Открепление USB порта
        /// </summary>
        private void Detach()
        {
            // Three identical yellow (255, 255, 0) steps, each a colour flash with 250 passed as
            // its duration, a beep and a 250 ms sleep, so Detach blocks for at least 750 ms before
            // ElroliaDetach.
            var detachColorIndication = new System.Collections.Generic.List<CfgColor>();
            detachColorIndication.Add(new CfgColor() { r = 255, g = 255, b = 0 });
            detachColorIndication.Add(new CfgColor() { r = 255, g = 255, b = 0 });
            detachColorIndication.Add(new CfgColor() { r = 255, g = 255, b = 0 });

            foreach (var color in detachColorIndication)
            {
                Commands.TestColor(color.r, color.g, color.b, 250);
                Commands.TestSound(100, 40, 1);
                System.Threading.Thread.Sleep(250);
            }

            // The mutex is released only after the device is detached, and it is null-checked
            // because Attach may never have created it.
            Commands.ElroliaDetach();
            mutex?.Dispose();
        }

        public void TestSound(byte volume, int duration, byte repeat)
        {
            // duration is multiplied by 10 before it reaches Commands.TestSound; for example, 25
            // becomes 250. Detach calls Commands.TestSound directly, so its 40 is not scaled.
            Commands.TestSound(volume, duration * 10, repeat);
        }

        public void TestColor(byte r, byte g, byte b, int milliseconds)
        {
            Commands.TestColor(r, g, b, milliseconds);
        }

        /// <summary>
        /// Глобальная точка доступа к считывателю
        /// Reader.Instance
        /// </summary>
        public static Reader Instance { get { return Nested.instance; } }
    }
}
