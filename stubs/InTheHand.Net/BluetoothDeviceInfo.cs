// A stand-in for the 32feet.NET Bluetooth API, used because no package registry here serves it.
// Configured by the BLUETOOTH_STUB_DEVICES environment variable (format in StubDevices.cs).
// One device from that list. Authenticated and Connected are read live; Refresh only re-reads
// the name from the variable.

using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(StubDevice device)
        {
            DeviceName = device.Name;
            DeviceAddress = device.Address;
            ClassOfDevice = new ClassOfDevice(DeviceClass.Uncategorized, ServiceClass.None);
        }

        public string DeviceName { get; private set; }

        public BluetoothAddress DeviceAddress { get; private set; }

        /// <summary>
        /// True once BluetoothSecurity.PairRequest has succeeded for this address.
        /// </summary>
        public bool Authenticated
        {
            get { return BluetoothSecurity.IsPaired(DeviceAddress); }
        }

        /// <summary>
        /// True while a BluetoothClient has an open TCP connection to this device.
        /// </summary>
        public bool Connected
        {
            get { return BluetoothClient.IsConnectedTo(DeviceAddress); }
        }

        public ClassOfDevice ClassOfDevice { get; private set; }

        public void Refresh()
        {
            var device = StubDevices.Find(DeviceAddress);
            if (device != null)
            {
                DeviceName = device.Name;
            }
        }
    }
}
