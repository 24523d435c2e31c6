/*
 * Exercises the reader's own operations through Reader.Instance: open and close state, and
 * writing, reading, flushing and resetting the USB configuration. The constructor opens the reader
 * and Dispose closes it. The collection defined here turns off parallel runs for every class in
 * "Reader", because all of them open and close the same instance.
 */
using System;
using TorveRel;
using TorveRel.Configs;
using TorveRel.Wrapper;
using Xunit;

[CollectionDefinition("Reader", DisableParallelization = true)]
public class ReaderCollection { }

/// <summary>The reader's own jobs, on the stand-in reader; each test opens and closes it.</summary>
[Collection("Reader")]
public class ReaderTests : IDisposable
{
    private readonly Reader reader = Reader.Instance;

    public ReaderTests() => Assert.True(reader.Open());

    public void Dispose() => reader.Close();

    /// <summary>
    /// This profile fills every part of the configuration. Its security mode sets the Classic and
    /// Plus flags and supplies both key lengths.
    /// </summary>
    private static CfgUsbProfile Profile() => new CfgUsbProfile
    {
        soundColorSettings = new SoundColorSettings
        {
            HfBeep = CfgBeep.FromData(5, 20, 1), LfBeep = CfgBeep.FromData(7, 10, 2),
            PowerOnBeep = CfgBeep.FromData(15, 50, 3), RejectBeep = CfgBeep.FromData(1, 100, 4),
            HfLed = CfgColor.FromRgb(0, 255, 0), Lfled = CfgColor.FromRgb(0, 0, 255),
            PowerOnLed = CfgColor.FromRgb(255, 255, 0), RejectLed = CfgColor.FromRgb(255, 0, 0)
        },
        hf4Format = new CfgUsbFormat { groups = "0.4-6.3", bytes = "0.1.3" },
        hf7Format = new CfgUsbFormat { groups = "0-6", bytes = "6.5.4.3.2.1.0" },
        lfFormat = new CfgUsbFormat { groups = "1.2", bytes = "3.2.1.0" },
        cfgSecurity = new CfgSecurity
        {
            securityMode = SecurityModeFlags.MifareClassic | SecurityModeFlags.MifarePlus,
            sector = 1, block = 2, readDataLen = 16,
            shortKey = new byte[] { 1, 2, 3, 4, 5, 6 },
            longKey = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 }
        }
    };

    [Fact]
    public void OpenReaderAnswersAndClosedOneDoesNot()
    {
        Assert.True(reader.IsOpen);
        Assert.True(reader.IsConnected);
        // A second Open returns false while the reader is already open.
        Assert.False(reader.Open());

        reader.Close();

        Assert.False(reader.IsOpen);
        Assert.False(reader.IsConnected);
        // Reopening leaves the reader open for the Close in Dispose.
        Assert.True(reader.Open());
    }

    [Fact]
    public void WrittenUsbConfigReadsBack()
    {
        var written = Profile();
        reader.WriteUsbConfig(ref written);

        var read = new CfgUsbProfile();
        reader.ReadUsbConfig(ref read);

        Assert.Equal(written.soundColorSettings, read.soundColorSettings);
        Assert.Equal(written.hf4Format, read.hf4Format);
        Assert.Equal(written.hf7Format, read.hf7Format);
        Assert.Equal(written.lfFormat, read.lfFormat);
        // Of the security part, only the mode is compared after the read.
        Assert.Equal(written.cfgSecurity.securityMode, read.cfgSecurity.securityMode);
    }

    [Fact]
    public void ClassicModeWithoutShortKeyIsRefused()
    {
        var profile = Profile();
        // With the Classic flag set and no short key, the write must fail with
        // UsbMifareClassicError.
        profile.cfgSecurity.shortKey = null;

        var e = Assert.Throws<ReaderException>(() => reader.WriteUsbConfig(ref profile));

        Assert.Equal(ReaderErrors.UsbMifareClassicError, e.Error);
        Assert.Equal("Read Mifare Classic card error", e.Message);
    }

    [Fact]
    public void ResetGivesDefaultsAndFlushNeedsAnOpenReader()
    {
        var written = Profile();
        reader.WriteUsbConfig(ref written);
        reader.FlushUsbConfig();
        // After the reset, reading gives the defaults: empty sound and colour settings, empty
        // format strings and no security mode.
        reader.ResetUsbConfig();

        var read = new CfgUsbProfile();
        reader.ReadUsbConfig(ref read);

        Assert.Equal(default(SoundColorSettings), read.soundColorSettings);
        Assert.Equal(new CfgUsbFormat { groups = "", bytes = "" }, read.hf4Format);
        Assert.Equal(SecurityModeFlags.None, read.cfgSecurity.securityMode);

        reader.Close();
        // Flushing after Close throws UsbFlushConfigError; Dispose then calls Close on a reader
        // that is already closed.
        Assert.Equal(ReaderErrors.UsbFlushConfigError, Assert.Throws<ReaderException>(() => reader.FlushUsbConfig()).Error);
    }
}
