/*
 * Reports network devices from a fixed list rather than a search. Support and enablement are
 * always true, IsDiscovering is a plain flag that starts nothing, and the discovery events only
 * store their subscribers.
 */
using System;
using FrameworkExtensions;

namespace Platform.Windows
{
    public class NetworkDeviceManager : IDeviceManager
    {
        public event Action<IDeviceDescriptor> DeviceDiscovered
        {
            add { deviceDiscovered += value; }
            remove { deviceDiscovered -= value; }
        }

        public event Action<IDeviceDescriptor> DeviceDisappeared
        {
            add { deviceDisappeared += value; }
            remove { deviceDisappeared -= value; }
        }

        public bool IsSupported
        {
            get { return true; }
        }

        public bool IsEnabled
        {
            get { return true; }
        }

        public bool IsDiscovering { get; set; }

        public IDeviceDescriptor[] DiscoveredDevices
        {
            // A new descriptor, and with it a new unconnected device, is built on every read, so a
            // connection made through one returned array is not seen in the next.
            get { return new IDeviceDescriptor[] { new NetworkDeviceDescriptor("localhost", 10001) } ; }
        }

        private void OnDeviceDiscovered(NetworkDeviceDescriptor descriptor)
        {
            deviceDiscovered.Fire(descriptor);
        }

        private void OnDeviceDisappeared(NetworkDeviceDescriptor descriptor)
        {
            deviceDisappeared.Fire(descriptor);
        }

        private Action<IDeviceDescriptor> deviceDiscovered;
        private Action<IDeviceDescriptor> deviceDisappeared;
    }
}
