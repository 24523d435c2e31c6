// Stand-in for WMI's System.Management on systems other than Windows, where the real package
// throws PlatformNotSupportedException. Not Microsoft's code: it holds only the members that
// DeviceWatcher uses, and reports the USB devices that Linux lists in sysfs as WMI's
// Win32_USBControllerDevice creation and deletion events. A USB device is an entry of
// /sys/bus/usb/devices (or of the folder USB_DEVICES_ROOT names) that holds idVendor and
// idProduct files.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    /// <summary>A WQL event query; the watcher reads its event class and its WITHIN interval.</summary>
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }

        internal bool IsDeletion => QueryString.Contains("__InstanceDeletionEvent", StringComparison.OrdinalIgnoreCase);

        internal TimeSpan Within
        {
            get
            {
                var within = Regex.Match(QueryString, @"\bWITHIN\s+(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
                return TimeSpan.FromSeconds(within.Success ? double.Parse(within.Groups[1].Value, Globalization.CultureInfo.InvariantCulture) : 1);
            }
        }
    }

    /// <summary>A WMI object: named properties, looked up ignoring case as WMI does.</summary>
    public class ManagementBaseObject
    {
        private readonly List<PropertyData> properties;

        internal ManagementBaseObject(params PropertyData[] properties)
        {
            this.properties = properties.ToList();
        }

        public IEnumerable<PropertyData> Properties => properties;

        public object? this[string propertyName] =>
            properties.First(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase)).Value;
    }

    public class PropertyData
    {
        internal PropertyData(string name, object? value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object? Value { get; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Looks at the USB devices every WITHIN seconds of its query once started, and raises
    /// EventArrived for each device that appeared (creation query) or went away (deletion query).
    /// </summary>
    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery query;
        private readonly object gate = new object();
        private Timer? timer;
        private Dictionary<string, string> devices = new Dictionary<string, string>();

        public ManagementEventWatcher(WqlEventQuery query)
        {
            this.query = query;
        }

        public event EventArrivedEventHandler? EventArrived;

        public void Start()
        {
            lock (gate)
            {
                timer?.Dispose();
                devices = ListDevices();
                timer = new Timer(_ => Look(), null, query.Within, query.Within);
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private void Look()
        {
            lock (gate)
            {
                if (timer == null) return;
                var now = ListDevices();
                var (from, to) = query.IsDeletion ? (now, devices) : (devices, now);
                devices = now;
                foreach (var device in to.Where(d => !from.ContainsKey(d.Key)))
                {
                    var association = new ManagementBaseObject(
                        new PropertyData("Antecedent", $@"\\{Environment.MachineName}\root\cimv2:Win32_USBController.DeviceID=""USB\\ROOT_HUB\\{device.Key.Split('-')[0]}"""),
                        new PropertyData("Dependent", device.Value));
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(new PropertyData("TargetInstance", association))));
                }
            }
        }

        /// <summary>Each USB device's folder name, with its Win32_PnPEntity path in WMI's escaped form.</summary>
        private static Dictionary<string, string> ListDevices()
        {
            var root = Environment.GetEnvironmentVariable("USB_DEVICES_ROOT") ?? "/sys/bus/usb/devices";
            var devices = new Dictionary<string, string>();
            if (!Directory.Exists(root)) return devices;
            foreach (var folder in Directory.GetDirectories(root))
            {
                string vendor = Path.Combine(folder, "idVendor"), product = Path.Combine(folder, "idProduct"), serial = Path.Combine(folder, "serial");
                if (!File.Exists(vendor) || !File.Exists(product)) continue;
                var name = Path.GetFileName(folder);
                var instance = File.Exists(serial) ? File.ReadAllText(serial).Trim() : name;
                devices[name] = $@"\\{Environment.MachineName}\root\cimv2:Win32_PnPEntity.DeviceID=""USB\\VID_{File.ReadAllText(vendor).Trim().ToUpperInvariant()}&PID_{File.ReadAllText(product).Trim().ToUpperInvariant()}\\{instance}""";
            }
            return devices;
        }
    }
}
