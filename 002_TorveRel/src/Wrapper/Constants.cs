/*
 * Size limits shared with the native reader interface. Some match buffers elsewhere: the card
 * workers use 16-byte blocks, and MasterCardWorker allocates 24 key bytes but uses 16, plus 25
 * bytes of public key.
 */
using System;

namespace TorveRel.Wrapper
{
    internal static class Constants
    {
        public const UInt16 AtsMaxSize = 64;
        public const UInt16 UidMaxSize = 10;
        public const UInt16 CipurseKvvSize = 3;
        public const UInt16 CipurseMaxKeys = 8;
        public const UInt16 CipurseDirNameMaxLen = 16;
        public const UInt16 CipurseBlockMaxSize = 256;
        public const UInt16 CfgFormatMaxLength = 63;
        public const UInt16 AesKeyLength = 16;
        public const UInt16 ShortKeyLength = 6;
        public const UInt16 SharedKeyMaxSize = 24;
        public const UInt16 SharedKeyActualLength = 16;
        public const UInt16 PublicKeyMaxSize = 25;
        public const UInt16 LfUidLength = 5;
        public const UInt16 MfrBlockSize = 16;
    }
}
