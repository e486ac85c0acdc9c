// A stand-in for the 32feet.NET Bluetooth API, used because no package registry here serves it.
// Configured by the BLUETOOTH_STUB_DEVICES environment variable (format in StubDevices.cs).
// Every listed device reports the Uncategorized class and no services.

namespace InTheHand.Net.Bluetooth
{
    public enum DeviceClass
    {
        Uncategorized,
    }

    public enum ServiceClass
    {
        None,
    }

    public class ClassOfDevice
    {
        internal ClassOfDevice(DeviceClass device, ServiceClass service)
        {
            Device = device;
            Service = service;
        }

        public DeviceClass Device { get; private set; }

        public ServiceClass Service { get; private set; }

        public override string ToString()
        {
            return Device.ToString();
        }
    }
}
