// A stand-in for the 32feet.NET Bluetooth API, used because no package registry here serves it.
// Configured by the BLUETOOTH_STUB_DEVICES environment variable (format in StubDevices.cs).
// Connect opens a TCP connection to 127.0.0.1:<port> of the listed address; GetStream is that
// connection's stream, so bytes really travel. Nothing but the loopback address is connected to.

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Sockets
{
    public class BluetoothClient : IDisposable
    {
        private static readonly List<BluetoothClient> Open = new List<BluetoothClient>();

        private TcpClient tcp;
        private BluetoothAddress remote;

        /// <summary>
        /// Only BluetoothService.SerialPort is offered. An address not in the variable, or a port
        /// nobody listens on, throws SocketException.
        /// </summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }
            if (tcp != null)
            {
                throw new InvalidOperationException("The client is already connected.");
            }

            var device = StubDevices.Find(address);
            if (device == null || service != BluetoothService.SerialPort)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }

            var client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, device.Port);
            }
            catch
            {
                client.Close();
                throw;
            }

            tcp = client;
            remote = address;
            lock (Open)
            {
                Open.Add(this);
            }
        }

        public NetworkStream GetStream()
        {
            if (tcp == null)
            {
                throw new InvalidOperationException("The client is not connected.");
            }
            return tcp.GetStream();
        }

        /// <summary>
        /// False before Connect, after Dispose, and once the other end has closed the connection.
        /// </summary>
        public bool Connected
        {
            get
            {
                var client = tcp;
                if (client == null)
                {
                    return false;
                }
                try
                {
                    var socket = client.Client;
                    if (socket == null || !socket.Connected)
                    {
                        return false;
                    }
                    // Readable with nothing to read means the peer has closed its end.
                    return !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        public void Dispose()
        {
            lock (Open)
            {
                Open.Remove(this);
            }
            var client = tcp;
            tcp = null;
            if (client != null)
            {
                client.Close();
            }
        }

        internal static bool IsConnectedTo(BluetoothAddress address)
        {
            lock (Open)
            {
                return Open.Exists(c => c.remote == address && c.Connected);
            }
        }
    }
}
