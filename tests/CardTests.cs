/*
 * Runs card jobs through Reader.Instance, first choosing which card lies on the reader by calling
 * stub_place_card from the native library. The constructor opens the reader and Dispose closes it,
 * so each test starts from a freshly opened reader. Membership in the "Reader" collection keeps
 * these tests from running alongside ReaderTests, which shares the same instance.
 */
using System;
using System.Runtime.InteropServices;
using TorveRel;
using TorveRel.Configs;
using TorveRel.Wrapper;
using Util;
using Xunit;

/// <summary>The card jobs, on the stand-in reader with a fresh card of the named kind on it.</summary>
[Collection("Reader")]
public class CardTests : IDisposable
{
    /// <summary>
    /// The kind string picks the card that the reader will see, and null takes it away. The int
    /// result is ignored by every test here.
    /// </summary>
    [DllImport("lib/torverel_x32")]
    private static extern int stub_place_card(string kind);

    /// <summary>
    /// One 16-byte block of data. AesKey is a 16-byte key used whole on Plus cards and cut to six
    /// bytes for Classic cards further down.
    /// </summary>
    private static readonly byte[] Data = Converters.StringToByteArray("00112233445566778899AABBCCDDEEFF");
    private static readonly byte[] AesKey = Converters.StringToByteArray("A0340E142F4991D7C39F7F2044B543E8");

    private readonly Reader reader = Reader.Instance;

    /// <summary>
    /// Open must return true here, so a reader left open by an earlier test would fail the
    /// constructor; Dispose closing it prevents that.
    /// </summary>
    public CardTests() => Assert.True(reader.Open());

    public void Dispose() => reader.Close();

    [Fact]
    public void DetectCardGivesUidAndTypeName()
    {
        stub_place_card("classic-1k");
        Assert.True(reader.DetectCard(out var uid, out var type));
        Assert.Equal(("5A3C910E", "MifareClassic 1K"), (Converters.ByteArrayToString(uid), type));

        stub_place_card("plus-se");
        Assert.True(reader.DetectCard(out uid, out type));
        Assert.Equal(("04512A6B1C8002", "MifarePlus SE"), (Converters.ByteArrayToString(uid), type));

        // With null there is no card, so DetectCard returns false instead of throwing.
        stub_place_card(null);
        Assert.False(reader.DetectCard(out uid, out type));
    }

    [Fact]
    public void ClassicBlockReadsBackOnlyWithItsNewKey()
    {
        stub_place_card("classic-1k");
        var key = new byte[] { 1, 2, 3, 4, 5, 6 };

        // Writing with this key and reading back with it must succeed, while a different six-byte
        // key must fail with BlockAuthFailed.
        Assert.True(reader.WriteMifareCard(1, 2, key, Data));
        Assert.True(reader.ReadMifareCard(1, 2, key, out var read));
        Assert.Equal(Data, read);

        var e = Assert.Throws<ReaderException>(() => reader.ReadMifareCard(1, 2, new byte[] { 6, 5, 4, 3, 2, 1 }, out _));
        Assert.Equal(ReaderErrors.BlockAuthFailed, e.Error);
    }

    [Theory]
    [InlineData("plus-se")]
    [InlineData("plus-s")]
    public void PlusBlockIsWrittenFromLevelZeroAndAgainAtLevelThree(string kind)
    {
        // Both Plus kinds must take a first write on a fresh card and then a second write to the
        // same block with the same key.
        stub_place_card(kind);

        Assert.True(reader.WriteMifareCard(1, 2, AesKey, Data));
        Assert.True(reader.ReadMifareCard(1, 2, AesKey, out var read));
        Assert.Equal(Data, read);

        var again = (byte[])Data.Clone();
        // Changing the first byte to 0x77 makes the second read prove that the second write
        // landed.
        again[0] = 0x77;
        Assert.True(reader.WriteMifareCard(1, 2, AesKey, again));
        Assert.True(reader.ReadMifareCard(1, 2, AesKey, out read));
        Assert.Equal(again, read);
    }

    [Theory]
    [InlineData("classic-4k", 6)]
    [InlineData("plus-s", 16)]
    public void BlockOfSixteenBlockSectorReadsBackOnlyWithItsNewKey(string kind, int keyLength)
    {
        stub_place_card(kind);
        // keyLength is 6 for classic-4k and 16 for plus-s; AesKey[..6] takes its first six bytes.
        var key = AesKey[..keyLength];
        // Block 3 is a data block here; read as a trailer, these bytes would deny all access.
        var data = Converters.StringToByteArray(new string('F', 32));

        // Sector 33 has sixteen blocks, so block 3 is general block 128 + 16 + 3 = 147 under the
        // mapping that ConfigLayoutTests checks, and it is not a trailer.
        Assert.True(reader.WriteMifareCard(3, 33, key, data));
        Assert.True(reader.ReadMifareCard(3, 33, key, out var read));
        Assert.Equal(data, read);

        // Any other key of the same length must be refused.
        Assert.Throws<ReaderException>(() => reader.ReadMifareCard(3, 33, new byte[keyLength], out _));
    }

    [Fact]
    public void ShortKeyOnPlusCardIsRefused()
    {
        stub_place_card("plus-se");

        // A six-byte key on a Plus card is refused with a length error before any authentication
        // happens.
        var e = Assert.Throws<ReaderException>(() => reader.WriteMifareCard(1, 2, new byte[6], Data));

        Assert.Equal(ReaderErrors.MifarePlusKeyLengthIsWrong, e.Error);
    }

    [Fact]
    public void MasterCardKeepsWiegandConfigUnderItsPassword()
    {
        stub_place_card("master");
        // The array is sized by CfgWiegand.profileCount; only profiles 1 and 2 get values and the
        // rest stay default.
        var profiles = new CfgWiegandProfile[CfgWiegand.profileCount];
        profiles[1].cfgFormat.type = 3;
        profiles[2].cfgSecurity = new CfgSecurity { securityMode = SecurityModeFlags.MifarePlus, sector = 4, block = 1, longKey = AesKey };
        var written = new CfgWiegand { profiles = profiles, rgColor = CfgColor.FromRgb(0, 255, 0), standByColor = CfgColor.FromRgb(0, 0, 255) };

        // A fresh master card reports isEmpty, and after the write it no longer does.
        Assert.True(reader.DetectMasterCard(out var isEmpty));
        Assert.True(isEmpty);
        Assert.True(reader.WriteMasterCardConfig(ref written, "secret"));
        Assert.True(reader.DetectMasterCard(out isEmpty));
        Assert.False(isEmpty);

        // It starts as null and ReadMasterCardConfig fills it through ref, which is why the
        // asserts below use read.Value.
        CfgWiegand? read = null;
        Assert.True(reader.ReadMasterCardConfig(ref read, "secret"));
        Assert.Equal(3, read.Value.profiles[1].cfgFormat.type);
        Assert.Equal(SecurityModeFlags.MifarePlus, read.Value.profiles[2].cfgSecurity.securityMode);
        // The general block is compared rather than sector and block; sector 4, block 1 gives 4 ×
        // 4 + 1 = 17.
        Assert.Equal(written.profiles[2].cfgSecurity.MifareGeneralBlock, read.Value.profiles[2].cfgSecurity.MifareGeneralBlock);
        Assert.Equal(AesKey, read.Value.profiles[2].cfgSecurity.longKey);
        Assert.Equal((written.rgColor, written.standByColor), (read.Value.rgColor, read.Value.standByColor));

        // The wrong password must fail with MasterCardAuthError and not return other data.
        var e = Assert.Throws<ReaderException>(() => reader.ReadMasterCardConfig(ref read, "other"));
        Assert.Equal(ReaderErrors.MasterCardAuthError, e.Error);
    }

    [Fact]
    public void ReadingWithNoCardSaysCardNotFound()
    {
        stub_place_card(null);

        var e = Assert.Throws<ReaderException>(() => reader.ReadMifareCard(1, 2, AesKey, out _));

        Assert.Equal(ReaderErrors.CardNotFound, e.Error);
        // The exception's message is fixed text for each error code, as checked here.
        Assert.Equal("Card not found.", e.Message);
    }
}
