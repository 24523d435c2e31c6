/*
 * Enumerations shared by the card workers and the reader wrapper: status and error codes that
 * commands return or throw, key and crypto choices, Cipurse file descriptors and reader
 * configuration settings.
 */
using System;

namespace TorveRel
{
    public enum ConfLoadType
    {
        Flash,
        Default
    }
    
    public enum FormatType
    {
        Hf4Format,
        LfFormat,
        Hf7Format
    }
    
    public enum ReaderOperationMode
    {
        Autonomic,
        Command
    }

    public enum KeyType
    {
        MfrKeyA,
        MfrKeyB
    }
    
    /// <summary>
    /// Values combine with OR. Mismatched sits on bit 7, apart from the four mode bits, so a
    /// combined value can carry it alongside them.
    /// </summary>
    [Flags]
    public enum SecurityModeFlags  //security modes or'red bit values
    {
        None = 0,
        Cipurse = 0b00000001,
        MifarePlus = 0b00000010,
        MifareClassic = 0b00000100,
        Bank = 0b00001000,
        Mismatched = 0b10000000
    }
    
    /// <summary>
    /// Zero is success and negatives are generic failures. Values 6 to 15 are MIFARE Plus codes,
    /// where the implicit members count up from 6 and end at 12. The large values are ISO 7816
    /// status words such as 0x6A82.
    /// </summary>
    public enum Status
    {
        NotAllowedError = -255,
        ParameterError = -3,
        ReaderError = -2,
        Error = -1,
        Ok,

        //Mifare  errors start with 6
        MfrPlusAuthError = 6,
        MfrPlusOverflow,
        MfrPlusInvalidMac,
        MfrPlusInvalidBlockNumber,
        MfrPlusBlockNotExisting,
        MfrPlusConditionsNotSatisfied,
        MfrPlusLengthError,
        MfrPlusGeneralError = 15,

        //Cipurse errors
        IsoSwFileDeactivated = 0x6283,
        IsoSwCmdLenError = 0x6700,
        IsoSwNoCurrentEf = 0x6986,
        IsoSwFileNotFound = 0x6A82,
        IsoSwParamInvalid = 0x6B00,
    }

    public enum CryptType
    {
        Crypto1,
        Aes
    }

    public enum CipurseProtectType
    {
        Raw,
        Mac,
        Crypt
    }

    /// <summary>
    /// Backed by byte so that it fills exactly the one-byte fd field at offset 0 of FileAttributes.
    /// </summary>
    public enum CipurseFileAttributes : byte
    {
        FdDf = 0x38,
        FdEdBin = 0x01,
        FdEfTBin = 0x11,
        FdEfRec = 0x02,
        FdEfTRec = 0x12,
        FdEfCyc = 0x06,
        FdEfTCyc = 0x16,
        FdEfVal = 0x1e,
        FdEfTVal = 0x1f
    }

    public enum CipurseType
    {
        CipurseL = 0x20,
    }
    
    /// <summary>
    /// The names matter as well as the numbers: MasterCardWorker looks up messages with
    /// ResourceManager.GetString on the member name, so renaming a member changes which resource is
    /// found.
    /// </summary>
    public enum ReaderErrors
    {
        AllreadyAttached = 0,
        BasicInitializationError = 1,
        BlockAuthFailed = 2,
        CardNotFound = 3,
        CardWriteError = 4,
        ChipError = 5,
        GetAccessFailed = 6,
        InvalidAuthKey = 7,
        InvalidCardMetadataType = 8,
        InvalidCardType = 9,
        KeyBAccessWrong = 10,
        MasterCardAuthError = 11,
        MasterCardConfigError = 12,
        MasterCardReadDataError = 13,
        MasterCardWriteDataError = 14,
        MifarePlusKeyLengthIsWrong = 15,
        NoResponseAfterBasicInitialization = 16,
        NoResponseAfterSL3 = 17,
        ReadAccessWrongError = 18,
        ReaderDllFaild = 19,
        SwitchSL3Error = 20,
        UnexpectedResponseAfterSL3 = 21,
        UsbFlushConfigError = 22,
        UsbMifareClassicError = 23,
        UsbMifarePlusError = 24,
        UsbReadSoundColorError = 25,
        UsbReadHf4Error = 26,
        UsbReadHf7Error = 27,
        UsbReadLfError = 28,
        UsbReadSecurityError = 29,
        UsbResetConfigError = 30,
        UsbWriteHf4Error = 31,
        UsbWriteHf7Error = 32,
        UsbWriteLfError = 33,
        UsbWriteSecurityError = 34,
        UsbWriteSoundColorError = 35,
        WriteAccessWrongError = 36,
        WrittenDataError = 37
    }
}
