// A stand-in for the 32feet.NET Bluetooth API, used because no package registry here serves it.
// Configured by the BLUETOOTH_STUB_DEVICES environment variable (format in StubDevices.cs).
// Discovery "finds" the listed devices: DiscoverDevicesAsync reads the variable, then on a
// thread-pool thread raises DiscoverDevicesProgress and DiscoverDevicesComplete with them.

using System;
using System.ComponentModel;
using System.Threading;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Bluetooth
{
    public class DiscoverDevicesEventArgs : EventArgs
    {
        internal DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices)
        {
            Devices = devices;
        }

        public BluetoothDeviceInfo[] Devices { get; private set; }
    }

    public class BluetoothComponent : Component
    {
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesProgress;
        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

        /// <summary>
        /// Reports at most maxDevices of the listed devices. The flags and state are ignored.
        /// A malformed variable throws FormatException here, on the caller's thread.
        /// </summary>
        public void DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered,
            bool unknown, bool discoverableOnly, object state)
        {
            var listed = StubDevices.Read();
            var count = Math.Max(0, Math.Min(maxDevices, listed.Count));
            var devices = new BluetoothDeviceInfo[count];
            for (int k = 0; k < count; k++)
            {
                devices[k] = new BluetoothDeviceInfo(listed[k]);
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                var progress = DiscoverDevicesProgress;
                if (progress != null)
                {
                    progress(this, new DiscoverDevicesEventArgs(devices));
                }
                var complete = DiscoverDevicesComplete;
                if (complete != null)
                {
                    complete(this, new DiscoverDevicesEventArgs(devices));
                }
            });
        }
    }
}
