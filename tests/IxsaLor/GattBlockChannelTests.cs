/*
 * Drives a GattBlockChannel over a hand-fed GATT device to check its states and both wire formats.
 * FakeGatt creates services and characteristics by name as the channel asks for them, records
 * every Set, and plays notifications through Receive. The test can therefore flip ConnectionState
 * and IsOperational and then inspect writes. The one test runs in order: connect, bring the Hermes
 * stream up, send and receive Hermes packets, bring the Kinnex stream up, send and receive checked
 * frames split over two characteristics, then check errors and disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FrameworkExtensions;
using IxsaLor;
using Xunit;

namespace Tests.IxsaLor
{
	public class GattBlockChannelTests
	{
		/// <summary>
		/// A GATT device whose services and characteristics the test drives by hand: writes are
		/// recorded, and Receive plays a notification.
		/// </summary>
		class FakeGatt : IGattDevice
		{
			public class Service : IGattService
			{
				bool isOperational;
				/// <summary>
				/// Property.Capture binds the property object to IsOperational, so the setter's
				/// Property.Set publishes changes. The channel reacts to these, as shown when its
				/// state moves to Operational.
				/// </summary>
				public Service() { IsOperationalProperty = Property.Capture(this, () => IsOperational); }
				public bool IsOperational { get => isOperational; set => Property.Set(ref isOperational, value, null, IsOperationalProperty); }
				public Property<bool> IsOperationalProperty { get; }
			}

			public class Characteristic : IGattCharacteristic
			{
				public readonly List<byte[]> Written = new List<byte[]>();
				public event Action<byte[]> Received;
				/// <summary>
				/// The value is copied to an array and Received is raised synchronously, so the
				/// channel has handled it before Receive returns.
				/// </summary>
				public void Receive(IList<byte> value) => Received(value.ToArray());
				/// <summary>
				/// Every write succeeds and is kept in order, so the test can reassemble what was
				/// sent.
				/// </summary>
				public bool Set(byte[] value, TimeSpan timeout) { Written.Add(value); return true; }
				public bool Get(out byte[] value, TimeSpan timeout) { value = new byte[] { 1 }; return true; }
			}

			ConnectionState state;
			public readonly Dictionary<string, Service> Services = new Dictionary<string, Service>();
			public readonly Dictionary<string, Characteristic> Characteristics = new Dictionary<string, Characteristic>();

			public FakeGatt() { ConnectionStateProperty = Property.Capture(this, () => ConnectionState); }
			public ConnectionState ConnectionState { get => state; set => Property.Set(ref state, value, null, ConnectionStateProperty); }
			public Property<ConnectionState> ConnectionStateProperty { get; }
			public event Action<ConnectionError> ConnectionErrors;
			/// <summary>
			/// Kinnex frames are cut at this length, which is why a nine-byte frame goes out as 8
			/// bytes and 1 byte.
			/// </summary>
			public int MaximumCharacteristicLength => 8;
			public Task<IConnectionResult> ConnectAsync() => throw new NotSupportedException();
			public Task<IConnectionResult> DisconnectAsync() => throw new NotSupportedException();
			public void Dispose() { }
			/// <summary>
			/// Each call stores a fresh object under its name, replacing any earlier one, so
			/// lookups by name reach the object the channel is using.
			/// </summary>
			public IGattService FindOrCreateService(string name, Guid id) => Services[name] = new Service();
			public IGattCharacteristic FindOrCreateCharacteristic(string name, Guid id, IGattService service, bool isNotifying, bool isIndicating) => Characteristics[name] = new Characteristic();
		}

		[Fact]
		public void CarriesBlocksAsHermesPacketsOrKinnexFrames()
		{
			TestPlatform.Ensure();
			var gatt = new FakeGatt();
			var channel = new GattBlockChannel(gatt, true, TimeSpan.FromSeconds(1));
			var received = new List<IList<byte>>();
			var problems = new List<IProblem>();
			channel.SubscribeEx(received.Add, null, null, problems.Add);
			var block = Enumerable.Range(0, 30).Select(i => (byte)i).ToArray();

			// Connected alone leaves the channel Initializing and Send refuses. It becomes
			// Operational only once the HermesStream service is operational.
			gatt.ConnectionState = ConnectionState.Connected;
			Assert.Equal(ChannelState.Initializing, channel.ChannelState);
			Assert.False(channel.Send(block));
			gatt.Services["HermesStream"].IsOperational = true;
			Assert.Equal(ChannelState.Operational, channel.ChannelState);

			// Out: 20-byte Hermes packets that join back into the block.
			Assert.True(channel.SendAsync(block).Result);
			var written = gatt.Characteristics["HermesOutgoing"].Written;
			// The 30-byte block goes out as two Hermes packets of 20 and 13 bytes, and Unpacket
			// joins them back into the block.
			Assert.Equal(new[] { 20, 13 }, written.Select(p => p.Length));
			byte? sequence = null;
			Assert.Equal(block, HermesPacket.Unpacket(written.ToArray(), ref sequence).Block);

			// In: packets are gathered until they make a whole block.
			byte outSequence = 5;
			var incoming = gatt.Characteristics["HermesIncoming"];
			// Inverting the bytes makes incoming data differ from what was sent. outSequence
			// starts at 5, independent of the channel's own send sequence.
			var inverted = block.Select(b => (byte)~b).ToArray();
			foreach (var packet in HermesPacket.Enpacket(inverted, ref outSequence, 20))
				incoming.Receive(packet);
			Assert.Equal(inverted, Assert.Single(received));

			// A block that lost its first packet is dropped, and the next block still comes through.
			foreach (var packet in HermesPacket.Enpacket(block, ref outSequence, 20).Skip(1).Concat(HermesPacket.Enpacket(block, ref outSequence, 20)))
				incoming.Receive(packet);
			// The block missing its first packet yields nothing, so the full block that follows
			// lands at index 1.
			Assert.Equal(block, received[1]);

			// With the Kinnex stream up too, blocks go as checked frames cut to the characteristic length.
			gatt.Services["KinnexStream"].IsOperational = true;
			// Seven data bytes plus the two-byte checksum make nine. The first 8 go to Outgoing
			// and the last byte to OutgoingLast.
			Assert.True(channel.Send(new byte[] { 1, 2, 3, 4, 5, 6, 7 }));
			var frame = gatt.Characteristics["Outgoing"].Written.Concat(gatt.Characteristics["OutgoingLast"].Written).SelectMany(p => p).ToList();
			Assert.Equal(new[] { 8, 1 }, gatt.Characteristics["Outgoing"].Written.Concat(gatt.Characteristics["OutgoingLast"].Written).Select(p => p.Length));
			// Feeding the same split back in, the piece arriving on IncomingLast completes the
			// frame and delivers the block.
			gatt.Characteristics["Incoming"].Receive(frame.Take(8).ToList());
			gatt.Characteristics["IncomingLast"].Receive(frame.Skip(8).ToList());
			Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7 }, received[2]);

			Assert.False(channel.Send(new byte[0]));
			// A single byte on IncomingLast with nothing gathered before it is refused as too
			// short.
			gatt.Characteristics["IncomingLast"].Receive(new byte[] { 9 });
			Assert.Equal(new[] { "Cannot send an empty block", "Frame is too short" }, problems.Select(p => p.Message));

			// Disconnecting returns the channel to Idle before it is disposed.
			gatt.ConnectionState = ConnectionState.Disconnected;
			Assert.Equal(ChannelState.Idle, channel.ChannelState);
			channel.Dispose();
		}
	}
}
