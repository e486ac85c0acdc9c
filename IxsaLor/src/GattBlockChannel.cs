/*
 * Turns a GATT device into a block channel: whole byte blocks are split into characteristic-sized
 * packets on send, and incoming packets are rebuilt into blocks that are published to observers.
 * The constructor finds or creates three services (Info, HermesStream and KinnexStream) and
 * subscribes to their operational flags and incoming characteristics. ChannelState is recomputed
 * from the device's connection state together with whether either stream service is operational.
 * Send prefers the Kinnex stream, which uses codec framing and a separate last-packet
 * characteristic, and falls back to Hermes sequenced packets. Dispose unhooks every subscription
 * and disposes the device only if the channel owns it.
 */
using FrameworkExtensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace IxsaLor
{
	public class GattBlockChannel : Observable<IList<Byte>>, IBlockChannel, INotifyPropertyChanged, IDisposable
	{
		#region Properties
		/// <summary>
		/// Applied to each single characteristic Set in Send; one packet not accepted within this
		/// time aborts the whole block with false.
		/// </summary>
		public TimeSpan PacketSendTimeout { get; set; }

		public ChannelState ChannelState
		{
			get { return channelState; }
			// Assignments go through Property.Set along with ChannelStateProperty, so
			// ChannelStateProperty must already exist; the constructor therefore calls
			// CreateProperties first.
			set { Property.Set(ref channelState, value, OnPropertyChanged, ChannelStateProperty); }
		}
		#endregion

		// PUBLIC INTERFACE

		public event PropertyChangedEventHandler PropertyChanged;

		// Constructors
		public GattBlockChannel(IGattDevice gatt, bool takeOwnership, TimeSpan packetSendTimeout)
		{
			CreateProperties();
			gatt.ThrowIfArgNull("gatt");

			this.gatt = gatt;
			ownsDevice = takeOwnership;
			PacketSendTimeout = packetSendTimeout;

			// Only transitions after the subscription below reach OnGattConnectionStateChanged, so
			// a device already past Disconnected is refused.
			if (this.gatt.ConnectionState != ConnectionState.Disconnected)
				throw new Exception("Already connected");

			this.gatt.ConnectionStateProperty.HasChangedTo += OnGattConnectionStateChanged;

			Codec = new CheckedFrameCodec();
			// Codec problems are forwarded to this channel's observers in the same way as its own
			// send and frame problems.
			Codec.Problems += NotifyProblem;

			// These need gatt to be assigned, because each one finds or creates its service and
			// characteristics on it and hooks their events.
			StartUpInfoService();
			StartUpHermesStreamService();
			StartUpKinnexStreamService();
		}

		// IDisposable
		public void Dispose()
		{
			// Every field is null-checked and then cleared, so a repeated Dispose unhooks nothing
			// twice.
			if (gatt != null)
			{
				gatt.ConnectionStateProperty.HasChangedTo -= OnGattConnectionStateChanged;

				// The device is disposed only when takeOwnership was true at construction.
				if (ownsDevice)
					gatt.Dispose();

				gatt = null;
			}
			if (Codec != null)
			{
				Codec.Problems -= NotifyProblem;
				Codec = null;
			}

			ShutDownInfoService();
			ShutDownHermesStreamService();
			ShutDownKinnexStreamService();
		}

		// IChannel

		public Task<Boolean> SendAsync(IList<Byte> bytes)
		{
			// Runs the blocking Send on a task, so waits on packet timeouts do not hold up the
			// caller.
			return Task.Factory.StartNew(() => Send(bytes));
		}

		public Boolean Send(IList<Byte> bytes)
		{
			// Fire synchronously for testing purposes
			send.Fire(bytes);

			// Spies have already seen the block at this point, empty or not.
			if (!bytes.HasElements())
			{
				NotifyProblem(new Problem { Message = "Cannot send an empty block" });
				return false;
			}

			// Kinnex is checked first, so when both streams are operational Hermes is never used
			// for sending.
			if (IsKinnexOperational)
			{
				var encoded = Codec.Encode(bytes, false, false);
				// All slices except the last go to Outgoing and the final one goes to
				// OutgoingLast, matching how IncomingLast ends a frame on the receiving side.
				var packets = encoded.SliceUp((uint)gatt.MaximumCharacteristicLength);

				for (int n = 0; n < packets.Count - 1; n++)
				{
					if (!Outgoing.Set(packets[n].ToArray(), PacketSendTimeout))
					{
						NotifyProblem(new Problem { Message = "Packet send timed out (a)" });
						return false;
					}
				}
				if (!OutgoingLast.Set(packets[packets.Count - 1].ToArray(), PacketSendTimeout))
				{
					NotifyProblem(new Problem { Message = "Packet send timed out (b)" });
					return false;
				}
				return true;
			}
			else if (IsHermesOperational)
			{
				// sequence is passed by ref so the outgoing counter carries over from block to
				// block.
				var packets = HermesPacket.Enpacket(bytes, ref sequence, 20u);
				foreach (var p in packets)
				{
					if (!HermesOutgoing.Set(p.ToArray(), PacketSendTimeout))
					{
						// Unlike the Kinnex path, a Hermes timeout returns false without raising a
						// Problem.
						return false;
					}
				}
				return true;
			}

			// Neither stream is operational yet, so the block is dropped without a Problem.
			return false;
		}

		// EXPERIMENTAL API
		public event Action<IList<Byte>> SendSpy
		{
			// Handlers receive every block passed to Send, before any validation.
			add { send += value; }
			remove { send -= value; }
		}

		// Property service
		public Property<ChannelState> ChannelStateProperty { get; private set; }
		public static Boolean IsLoggingPropertyChanges { get; set; }

		// PRIVATE METHODS

		// Properties
		void CreateProperties()
		{
			// Logging is decided once per instance from the static flag's value at construction.
			ChannelStateProperty = Property.Capture(this, () => ChannelState, IsLoggingPropertyChanges);
		}
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged.Fire(this, propertyName);
		}

		bool IsHermesOperational { get; set; }
		bool IsKinnexOperational { get; set; }
		bool IsOperational { get { return IsHermesOperational || IsKinnexOperational; } }

		/// <summary>
		/// Connected maps to Operational only when a stream service reports operational; otherwise
		/// it stays Initializing until a stream handler calls this again.
		/// </summary>
		void OnGattConnectionStateChanged(ConnectionState gattState)
		{
			switch (gattState)
			{
				case ConnectionState.Disconnected:
					ChannelState = IxsaLor.ChannelState.Idle;
					break;

				case ConnectionState.Connecting:
					ChannelState = IxsaLor.ChannelState.Initializing;
					break;

				case ConnectionState.Connected:
					ChannelState = IsOperational ? IxsaLor.ChannelState.Operational : IxsaLor.ChannelState.Initializing;
					break;

				case ConnectionState.Disconnecting:
					ChannelState = IxsaLor.ChannelState.Idle;
					break;
			}
		}

		// Info service
		void StartUpInfoService()
		{
			InfoService = gatt.FindOrCreateService("Info", new Guid("730AEDE3-DE22-4E15-9EAB-323E18FBE489"));
			GattVersion = gatt.FindOrCreateCharacteristic("GattVersion", new Guid("BD0443E3-56D7-49E4-B43B-BD37BCA1B56E"), InfoService, false, false);

			InfoService.IsOperationalProperty.HasChangedTo += OnInfoServiceOperationalChanged;
		}
		void ShutDownInfoService()
		{
			if (InfoService != null)
			{
				InfoService.IsOperationalProperty.HasChangedTo -= OnInfoServiceOperationalChanged;
				InfoService = null;
			}
		}
		/// <summary>
		/// When the service goes operational, the version read (with a two-second timeout) is
		/// handed to Threads.Invoke; its result is only logged.
		/// </summary>
		void OnInfoServiceOperationalChanged(Boolean operational)
		{
			Action query = null;
			if (operational)
			{
				query = () =>
					{
						Byte[] version;
						if (GattVersion.Get(out version, TimeSpan.FromSeconds(2)))
							"GATT VERSION: {0}".Using(version.ToHex()).ToLog();
						else
							"ERROR GETTING GATT VERSION".ToLog();
					};

				Threads.Invoke(query);
			}
		}

		// Hermes stream service
		void StartUpHermesStreamService()
		{
			HermesStreamService = gatt.FindOrCreateService("HermesStream", new Guid("4CF2F7C9-BDE0-4FF8-B52C-85589682C424"));
			HermesIncoming = gatt.FindOrCreateCharacteristic("HermesIncoming", new Guid("0D2287EB-EEB9-4276-8351-506EE5B1CD3A"), HermesStreamService, true, false);
			HermesOutgoing = gatt.FindOrCreateCharacteristic("HermesOutgoing", new Guid("450885D3-EB38-4CE8-B049-93C9FD1D3BA2"), HermesStreamService, false, false);

			HermesStreamService.IsOperationalProperty.HasChangedTo += OnHermesStreamIsOperational;
			HermesIncoming.Received += OnHermesIncomingReceived;
		}
		/// <summary>
		/// HermesOutgoing has no event subscriptions, so it only needs clearing.
		/// </summary>
		public void ShutDownHermesStreamService()
		{
			if (HermesStreamService != null)
			{
				HermesStreamService.IsOperationalProperty.HasChangedTo -= OnHermesStreamIsOperational;
				HermesStreamService = null;
			}
			if (HermesIncoming != null)
			{
				HermesIncoming.Received -= OnHermesIncomingReceived;
				HermesIncoming = null;
			}
			if (HermesOutgoing != null)
			{
				HermesOutgoing = null;
			}
		}
		void OnHermesStreamIsOperational(Boolean operational)
		{
			IsHermesOperational = operational;
			// Recomputes ChannelState straight away using the current connection state, since this
			// flag alone does not raise a GATT state change.
			OnGattConnectionStateChanged(gatt.ConnectionState);
		}
		void OnHermesIncomingReceived(Byte[] value)
		{
			incomingHermesPackets.Add(value);

			// We may be restoring the old inseq
			var oldInseq = inseq;

			// Packets build up until Unpacket reports a whole block. On failure the expected
			// sequence is rolled back and the buffered packets are kept, so the next packet
			// triggers a retry over the same list; once the block's last packet is in, a failed
			// block is dropped and the next block sets the sequence afresh.
			var result = HermesPacket.Unpacket(incomingHermesPackets, ref inseq);
			if (result.Success)
			{
				// On success inseq keeps the value Unpacket advanced it to, so the next block is
				// checked against it.
				NotifyNext(result.Block);
				incomingHermesPackets.Clear();
			}
			else
			{
				result.Problem.Message.ToLog();
				inseq = oldInseq;
				// An empty packet is treated as a block end, the same as a packet marked last.
				if (value.Length == 0 || HermesPacket.IsLastPacket(value))
				{
					incomingHermesPackets.Clear();
					inseq = null;
				}
			}
		}

		// Kinnex stream service
		void StartUpKinnexStreamService()
		{
			KinnexStreamService = gatt.FindOrCreateService("KinnexStream", new Guid("FEBA9EA9-1C74-47AC-8093-CF2EB222C634"));
			Incoming = gatt.FindOrCreateCharacteristic("Incoming", new Guid("DF988F75-33C0-48BA-89F0-BBBFD6FEC965"), KinnexStreamService, true, false);
			IncomingLast = gatt.FindOrCreateCharacteristic("IncomingLast", new Guid("FB4C5267-EE23-4448-8FDA-AAD3CD840BD0"), KinnexStreamService, true, false);
			Outgoing = gatt.FindOrCreateCharacteristic("Outgoing", new Guid("8CD95206-0F24-4426-BD2B-FE0E480BE1C5"), KinnexStreamService, false, false);
			OutgoingLast = gatt.FindOrCreateCharacteristic("OutgoingLast", new Guid("478E0E19-E348-471E-B535-A654C6E99A2E"), KinnexStreamService, false, false);

			KinnexStreamService.IsOperationalProperty.HasChangedTo += OnKinnexStreamIsOperational;
			Incoming.Received += OnKinnexIncomingReceived;
			IncomingLast.Received += OnKinnexIncomingLastReceived;
		}
		void ShutDownKinnexStreamService()
		{
			if (KinnexStreamService != null)
			{
				KinnexStreamService.IsOperationalProperty.HasChangedTo -= OnKinnexStreamIsOperational;
				KinnexStreamService = null;
			}
			if (Incoming != null)
			{
				Incoming.Received -= OnKinnexIncomingReceived;
				Incoming = null;
			}
			if (IncomingLast != null)
			{
				IncomingLast.Received -= OnKinnexIncomingLastReceived;
				IncomingLast = null;
			}
		}
		void OnKinnexStreamIsOperational(Boolean operational)
		{
			IsKinnexOperational = operational;
			OnGattConnectionStateChanged(gatt.ConnectionState);
		}
		void OnKinnexIncomingReceived(Byte[] value)
		{
			// Non-final Kinnex packets are only buffered; nothing is decoded until IncomingLast
			// arrives.
			incomingKinnexBlock.AddRange(value);
		}
		void OnKinnexIncomingLastReceived(Byte[] value)
		{
			incomingKinnexBlock.AddRange(value);

			// For example, a frame whose packets total one byte is reported here, with only the
			// final packet attached as diagnostic bytes.
			if (incomingKinnexBlock.Count < 2)
			{
				NotifyProblem(new PacketProblem
				{
					Message = "Frame is too short",
					DiagnosticBytes = value,
				});
			}
			else
			{
				// A null result is not published; decode failures reach observers through
				// Codec.Problems, which is wired to NotifyProblem.
				var block = Codec.Decode(incomingKinnexBlock, false);
				if (block != null)
					NotifyNext(block);
			}
			// The buffer is cleared on every path, so a bad frame never mixes into the next one.
			incomingKinnexBlock.Clear();
		}

		// Private variables
		private event Action<IList<Byte>> send;
		private ChannelState channelState;
		/// <summary>
		/// Outgoing Hermes sequence counter, advanced by Enpacket across all sent blocks.
		/// </summary>
		private Byte sequence;
		/// <summary>
		/// Expected incoming Hermes sequence; null means no block has set it yet.
		/// </summary>
		private Byte? inseq;
		private IGattDevice gatt;
		private Boolean ownsDevice;
		/// <summary>
		/// Hermes packets held until Unpacket reports a complete block or the block ends.
		/// </summary>
		private List<IList<Byte>> incomingHermesPackets = new List<IList<Byte>>();
		/// <summary>
		/// Bytes of the Kinnex frame in progress, appended in arrival order from Incoming and
		/// IncomingLast.
		/// </summary>
		private List<Byte> incomingKinnexBlock = new List<Byte>();

		private IGattService InfoService;
		private IGattCharacteristic GattVersion;

		private IGattService HermesStreamService;
		private IGattCharacteristic HermesIncoming;
		private IGattCharacteristic HermesOutgoing;

		private IGattService KinnexStreamService;
		private IGattCharacteristic Incoming;
		private IGattCharacteristic IncomingLast;
		private IGattCharacteristic Outgoing;
		private IGattCharacteristic OutgoingLast;

		/// <summary>
		/// Shared by the send and receive paths; it is null after Dispose.
		/// </summary>
		private CheckedFrameCodec Codec;
	}
}
