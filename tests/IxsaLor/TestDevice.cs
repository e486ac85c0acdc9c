using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;
using IxsaLor;

namespace Tests.IxsaLor
{
	/// <summary>
	/// A small Kinnex device for the tests: a subscribable integer, a read-only integer and two
	/// 16-bit signals.
	/// </summary>
	class TestDevice : SimulatedDevice
	{
		internal static readonly VariableDefinition[] Definitions =
		{
			new VariableDefinition { Id = 1, Name = "Speed", Type = VariableTypeCode.Integer, Length = 2, Maximum = 1000, Default = 5, IsSubcribable = true },
			new VariableDefinition { Id = 2, Name = "Cycles", Type = VariableTypeCode.Integer, Length = 4, IsReadOnly = true, Default = 77 },
		};

		internal static readonly SignalDefinition[] SignalDefs =
		{
			new SignalDefinition { Id = 1, Name = "Knee", Sensor = "knee", Length = 2 },
			new SignalDefinition { Id = 2, Name = "Load", Sensor = "load", Length = 2 },
		};

		readonly List<Variable> variables = Definitions.Select(d => (Variable)new IntegerVariable(d)).ToList();
		readonly SignalInstance[] signals = { new SignalInstance { Id = 1, Value = 300 }, new SignalInstance { Id = 2, Value = -40 } };

		public TestDevice(StreamEncodingCode encoding) : base(ProductCode.Kinnex, encoding, MessageProtocolCode.Kinnex, SignalEncodingCode.ShortKeys)
		{
			SimulatedConnectTime = SimulatedDisconnectTime = TimeSpan.FromMilliseconds(20);
		}

		protected override IEnumerable<VariableDefinition> GetVariableDefinitions() => Definitions;
		protected override IEnumerable<Variable> GetVariables() => variables;
		protected override IEnumerable<SignalDefinition> GetSignalDefinitions() => SignalDefs;
		protected override IEnumerable<SignalInstance> GetSignals() => signals;
		protected override IEnumerable<NameValuePair> GetProperties() => new[] { new NameValuePair { Name = "Firmware", Value = "1.2" } };
		public override byte SimulatedBatteryCharge { get; set; }

		/// <summary>
		/// Forgets what an earlier run persisted, so each device starts from its defaults.
		/// </summary>
		public static TestDevice Fresh(StreamEncodingCode encoding)
		{
			TestPlatform.Ensure();
			LocalStorage.Set(StorageType.Cache, "SIMVARSK", null, false);
			LocalStorage.Set(StorageType.Cache, "SMAPSTK", null, false);
			return new TestDevice(encoding);
		}
	}

	/// <summary>
	/// A StreamBlockChannel over a device, with a Kinnex message codec on top: sends messages and
	/// collects the decoded replies.
	/// </summary>
	class Link : IDisposable
	{
		public readonly StreamBlockChannel Channel;
		public readonly MessageCodec Codec = new MessageCodec { MessageProtocol = MessageProtocolCode.Kinnex };
		public readonly BlockingCollection<Message> Replies = new BlockingCollection<Message>();
		public readonly BlockingCollection<IProblem> Problems = new BlockingCollection<IProblem>();

		public Link(IStreamDevice device)
		{
			Channel = new StreamBlockChannel(device, true);
			Channel.SubscribeEx(block => Replies.Add(Codec.DecodeMessage(block).Message), null, null, Problems.Add);
			device.ConnectAsync().Wait();
		}

		public bool WaitOperational()
		{
			for (var i = 0; i < 200 && Channel.ChannelState != ChannelState.Operational; i++)
				System.Threading.Thread.Sleep(10);
			return Channel.ChannelState == ChannelState.Operational;
		}

		public void Send(Message message) => Channel.SendAsync(Codec.EncodeMessage(message)).Wait();

		/// <summary>
		/// The next reply of type T, skipping others (status and console chatter).
		/// </summary>
		public T Next<T>() where T : Message
		{
			Message reply;
			while (Replies.TryTake(out reply, 3000))
				if (reply is T)
					return (T)reply;
			throw new TimeoutException("No " + typeof(T).Name);
		}

		public void Dispose() => Channel.Dispose();
	}
}
