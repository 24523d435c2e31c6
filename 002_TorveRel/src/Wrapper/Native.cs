/*
 * Declares the platform-invoke entry points of two native libraries, one static class per library,
 * with matching names and signatures so the same call shape works against either. Every call uses
 * the C calling convention. Most calls return a Status code; detach and the shared-key generator
 * return nothing, two device queries return raw pointers, and the key-number calculator returns a
 * plain number. Data buffers travel as IntPtr values that the caller allocates, fills or reads,
 * and keeps alive for the whole call, while strings and structs are converted by the marshaller.
 * The second class adds one entry point for exchanging raw command frames.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace TorveRel.Wrapper
{
    /// <summary>
    /// Internal and static, so only this assembly reaches these externs. Each one is bound on its
    /// first call, not when the class loads, so a missing library shows up as DllNotFoundException
    /// and a missing export as EntryPointNotFoundException at that first call.
    /// </summary>
    internal static class NativeCom
    {
        /// <summary>
        /// The path is relative and has no file extension; the runtime adds the platform's library
        /// suffix when probing for it.
        /// </summary>
        private const string dllName = "lib/torverel_com";

        /// <summary>
        /// EntryPoint names the exported symbol explicitly, so renaming the C# method does not
        /// change which native function is bound. Cdecl means the caller pops the arguments, and a
        /// convention mismatch with the native side corrupts the stack on 32-bit x86.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "elrolia_attach")]
        internal static extern Status elrolia_attach();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "elrolia_detach")]
        internal static extern void elrolia_detach();

        /// <summary>
        /// Returned as a raw IntPtr rather than string because a string return type makes the
        /// marshaller free the native memory after copying it. The caller converts the pointer
        /// itself.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "elrolia_get_serial")]
        internal static extern IntPtr elrolia_get_serial();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "elrolia_get_dev_name")]
        internal static extern IntPtr elrolia_get_dev_name();

        /// <summary>
        /// The result is typed as Status, but an enum can hold any integer, so the value may match
        /// no named Status member.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "elrolia_get_dev_type")]
        internal static extern Status elrolia_get_dev_type();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_load_conf")]
        internal static extern Status cfg_load_conf(ConfLoadType type);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_save_conf")]
        internal static extern Status cfg_save_conf();

        /// <summary>
        /// Volume and repeat count are bytes, limited to 0–255, while duration is a 32-bit int; the
        /// units are whatever the native side uses.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_beep")]
        internal static extern Status cfg_beep(byte vol, int dur, byte rep);

        /// <summary>
        /// Each colour channel is a byte from 0 to 255; msec is a signed 32-bit value.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_led")]
        internal static extern Status cfg_led(byte r, byte g, byte b, int msec);

        /// <summary>
        /// The native side fills the whole struct. The marshaller sends none of the managed field
        /// values in, and the struct's sequential field order must match the native layout.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_get_beep_led")]
        internal static extern Status cfg_get_beep_led(out SoundColorSettings p);

        /// <summary>
        /// The in modifier passes a read-only reference, so native code receives a pointer to the
        /// settings rather than a copy of them on the stack.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_set_beep_led")]
        internal static extern Status cfg_set_beep_led(in SoundColorSettings p);
        
        /// <summary>
        /// For each StringBuilder the marshaller hands the native side a buffer sized from the
        /// builder's Capacity and copies back up to the first null. The caller must set a capacity
        /// large enough for the longest value the library can write.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_get_format", CharSet = CharSet.Ansi)]
        internal static extern Status cfg_get_format(FormatType md, [MarshalAs(UnmanagedType.LPStr)] StringBuilder grp,[MarshalAs(UnmanagedType.LPStr)] StringBuilder fmt);

        /// <summary>
        /// Both strings are converted to null-terminated ANSI copies that are freed after the call;
        /// characters outside the current ANSI code page are replaced during the conversion.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_set_format", CharSet = CharSet.Ansi)]
        internal static extern Status cfg_set_format(FormatType md, [MarshalAs(UnmanagedType.LPStr)] string grp,[MarshalAs(UnmanagedType.LPStr)] string fmt);

        /// <summary>
        /// dlen is a byte, so at most 255 key bytes can be described, and key must point to at
        /// least dlen readable bytes that stay valid until the call returns.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_set_key")]
        internal static extern Status cfg_set_key(CryptType ct, KeyType kt, byte blk, byte dlen, IntPtr key);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_set_protect")]
        internal static extern Status cfg_set_protect(byte pmode);
        
        /// <summary>
        /// Unlike the setter, which takes the mode by value, the getter writes through a
        /// caller-supplied pointer. The caller must allocate that memory, read it after the call
        /// and free it.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_get_protect")]
        internal static extern Status cfg_get_protect(IntPtr pmode);

        /// <summary>
        /// A bool without MarshalAs is sent as a 4-byte value, zero for false and nonzero for true.
        /// A different native width would need a MarshalAs attribute here.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_set_mode")]
        internal static extern Status rfcom_set_mode(bool extctl);

        /// <summary>
        /// Returns no Status, so the caller sees only what lands in the two buffers; both must be
        /// allocated before the call and be large enough for what the native side writes.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_gen_shared")]
        internal static extern void rfcom_gen_shared(IntPtr k_shared, IntPtr k_public);

        /// <summary>
        /// Passed by reference: values set before the call reach native code, and anything it
        /// writes is visible in the same struct afterwards.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_connect")]
        internal static extern Status rfcom_connect(ref CardInfo cardInfo);

        /// <summary>
        /// uidsz tells the native side how many bytes to read at uid, since the pointer carries no
        /// length of its own.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_select")]
        internal static extern Status rfcom_select(uint uidsz, IntPtr uid, ref CardInfo ptr);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_disconnect")]
        internal static extern Status rfcom_disconnect();

        /// <summary>
        /// A byte array is passed as a pointer to its first element with no count, so the native
        /// side must determine the length itself; a null array is sent as a null pointer.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_set_L4")]
        internal static extern Status rfcom_set_L4(byte[] ats);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_RF_off")]
        internal static extern Status rfcom_RF_off();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_read_LF")]
        internal static extern Status rfcom_read_LF(IntPtr uid);

        /// <summary>
        /// No key length travels with the pointer, so the buffer must hold the full key the native
        /// side reads for the given KeyType.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mf_auth_cls")]
        internal static extern Status mf_auth_cls(uint blk, KeyType type, IntPtr key);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mf_auth_aes")]
        internal static extern Status mf_auth_aes(uint key_no, IntPtr key);

        /// <summary>
        /// data is a caller-allocated output buffer with no size argument, so it must be at least
        /// as long as one block as defined by the native side.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mf_read_block")]
        internal static extern Status mf_read_block(uint blk, IntPtr data);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mf_write_block")]
        internal static extern Status mf_write_block(uint blk, IntPtr data);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mfp_write_perso")]
        internal static extern Status mfp_write_perso(uint blk, IntPtr data);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mfp_commit_perso")]
        internal static extern Status mfp_commit_perso();

        /// <summary>
        /// Returns the computed number directly instead of a Status, so this call has no error code
        /// in its return value.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mfp_calc_keyno")]
        internal static extern ushort mfp_calc_keyno(ushort blk, KeyType kt);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mfu_write_page")]
        internal static extern Status mfu_write_page(ushort page, IntPtr data);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mfu_read_page")]
        internal static extern Status mfu_read_page(ushort page, IntPtr data);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_select_fid")]
        internal static extern Status cps_select_fid(ushort fid);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_select_name")]
        internal static extern Status cps_select_name(ushort len, IntPtr name);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_auth")]
        internal static extern Status cps_auth(ushort key_no, IntPtr key);

        /// <summary>
        /// offset and len are ushort, so each is capped at 65535. data must hold len bytes, and
        /// realread points to caller memory where the native side stores how many bytes it actually
        /// read, which can be fewer than len.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_read_bin")]
        internal static extern Status cps_read_bin(ushort offset, ushort len, IntPtr data, IntPtr realread, CipurseProtectType type);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_write_bin")]
        internal static extern Status cps_write_bin(ushort offset, ushort len, IntPtr data, CipurseProtectType type);

        /// <summary>
        /// FileAttributes cannot be System.IO's enum, since System.IO is not imported. It is passed
        /// by reference so the native side can fill it in place.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_read_attr")]
        internal static extern Status cps_read_attr(ref FileAttributes fa, CipurseProtectType type);

        /// <summary>
        /// smr is a signed short, so values above 32767 must be cast from their unsigned form
        /// before the call. art points to caller memory whose size follows from nbKeys on the
        /// native side.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_write_attr")]
        internal static extern Status cps_write_attr(byte nbKeys, short smr, IntPtr art, CipurseProtectType type);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_write_key")]
        internal static extern Status cps_write_key(ushort key_no, IntPtr key, byte addl, CipurseProtectType type);

        /// <summary>
        /// len gives the byte count at name, which the native side reads without any other bound.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_create_adf")]
        internal static extern Status cps_create_adf(byte apptype, ushort fid, byte nbEF, byte nbSFID, byte nbKeys, ushort len, IntPtr name, CipurseProtectType sm);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_create_ef")]
        internal static extern Status cps_create_ef(byte ftype, byte sfid, ushort fid, ushort size, byte recs, byte nbKeys, CipurseProtectType sm);
    }

    /// <summary>
    /// Mirrors the other class against a second library; the two bind independently, so loading one
    /// never loads the other, and the same extern name resolves in whichever library its class
    /// names.
    /// </summary>
    internal static class NativeHid
    {
        private const string dllName = "lib/torverel_x32";

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "elrolia_attach")]
        internal static extern Status elrolia_attach();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "elrolia_detach")]
        internal static extern void elrolia_detach();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "elrolia_get_serial")]
        internal static extern IntPtr elrolia_get_serial();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "elrolia_get_dev_name")]
        internal static extern IntPtr elrolia_get_dev_name();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "elrolia_get_dev_type")]
        internal static extern Status elrolia_get_dev_type();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_load_conf")]
        internal static extern Status cfg_load_conf(ConfLoadType type);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_save_conf")]
        internal static extern Status cfg_save_conf();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_beep")]
        internal static extern Status cfg_beep(byte vol, int dur, byte rep);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_led")]
        internal static extern Status cfg_led(byte r, byte g, byte b, int msec);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_get_beep_led")]
        internal static extern Status cfg_get_beep_led(out SoundColorSettings p);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_set_beep_led")]
        internal static extern Status cfg_set_beep_led(in SoundColorSettings p);
        
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_get_format", CharSet = CharSet.Ansi)]
        internal static extern Status cfg_get_format(FormatType md, [MarshalAs(UnmanagedType.LPStr)] StringBuilder grp,[MarshalAs(UnmanagedType.LPStr)] StringBuilder fmt);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_set_format", CharSet = CharSet.Ansi)]
        internal static extern Status cfg_set_format(FormatType md, [MarshalAs(UnmanagedType.LPStr)] string grp,[MarshalAs(UnmanagedType.LPStr)] string fmt);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_set_key")]
        internal static extern Status cfg_set_key(CryptType ct, KeyType kt, byte blk, byte dlen, IntPtr key);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_set_protect")]
        internal static extern Status cfg_set_protect(byte pmode);
        
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cfg_get_protect")]
        internal static extern Status cfg_get_protect(IntPtr pmode);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_set_mode")]
        internal static extern Status rfcom_set_mode(bool extctl);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_gen_shared")]
        internal static extern void rfcom_gen_shared(IntPtr k_shared, IntPtr k_public);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_connect")]
        internal static extern Status rfcom_connect(ref CardInfo cardInfo);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_select")]
        internal static extern Status rfcom_select(uint uidsz, IntPtr uid, ref CardInfo ptr);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_disconnect")]
        internal static extern Status rfcom_disconnect();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_set_L4")]
        internal static extern Status rfcom_set_L4(byte[] ats);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_RF_off")]
        internal static extern Status rfcom_RF_off();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_read_LF")]
        internal static extern Status rfcom_read_LF(IntPtr uid);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mf_auth_cls")]
        internal static extern Status mf_auth_cls(uint blk, KeyType type, IntPtr key);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mf_auth_aes")]
        internal static extern Status mf_auth_aes(uint key_no, IntPtr key);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mf_read_block")]
        internal static extern Status mf_read_block(uint blk, IntPtr data);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mf_write_block")]
        internal static extern Status mf_write_block(uint blk, IntPtr data);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mfp_write_perso")]
        internal static extern Status mfp_write_perso(uint blk, IntPtr data);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mfp_commit_perso")]
        internal static extern Status mfp_commit_perso();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mfp_calc_keyno")]
        internal static extern ushort mfp_calc_keyno(ushort blk, KeyType kt);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mfu_write_page")]
        internal static extern Status mfu_write_page(ushort page, IntPtr data);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "mfu_read_page")]
        internal static extern Status mfu_read_page(ushort page, IntPtr data);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_select_fid")]
        internal static extern Status cps_select_fid(ushort fid);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_select_name")]
        internal static extern Status cps_select_name(ushort len, IntPtr name);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_auth")]
        internal static extern Status cps_auth(ushort key_no, IntPtr key);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_read_bin")]
        internal static extern Status cps_read_bin(ushort offset, ushort len, IntPtr data, IntPtr realread, CipurseProtectType type);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_write_bin")]
        internal static extern Status cps_write_bin(ushort offset, ushort len, IntPtr data, CipurseProtectType type);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_read_attr")]
        internal static extern Status cps_read_attr(ref FileAttributes fa, CipurseProtectType type);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_write_attr")]
        internal static extern Status cps_write_attr(byte nbKeys, short smr, IntPtr art, CipurseProtectType type);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_write_key")]
        internal static extern Status cps_write_key(ushort key_no, IntPtr key, byte addl, CipurseProtectType type);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_create_adf")]
        internal static extern Status cps_create_adf(byte apptype, ushort fid, byte nbEF, byte nbSFID, byte nbKeys, ushort len, IntPtr name, CipurseProtectType sm);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cps_create_ef")]
        internal static extern Status cps_create_ef(byte ftype, byte sfid, ushort fid, ushort size, byte recs, byte nbKeys, CipurseProtectType sm);

        /// <summary>
        /// txlen caps a sent frame at 65535 bytes. The native side writes the reply length into
        /// rxlen, and rxdat must be large enough for any reply, since its capacity is not passed
        /// in.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rfcom_raw_command")]
        internal static extern Status rfcom_raw_command(ushort txlen, IntPtr txdat, out UInt32 rxlen, IntPtr rxdat);
    }
}
