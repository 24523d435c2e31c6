/*
 * Carries the kind of USB device, possibly None, that a device watcher event concerns, fixed when
 * the event is created.
 */
using System;

namespace DeviceDetector
{
    public class DeviceEventArgs : EventArgs
    {
        public enum DeviceTypes
        {
            None,
            HidDevice,
            ComDevice
        }

        public DeviceTypes DeviceType { get; set; }

        public DeviceEventArgs(DeviceTypes deviceType)
        {
            DeviceType = deviceType;
        }
    }
}
