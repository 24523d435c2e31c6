using System;
using System.Runtime.InteropServices;

namespace TorveRel.Wrapper
{
    /// <summary>
    /// The native size is fixed at 7 bytes: four single bytes plus a 3-byte check value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 7)]
    internal struct KeyInfo
    {
        public byte addl;
        public byte len;
        public byte algo;
        public byte attr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] kvv;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct DfAttrs
    {
        public byte type;
        public Int16 fid;
        public byte num_ef;
        public byte num_sfid;
        public byte num_keys;
        public Int16 smr;
        public fixed byte art[9];
        public fixed byte kattr[56];
        public byte name_len;
        public fixed byte name[16];
        public UInt32 totmem;
        public UInt32 freemem;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct EfAttrs
    {
        public byte sfid;
        public Int16 fid;
        public Int16 size;
        public byte num_keys;
        public Int16 smr;
        public fixed byte art[9];
    }

    /// <summary>
    /// The DF and EF attributes share offset 1, after the descriptor byte. Which one is valid
    /// depends on fd, for example FdDf for a directory. Their arrays are fixed buffers, since
    /// array references cannot overlap.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal struct FileAttributes
    {
        [FieldOffset(0)]
        public CipurseFileAttributes fd;
        [FieldOffset(1)]
        public DfAttrs dfAttrs;
        [FieldOffset(1)]
        public EfAttrs efAttrs;
    }
}
