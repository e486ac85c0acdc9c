using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FrameworkExtensions;
using Platform.Windows;
using WindowsExtensions;
using Xunit;

namespace Tests.Platform
{
	public class DeviceTests
	{
		static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

		public DeviceTests()
		{
			TestPlatform.Ensure();
		}

		// A round trip: the device sends through SendAsync to the far end, and what the far end writes
		// back reaches the device's subscribers.
		static void Exchange(IStreamDevice device, Stream remote, byte tag)
		{
			var received = new List<byte>();
			using (device.SubscribeEx(list => { lock (received) received.AddRange(list); }))
			{
				Assert.True(device.SendAsync(new byte[] { tag, 0x55, 0xAA }).Result);
				var buffer = new byte[3];
				for (int read = 0, n; read < 3; read += n)
					Assert.NotEqual(0, n = remote.Read(buffer, read, 3 - read));
				Assert.Equal(new byte[] { tag, 0x55, 0xAA }, buffer);

				remote.Write(new byte[] { 0x10, tag }, 0, 2);
				Assert.True(Time.WaitFor(() => { lock (received) return received.SequenceEqual(new byte[] { 0x10, tag }); }, Wait));
			}
		}

		static TcpClient Connect(IDevice device, TcpListener listener)
		{
			var accepted = listener.AcceptTcpClientAsync();
			Assert.True(device.ConnectAsync().Result.Success);
			Assert.True(accepted.Wait(Wait));
			accepted.Result.ReceiveTimeout = (int)Wait.TotalMilliseconds;
			return accepted.Result;
		}

		// Whether the far end reads the end of the stream in time.
		static bool Closed(TcpClient remote)
		{
			var end = remote.GetStream().ReadAsync(new byte[1], 0, 1);
			return end.Wait(Wait) && end.Result == 0;
		}

		[Fact]
		public void NetworkDeviceTalksToTheOfferedEndpoint()
		{
			var listener = new TcpListener(IPAddress.Loopback, 10001);
			listener.Start();
			try
			{
				var descriptor = new NetworkDeviceManager().DiscoveredDevices.Single();
				Assert.Equal("localhost:10001", descriptor.Address);
				var device = (IStreamDevice)descriptor.Device;
				var states = new List<int>();
				descriptor.ConnectionStateProperty.HasChangedTo += state => { lock (states) states.Add((int)state); };

				// The far end closing leaves the device Disconnected.
				var remote = Connect(device, listener);
				Exchange(device, remote.GetStream(), 1);
				remote.Close();
				Assert.True(Time.WaitFor(() => device.ConnectionState == ConnectionState.Disconnected, Wait));
				lock (states)
					Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Disconnecting, ConnectionState.Disconnected }.Cast<int>(), states);

				// So does disconnecting from this end, which closes the link and tells observers of
				// no problem.
				int problems = 0;
				device.SubscribeEx(onProblem: problem => Interlocked.Increment(ref problems));
				remote = Connect(device, listener);
				Exchange(device, remote.GetStream(), 2);
				Assert.True(device.DisconnectAsync().Result.Success);
				Assert.Equal(ConnectionState.Disconnected, device.ConnectionState);
				Assert.Equal(0, remote.GetStream().Read(new byte[1], 0, 1));
				Assert.False(Time.WaitFor(() => problems > 0, TimeSpan.FromMilliseconds(500)));

				// A caller whose continuation runs as the connect completes (held back here until it
				// is attached) can disconnect at once.
				var attached = new ManualResetEventSlim();
				descriptor.ConnectionStateProperty.HasChangedTo += state => { if (state == ConnectionState.Connected) attached.Wait(Wait); };
				var accepted = listener.AcceptTcpClientAsync();
				var disconnected = device.ConnectAsync().ContinueWith(connected => device.DisconnectAsync().Result, TaskContinuationOptions.ExecuteSynchronously);
				attached.Set();
				Assert.True(disconnected.Wait(Wait) && disconnected.Result.Success);
				Assert.True(accepted.Wait(Wait) && Closed(accepted.Result));

				// Dispose closes the link too.
				remote = Connect(device, listener);
				device.Dispose();
				Assert.True(Closed(remote));
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void BluetoothDeviceIsDiscoveredConnectsAndClosesTheLink()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Environment.SetEnvironmentVariable("BLUETOOTH_STUB_DEVICES", "PlatformTestRobot=00:11:22:33:44:55:{0}".Using(((IPEndPoint)listener.LocalEndpoint).Port));
			var manager = BluetoothDeviceManager.Instance;
			try
			{
				var discovered = new List<string>();
				Action<IDeviceDescriptor> onDiscovered = d => { lock (discovered) discovered.Add(d.Name); };
				manager.DeviceDiscovered += onDiscovered;
				manager.IsDiscovering = true;
				Assert.True(Time.WaitFor(() => { lock (discovered) return discovered.Contains("PlatformTestRobot"); }, Wait));
				manager.DeviceDiscovered -= onDiscovered;
				var descriptor = manager.DiscoveredDevices.Single(d => d.Name == "PlatformTestRobot");
				Assert.Equal("001122334455", descriptor.Address);
				var device = (IStreamDevice)descriptor.Device;

				// Disconnect closes the link.
				var remote = Connect(device, listener);
				Exchange(device, remote.GetStream(), 1);
				Assert.True(device.DisconnectAsync().Result.Success);
				Assert.Equal(ConnectionState.Disconnected, device.ConnectionState);
				Assert.Equal(0, remote.GetStream().Read(new byte[1], 0, 1));

				// An observer that echoes while Disconnect waits for the reader is not locked out,
				// and a Connect meanwhile waits until the old link is closed, then opens its own.
				remote = Connect(device, listener);
				ManualResetEventSlim reading = new ManualResetEventSlim(), disconnecting = new ManualResetEventSlim();
				using (device.SubscribeEx(list =>
				{
					reading.Set();
					disconnecting.Wait(Wait);
					Time.WaitFor(() => device.ConnectionState == ConnectionState.Connected, TimeSpan.FromMilliseconds(500));
					device.SendAsync(list).Wait();
				}))
				{
					remote.GetStream().WriteByte(2);
					Assert.True(reading.Wait(Wait));
					var disconnected = device.DisconnectAsync();
					Assert.True(Time.WaitFor(() => device.ConnectionState == ConnectionState.Disconnecting, Wait));
					disconnecting.Set();
					var connecting = Task.Run(() => Connect(device, listener));
					Assert.True(disconnected.Wait(Wait) && connecting.Wait(Wait));
					Assert.True(Closed(remote));
					remote = connecting.Result;
				}
				Exchange(device, remote.GetStream(), 3);

				// So does Dispose.
				device.Dispose();
				Assert.Equal(ConnectionState.Disconnected, device.ConnectionState);
				Assert.Equal(0, remote.GetStream().Read(new byte[1], 0, 1));
			}
			finally
			{
				manager.IsDiscovering = false;
				Environment.SetEnvironmentVariable("BLUETOOTH_STUB_DEVICES", null);
				listener.Stop();
			}
		}

		// A scan that fails to start (here the stand-in's list is malformed) is started again on the
		// next pass.
		[Fact]
		public void BluetoothDiscoveryStartsAgainAfterAScanFailedToStart()
		{
			var manager = BluetoothDeviceManager.Instance;
			int scans = 0;
			Action<string> onLog = message => { if (message == "Discovering") Interlocked.Increment(ref scans); };
			Environment.SetEnvironmentVariable("BLUETOOTH_STUB_DEVICES", "PlatformTestRetry=00:11:22:33:44:66:none");
			manager.LogMessage += onLog;
			manager.IsLogging = true;
			try
			{
				manager.IsDiscovering = true;
				Assert.True(Time.WaitFor(() => scans >= 2, Wait));
			}
			finally
			{
				manager.IsDiscovering = false;
				manager.IsLogging = false;
				manager.LogMessage -= onLog;
				Environment.SetEnvironmentVariable("BLUETOOTH_STUB_DEVICES", null);
			}
		}

		// Mono's serial helper before 6.12 (Debian 12 ships 6.8) refuses a pseudo-terminal: setting DTR
		// asks for modem lines, which Linux ptys do not have (mono/mono#21203). Such a runtime skips
		// this test; stubs/mono-pty lets it run.
		[SkippableFact]
		public void SerialPortDeviceTalksThroughAPseudoTerminal()
		{
			var folder = Path.Combine(Path.GetTempPath(), "serial-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string ours = Path.Combine(folder, "device"), theirs = Path.Combine(folder, "remote");
			var socat = Process.Start(new ProcessStartInfo("socat",
				"pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}".Using(ours, theirs)) { UseShellExecute = false });
			var device = new SerialPortDevice { PortName = ours, BaudRate = 115200, ReadUponArrival = false, ReadFrequency = TimeSpan.FromMilliseconds(20) };
			var remote = new SerialPort(theirs, 115200) { ReadTimeout = (int)Wait.TotalMilliseconds };
			try
			{
				Assert.True(Time.WaitFor(() => File.Exists(ours) && File.Exists(theirs), Wait), "socat made no pseudo-terminals");
				try
				{
					remote.Open();
				}
				catch (IOException e) when (e.Message == "Inappropriate ioctl for device")
				{
					Skip.If(true, "This Mono cannot open a pseudo-terminal as a serial port");
				}

				// Connects, talks and disconnects twice: the second time on the port made in Disconnect.
				for (byte round = 1; round <= 2; round++)
				{
					var result = device.ConnectAsync().Result;
					Assert.True(result.Success, "{0}".Using(result.Problem));
					Exchange(device, remote.BaseStream, round);
					Assert.True(device.DisconnectAsync().Result.Success);
					Assert.Equal(ConnectionState.Disconnected, device.ConnectionState);
				}
			}
			finally
			{
				device.Dispose();
				remote.Close();
				if (!socat.HasExited)
					socat.Kill();
				socat.WaitForExit(5000);
				Directory.Delete(folder, true);
			}
		}
	}
}
