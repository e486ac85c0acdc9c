// A stand-in for the 32feet.NET Bluetooth API, used because no package registry here serves it.
// Configuration: the BLUETOOTH_STUB_DEVICES environment variable lists the "remote devices":
//
//     BLUETOOTH_STUB_DEVICES=name=address:port;name2=address2:port2
//
// - Entries are separated by ';'. Blank entries and spaces around parts are ignored.
// - name is everything before the first '='. It may be empty; the device then reports its
//   address, with colons, as its name (as a device whose name is not known yet does).
// - address is six hex byte pairs separated by ':', e.g. 00:11:22:33:44:55.
// - port, after the last ':', is a TCP port on 127.0.0.1. BluetoothClient.Connect opens a TCP
//   connection to it, so whatever listens there plays the remote serial port.
//
// Example: BLUETOOTH_STUB_DEVICES="Robot=00:11:22:33:44:55:9001;=00:11:22:33:44:66:9002"
// When the variable is unset or blank there is no radio. The variable is read on every use,
// so a test can change it while the process runs. A malformed value throws FormatException.

using System;
using System.Collections.Generic;

namespace InTheHand.Net
{
    internal sealed class StubDevice
    {
        public string Name;
        public BluetoothAddress Address;
        public int Port;
    }

    internal static class StubDevices
    {
        public const string VariableName = "BLUETOOTH_STUB_DEVICES";

        public static bool IsSet
        {
            get { return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(VariableName)); }
        }

        public static List<StubDevice> Read()
        {
            var devices = new List<StubDevice>();
            var value = Environment.GetEnvironmentVariable(VariableName) ?? "";

            foreach (var rawEntry in value.Split(';'))
            {
                var entry = rawEntry.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }

                var equals = entry.IndexOf('=');
                var lastColon = entry.LastIndexOf(':');
                if (equals < 0 || lastColon < equals)
                {
                    throw Malformed(entry);
                }

                int port;
                var portText = entry.Substring(lastColon + 1).Trim();
                if (!int.TryParse(portText, out port) || port < 1 || port > 65535)
                {
                    throw Malformed(entry);
                }

                BluetoothAddress address;
                try
                {
                    address = BluetoothAddress.Parse(entry.Substring(equals + 1, lastColon - equals - 1).Trim());
                }
                catch (FormatException)
                {
                    throw Malformed(entry);
                }

                if (devices.Exists(d => d.Address == address))
                {
                    throw new FormatException(VariableName + " lists address " + address.ToColonString() + " twice.");
                }

                var name = entry.Substring(0, equals).Trim();
                devices.Add(new StubDevice
                {
                    Name = name.Length > 0 ? name : address.ToColonString(),
                    Address = address,
                    Port = port,
                });
            }

            return devices;
        }

        /// <summary>
        /// The listed device with this address, or null.
        /// </summary>
        public static StubDevice Find(BluetoothAddress address)
        {
            return Read().Find(d => d.Address == address);
        }

        private static FormatException Malformed(string entry)
        {
            return new FormatException(
                VariableName + " entry \"" + entry + "\" is not of the form name=00:11:22:33:44:55:port.");
        }
    }
}
