/*
 * Polls WMI for USB controller-device associations being created or deleted, and raises arrival or
 * removal events tagged with a detected device type. The constructor builds both watchers and
 * wires their handlers, so StartWatch and StopWatch only switch them on and off; events are raised
 * only between those calls. Each handler passes the event's target instance to DetectDeviceType,
 * which classifies it by substrings in its Dependent property.
 */
using System.Management;

namespace DeviceDetector
{
    public delegate void DeviceArrivedEventHandler(object sender, DeviceEventArgs e);
    public delegate void DeviceRemovedEventHandler(object sender, DeviceEventArgs e);

    public class DeviceWatcher
    {
        public event DeviceArrivedEventHandler DeviceArrivedEvent;
        public event DeviceRemovedEventHandler DeviceRemovedEvent;

        private readonly ManagementEventWatcher insertWatcher;
        private readonly ManagementEventWatcher removeWatcher;

        public void StartWatch()
        {
            insertWatcher.Start();
            removeWatcher.Start();
        }

        public void StopWatch()
        {
            insertWatcher.Stop();
            removeWatcher.Stop();
        }

        /// <summary>
        /// Returns on the first match: a Dependent value containing the first identifier gives
        /// HidDevice and one containing the second gives ComDevice. An instance with neither, or
        /// with no Dependent property, gives None.
        /// </summary>
        public DeviceEventArgs.DeviceTypes DetectDeviceType(ManagementBaseObject targetInstance)
        {

            foreach (PropertyData itemProperty in targetInstance.Properties)
            {
                string val = (string)itemProperty.Value;

                if ("Dependent" == itemProperty.Name)
                {
                    if (val.Contains(@"USB\\VID_0483&PID_5750"))
                    {
                        return DeviceEventArgs.DeviceTypes.HidDevice;
                    }
                    else if (val.Contains(@"USB\\VID_0483&PID_5740"))
                    {
                        return DeviceEventArgs.DeviceTypes.ComDevice;
                    }
                }
            }
            return DeviceEventArgs.DeviceTypes.None;
        }

        public DeviceWatcher()
        {
            // WITHIN 2 makes WMI poll for new instances every two seconds, so an arrival can be
            // reported up to that interval late.
            var insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
            insertWatcher = new ManagementEventWatcher(insertQuery);
            insertWatcher.EventArrived += (s, e) =>
            {
                DeviceEventArgs.DeviceTypes deviceType = DetectDeviceType((ManagementBaseObject)e.NewEvent["targetinstance"]);
                // The event is raised even when the type is None, so subscribers must filter out
                // unrecognised devices themselves.
                DeviceArrivedEvent?.Invoke(this, new DeviceEventArgs(deviceType));
            };

            var removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBControllerDevice'");
            removeWatcher = new ManagementEventWatcher(removeQuery);
            removeWatcher.EventArrived += (s, e) =>
            {
                var deviceType = DetectDeviceType((ManagementBaseObject)e.NewEvent["targetinstance"]);
                DeviceRemovedEvent?.Invoke(this, new DeviceEventArgs(deviceType));
            };
        }

    }
}
