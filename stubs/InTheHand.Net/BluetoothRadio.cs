// A stand-in for the 32feet.NET Bluetooth API, used because no package registry here serves it.
// Configured by the BLUETOOTH_STUB_DEVICES environment variable (format in StubDevices.cs).
// There is one radio while the variable is set and none while it is unset or blank.

namespace InTheHand.Net.Bluetooth
{
    public class BluetoothRadio
    {
        private BluetoothRadio()
        {
        }

        public static bool IsSupported
        {
            get { return StubDevices.IsSet; }
        }

        public static BluetoothRadio[] AllRadios
        {
            get { return StubDevices.IsSet ? new[] { new BluetoothRadio() } : new BluetoothRadio[0]; }
        }
    }
}
