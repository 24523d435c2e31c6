/*
 * Points USB_DEVICES_ROOT at a temporary folder, which the System.Management watcher polls for
 * entries holding idVendor and idProduct files. Device folders are added and deleted there, and
 * the test checks that DeviceWatcher reports each arrival and removal with the kind that the
 * vendor and product ids give.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using DeviceDetector;
using Xunit;
using static DeviceDetector.DeviceEventArgs;

public class DeviceWatcherTests
{
    private static void Plug(string root, string name, string vendor, string product)
    {
        // Written beside the root and moved in whole, so a look never sees half a device.
        var staged = Path.Combine(Path.GetDirectoryName(root), name + Guid.NewGuid());
        Directory.CreateDirectory(staged);
        // The trailing newline is trimmed when the device list reads the file.
        File.WriteAllText(Path.Combine(staged, "idVendor"), vendor + "\n");
        File.WriteAllText(Path.Combine(staged, "idProduct"), product + "\n");
        Directory.Move(staged, Path.Combine(root, name));
    }

    [Fact]
    public void ArrivalsAndRemovalsAreReportedWithTheirKind()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // This is set before StartWatch because the root is read on every look. It applies to the
        // whole process.
        Environment.SetEnvironmentVariable("USB_DEVICES_ROOT", root);
        var seen = new BlockingCollection<(string, DeviceTypes)>();
        var watcher = new DeviceWatcher();
        watcher.DeviceArrivedEvent += (s, e) => seen.Add(("arrived", e.DeviceType));
        watcher.DeviceRemovedEvent += (s, e) => seen.Add(("removed", e.DeviceType));
        (string, DeviceTypes) Next() => seen.TryTake(out var item, TimeSpan.FromSeconds(10)) ? item : ("nothing", DeviceTypes.None);

        watcher.StartWatch();
        try
        {
            Plug(root, "1-1", "0483", "5750");
            Assert.Equal(("arrived", DeviceTypes.HidDevice), Next());
            Plug(root, "1-2", "0483", "5740");
            Assert.Equal(("arrived", DeviceTypes.ComDevice), Next());
            Plug(root, "2-1", "046d", "c52b");
            // A pair with no matching kind is still reported, as None.
            Assert.Equal(("arrived", DeviceTypes.None), Next());

            Directory.Delete(Path.Combine(root, "1-1"), true);
            // The kind of a removed device comes from the path kept from the previous look, since
            // its folder is already gone.
            Assert.Equal(("removed", DeviceTypes.HidDevice), Next());
        }
        finally
        {
            watcher.StopWatch();
            Directory.Delete(root, true);
        }
    }
}
