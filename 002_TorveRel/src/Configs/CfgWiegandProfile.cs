/*
 * Serializes a Wiegand profile as one security-mode byte followed by the format block and then the
 * security block; FromBytes and ToBytes use the same order.
 */
using TorveRel.Common;
using TorveRel.Wrapper;
using Serilog;
using static TorveRel.Wrapper.Constants;

namespace TorveRel.Configs;

public struct CfgWiegandProfile
{
    public CfgWiegandFormat cfgFormat;
    public CfgSecurity cfgSecurity;

    public static CfgWiegandProfile FromBytes(in byte[] bytes, out int readLen)
    {
        return FromBytes(in bytes, 0, out readLen);
    }

    /// <summary>
    /// On return, readLen is the total number of bytes consumed from `from`, including the leading
    /// mode byte. The mode is read first but assigned after CfgSecurity.FromBytes, so it overrides
    /// whatever that call set in securityMode.
    /// </summary>
    public static CfgWiegandProfile FromBytes(in byte[] bytes, int from, out int readLen)
    {
        var profile = new CfgWiegandProfile();
        var index = from;

        var securityMode = (SecurityModeFlags)bytes[index++];

        profile.cfgFormat = CfgWiegandFormat.FromBytes(in bytes, index, out readLen);
        index += readLen;
        profile.cfgSecurity = CfgSecurity.FromBytes(in bytes, index, out readLen);
        index += readLen;

        profile.cfgSecurity.securityMode = securityMode;
        readLen = index - from;

        return profile;
    }

    /// <summary>
    /// Writes the same layout starting at startIndex and returns the number of bytes written; data
    /// must already be large enough to hold them.
    /// </summary>
    public static int ToBytes(ref byte[] data, in CfgWiegandProfile cfg,
                              int startIndex)
    {
        var index = startIndex;
        data[index++] = (byte)cfg.cfgSecurity.securityMode;
        index += CfgWiegandFormat.ToBytes(ref data, in cfg.cfgFormat, index);
        index += CfgSecurity.ToBytes(ref data, in cfg.cfgSecurity, index);
        return index - startIndex;
    }
}
