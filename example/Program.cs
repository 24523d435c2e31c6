// How a caller uses the three libraries: watch for the reader's USB device, open the reader, show
// its configuration, and write and read a block of the card lying on it.
using System;
using DeviceDetector;
using TorveRel;
using TorveRel.Configs;
using Util;

var watcher = new DeviceWatcher();
watcher.DeviceArrivedEvent += (s, e) => Console.WriteLine($"USB device arrived: {e.DeviceType}");
watcher.DeviceRemovedEvent += (s, e) => Console.WriteLine($"USB device removed: {e.DeviceType}");
// Arrivals and removals are printed from here on; the watcher is stopped on both exit paths below,
// the early return and the finally block.
watcher.StartWatch();

var reader = Reader.Instance;
// Open reports failure through its result rather than an exception, and the tests show it also
// returns false when the reader is already open.
if (!reader.Open())
{
    Console.WriteLine("The reader could not be opened.");
    watcher.StopWatch();
    return 1;
}

try
{
    Console.WriteLine($"Connected: {reader.IsConnected}");
    var config = new CfgUsbProfile();
    // ReadUsbConfig fills the struct passed by ref; the three format pairs printed next come from
    // it.
    reader.ReadUsbConfig(ref config);
    Console.WriteLine($"Formats: HF4 '{config.hf4Format.groups}' '{config.hf4Format.bytes}', HF7 '{config.hf7Format.groups}' '{config.hf7Format.bytes}', LF '{config.lfFormat.groups}' '{config.lfFormat.bytes}'");

    // An empty reader makes DetectCard return false, so it is reported here instead of reaching
    // the catch.
    if (!reader.DetectCard(out var uid, out var type))
    {
        Console.WriteLine("No card on the reader.");
    }
    else
    {
        Console.WriteLine($"Card {Converters.ByteArrayToString(uid)}: {type}");
        // Only type names with these prefixes get the block write and read; any other card is just
        // listed.
        if (type.StartsWith("MifareClassic") || type.StartsWith("MifarePlus"))
        {
            var key = Converters.StringToByteArray("A0A1A2A3A4A5A6A7A8A9AAABACADAEAF");
            var data = Converters.StringToByteArray("48656C6C6F2C2063617264210000002A");
            // The first argument is the block and the second the sector, as the printed label
            // says. A failed write or read throws ReaderException and skips the print.
            reader.WriteMifareCard(1, 1, key, data);
            reader.ReadMifareCard(1, 1, key, out var read);
            Console.WriteLine($"Block 1 of sector 1: {Converters.ByteArrayToString(read)}");
        }
    }
}
catch (ReaderException e)
{
    Console.WriteLine($"Reader error: {e.Message}");
}
finally
{
    // The reader is closed and the watcher stopped whether the card job finished or threw.
    reader.Close();
    watcher.StopWatch();
}
return 0;
