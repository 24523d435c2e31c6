/*
 * Native card record marshalled without padding: 2 + 1 + 1 + 10 + 64 = 78 bytes, with array sizes
 * matching UidMaxSize and AtsMaxSize.
 */
using System.Runtime.InteropServices;

namespace TorveRel.Wrapper
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct CardInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] atqa;
        public byte sak;
        public byte size;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] uid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] ats;
    }
}
