/*
 * Checks that config structs survive their byte layouts. These are a whole CfgWiegand through
 * ToBytes and FromBytes, the bit packing of a Wiegand format, and the two-way sector and block
 * mapping of CfgSecurity. It also checks the native size of the file attribute struct that the
 * CIPURSE read fills in.
 */
using System.Linq;
using TorveRel;
using TorveRel.Configs;
using TorveRel.Wrapper;
using Xunit;

public class ConfigLayoutTests
{
    /// <summary>
    /// Each field depends on i in a different way, so a field swapped or shifted between profiles
    /// would break the round-trip equality.
    /// </summary>
    private static CfgWiegandProfile Profile(int i) => new CfgWiegandProfile
    {
        cfgFormat = new CfgWiegandFormat
        {
            type = (byte)(i + 1),
            hfOrder = (byte)(i & 1), lfOrder = (byte)((i >> 1) & 1),
            hfPadding = (byte)((i + 1) & 1), lfPadding = (byte)(i & 1),
            hfTrimming = 1, lfTrimming = (byte)(i == 2 ? 1 : 0)
        },
        cfgSecurity = new CfgSecurity
        {
            securityMode = i == 0 ? SecurityModeFlags.MifareClassic : SecurityModeFlags.MifarePlus | SecurityModeFlags.Cipurse,
            mifareAuthType = (KeyType)(i & 1),
            sector = (byte)(i + 1), block = (byte)(i % 3),
            readDataLen = (byte)(16 * i),
            shortKey = Enumerable.Range(i, 6).Select(x => (byte)x).ToArray(),
            longKey = Enumerable.Range(10 * i, 16).Select(x => (byte)x).ToArray()
        }
    };

    [Fact]
    public void WiegandConfigRoundTripsThroughItsByteLayout()
    {
        var cfg = new CfgWiegand
        {
            profiles = Enumerable.Range(0, 4).Select(Profile).ToArray(),
            rgColor = CfgColor.FromRgb(1, 2, 3),
            rColor = CfgColor.FromRgb(255, 0, 0),
            gColor = CfgColor.FromRgb(0, 255, 0),
            standByColor = CfgColor.FromRgb(7, 8, 9)
        };
        // The buffer has spare room; ToBytes returns the count it wrote, which must be exactly
        // 140.
        var buffer = new byte[144];

        Assert.Equal(140, CfgWiegand.ToBytes(ref buffer, cfg));
        var back = CfgWiegand.FromBytes(buffer, out var readLen);

        Assert.Equal(140, readLen);
        for (var i = 0; i < 4; i++)
        {
            CfgWiegandProfile want = cfg.profiles[i], got = back.profiles[i];
            Assert.Equal(want.cfgFormat, got.cfgFormat);
            Assert.Equal(want.cfgSecurity.securityMode, got.cfgSecurity.securityMode);
            Assert.Equal(want.cfgSecurity.mifareAuthType, got.cfgSecurity.mifareAuthType);
            Assert.Equal(want.cfgSecurity.MifareGeneralBlock, got.cfgSecurity.MifareGeneralBlock);
            Assert.Equal(want.cfgSecurity.readDataLen, got.cfgSecurity.readDataLen);
            Assert.Equal(want.cfgSecurity.shortKey, got.cfgSecurity.shortKey);
            Assert.Equal(want.cfgSecurity.longKey, got.cfgSecurity.longKey);
        }
        Assert.Equal(cfg.rgColor, back.rgColor);
        Assert.Equal(cfg.rColor, back.rColor);
        Assert.Equal(cfg.gColor, back.gColor);
        Assert.Equal(cfg.standByColor, back.standByColor);
    }

    [Fact]
    public void WiegandFormatPacksHfInBitZeroAndLfAbove()
    {
        var data = new byte[4];
        var format = new CfgWiegandFormat { type = 5, hfOrder = 1, lfOrder = 0, hfPadding = 0, lfPadding = 1, hfTrimming = 1, lfTrimming = 1 };

        Assert.Equal(4, CfgWiegandFormat.ToBytes(ref data, format, 0));
        // Byte 0 holds the type. Each later byte puts the HF flag in bit 0 and the LF flag in bit
        // 1: order 1 and 0 gives 0b01, padding 0 and 1 gives 0b10, and trimming 1 and 1 gives
        // 0b11.
        Assert.Equal(new byte[] { 5, 0b01, 0b10, 0b11 }, data);
        Assert.Equal(format, CfgWiegandFormat.FromBytes(data, out _));
    }

    /// <summary>
    /// The first 32 sectors have four blocks each and later ones have sixteen: 2 × 4 + 1 = 9, and
    /// 32 × 4 + (33 − 32) × 16 + 5 = 149.
    /// </summary>
    [Theory]
    [InlineData(2, 1, 9)]
    [InlineData(33, 5, 149)]
    public void SecurityGeneralBlockMapsSectorAndBlockBothWays(byte sector, byte block, byte general)
    {
        Assert.Equal(general, new CfgSecurity { sector = sector, block = block }.MifareGeneralBlock);

        // The setter splits a general block back into the same sector and block.
        var cfg = new CfgSecurity { MifareGeneralBlock = general };
        Assert.Equal((sector, block), (cfg.sector, cfg.block));
    }

    [Fact]
    public void CipurseFileAttributesMarshalAsDescriptorThenDfOrEf()
    {
        // The type is what cps_read_attr fills in: the descriptor byte, then the larger DF part.
        var type = typeof(Reader).Assembly.GetType("TorveRel.Wrapper.FileAttributes");

        Assert.Equal(1 + 98, System.Runtime.InteropServices.Marshal.SizeOf(type));
    }
}
