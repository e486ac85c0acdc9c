// A stand-in for the 32feet.NET Bluetooth API, used because no package registry here serves it.
// Configured by the BLUETOOTH_STUB_DEVICES environment variable (format in StubDevices.cs).
// Pairing succeeds, with any PIN, for every address the variable lists.

using System.Collections.Generic;

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothSecurity
    {
        private static readonly HashSet<BluetoothAddress> Paired = new HashSet<BluetoothAddress>();

        /// <summary>
        /// True, and the device then reports Authenticated, when the address is listed.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            if (device == null || StubDevices.Find(device) == null)
            {
                return false;
            }
            lock (Paired)
            {
                Paired.Add(device);
            }
            return true;
        }

        internal static bool IsPaired(BluetoothAddress device)
        {
            lock (Paired)
            {
                return device != null && Paired.Contains(device);
            }
        }
    }
}
