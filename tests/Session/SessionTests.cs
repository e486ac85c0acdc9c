/*
 * Tests a host session against a simulated product joined through a StreamBlockChannel. TestDevice
 * supplies five variables, four properties and no signals, and starts each instance from the same
 * values. Rig builds the device, the channel and the session in that order, records every session
 * state and disconnect reason, connects the device and, unless told otherwise, activates the
 * session and waits until it is operational. Each test owns a Rig in a using block, so the session
 * and the channel are disposed even when an assertion fails. Events arrive on other threads, so
 * tests poll with a ten-second limit and lock the lists their handlers fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FrameworkExtensions;
using IxsaLor;
using IxsaLor.Session;
using Xunit;
using HostSession = IxsaLor.Session.Session;

namespace Tests.Session
{
	/// <summary>
	/// A small product: five variables of the four shared types, a few properties and no signals.
	/// </summary>
	class TestDevice : SimulatedDevice
	{
		/// <summary>
		/// Ids run from 1 to 5 and match the array positions that Fresh uses (id minus one). Speed
		/// has a Maximum of 1000, which is why writing 1001 throws. It is also the only
		/// subscribable and volatile variable. Reset is write-only and Count is read-only.
		/// </summary>
		internal readonly VariableDefinition[] Definitions =
		{
			new VariableDefinition { Id = 1, Name = "Speed", Length = 2, Type = VariableTypeCode.Integer, Maximum = 1000, IsSubcribable = true, IsVolatile = true },
			new VariableDefinition { Id = 2, Name = "Label", Length = 20, Type = VariableTypeCode.String },
			new VariableDefinition { Id = 3, Name = "Enabled", Length = 1, Type = VariableTypeCode.Boolean },
			new VariableDefinition { Id = 4, Name = "Reset", Length = 1, Type = VariableTypeCode.Boolean, IsWriteOnly = true },
			new VariableDefinition { Id = 5, Name = "Count", Length = 1, Type = VariableTypeCode.Integer, IsReadOnly = true },
		};

		/// <summary>
		/// Built on the first call to GetVariables and then kept, so the base class and the indexer
		/// always see the same Variable objects.
		/// </summary>
		Variable[] variables;

		/// <summary>
		/// SignalDevice derives from this class and replaces only the signal lists, so these
		/// product codes apply to both devices.
		/// </summary>
		public TestDevice() : base(ProductCode.Northstar, StreamEncodingCode.Stream1, MessageProtocolCode.Kinnex, SignalEncodingCode.Values)
		{
			// Connect and disconnect each take 50 ms, so Rig's blocking ConnectAsync().Wait()
			// returns quickly.
			SimulatedConnectTime = TimeSpan.FromMilliseconds(50);
			SimulatedDisconnectTime = TimeSpan.FromMilliseconds(50);

			// The simulator keeps its variables from run to run; each test starts from the same values.
			foreach (var variable in Fresh())
				this[variable.Id].CopyValueFrom(variable);
		}

		/// <summary>
		/// Reads the live variable through the base class's Variables table by id. For example,
		/// this[5] is Count, which starts at 7.
		/// </summary>
		internal Variable this[byte id] => Variables[id].Variable;

		/// <summary>
		/// The console test expects this to reach the session's ButtonSource as "Power Double".
		/// </summary>
		internal void PressPower() => Press(ButtonType.Power, ButtonPress.Double);

		/// <summary>
		/// Volatile because the test thread sets it while heartbeats are handled on the simulator's
		/// side.
		/// </summary>
		internal volatile bool IsMute;

		/// <summary>
		/// While muted, heartbeats are swallowed instead of answered. The session then reports
		/// ConnectionError.Read and ends with CommunicationsError.
		/// </summary>
		internal override void OnHeartbeat(HeartbeatMessage message) { if (!IsMute) base.OnHeartbeat(message); }

		protected override IEnumerable<VariableDefinition> GetVariableDefinitions() => Definitions;

		protected override IEnumerable<Variable> GetVariables() => variables ?? (variables = Fresh());

		/// <summary>
		/// Makes new variables with the starting values: Speed 120, Label "bench", Count 7, and
		/// both booleans at their default. The constructor copies these into the kept variables so
		/// each test sees the same values.
		/// </summary>
		Variable[] Fresh() => new Variable[]
		{
			new IntegerVariable(Definitions[0]) { Value = 120 }, new StringVariable(Definitions[1]) { Value = "bench" },
			new BooleanVariable(Definitions[2]), new BooleanVariable(Definitions[3]), new IntegerVariable(Definitions[4]) { Value = 7 },
		};

		protected override IEnumerable<SignalDefinition> GetSignalDefinitions() => new SignalDefinition[0];

		protected override IEnumerable<SignalInstance> GetSignals() => new SignalInstance[0];

		/// <summary>
		/// Serial, Firmware and Build come back through GetProductProperty. The session's Product
		/// property is "Northstar", which comes from the product code, not from this list.
		/// </summary>
		protected override IEnumerable<NameValuePair> GetProperties() => new[]
		{
			new NameValuePair { Name = "Serial", Value = "NS-0042" }, new NameValuePair { Name = "Firmware", Value = "2.1.0" },
			new NameValuePair { Name = "Build", Value = "417" }, new NameValuePair { Name = "Application", Value = "Bench" },
		};

		public override byte SimulatedBatteryCharge { get; set; }
	}

	/// <summary>
	/// The device behind a StreamBlockChannel, and a session over the channel, as a program joins
	/// them.
	/// </summary>
	class Rig : IDisposable
	{
		public readonly TestDevice Device;
		public readonly StreamBlockChannel Channel;
		public readonly HostSession Session;
		/// <summary>
		/// Filled under a lock by the HasChangedTo handler, which runs on session threads.
		/// </summary>
		public readonly List<SessionState> States = new List<SessionState>();
		/// <summary>
		/// Filled under a lock each time Disconnecting is raised. A session ended with IsActive =
		/// false adds nothing here.
		/// </summary>
		public readonly List<DisconnectReason> Reasons = new List<DisconnectReason>();

		/// <summary>
		/// Passing activate: false lets a test change settings or attach listeners before the
		/// session starts. The device factory lets SignalDevice take the place of TestDevice.
		/// </summary>
		public Rig(bool activate = true, Func<TestDevice> device = null)
		{
			TestPlatform.Ensure();
			Device = device == null ? new TestDevice() : device();
			Channel = new StreamBlockChannel(Device, true);
			Session = new HostSession(Channel, new SessionSettings());
			// Both handlers are attached before the device connects and the session activates, so
			// the first Initializing state is recorded as well.
			Session.SessionStateProperty.HasChangedTo += state => { lock (States) States.Add(state); };
			Session.Disconnecting += reason => { lock (Reasons) Reasons.Add(reason); };
			// Blocks until the simulated product is connected, so activation always starts against
			// a connected channel.
			Device.ConnectAsync().Wait();
			if (activate)
				Activate();
		}

		/// <summary>
		/// The assertion fails the test if the session is not Operational within WaitFor's ten
		/// seconds.
		/// </summary>
		public void Activate()
		{
			Session.IsActive = true;
			Assert.True(WaitFor(() => Session.SessionState == SessionState.Operational), "session did not become operational");
		}

		/// <summary>
		/// Returns false rather than throwing when the condition stays false for ten seconds, so
		/// callers assert on the result.
		/// </summary>
		public static bool WaitFor(Func<bool> condition) => Time.WaitFor(condition, TimeSpan.FromSeconds(10));

		public void Dispose()
		{
			// The session is disposed before the channel it runs over.
			Session.Dispose();
			Channel.Dispose();
		}
	}

	public class SessionTests
	{
		[Fact]
		public void BecomesOperationalWithTheProductPropertiesAndEndsOnIsActiveFalse()
		{
			using (var rig = new Rig())
			{
				var session = rig.Session;
				// Exactly two states: the session went straight from Initializing to Operational.
				Assert.Equal("Initializing Operational", string.Join(" ", rig.States));
				Assert.Equal(ProductCode.Northstar, session.Product);
				Assert.Equal("NS-0042", session.GetProductProperty(ProductPropertyName.Serial));
				Assert.Equal("2.1.0", session.GetProductProperty(ProductPropertyName.Firmware));
				Assert.Equal("417", session.GetProductProperty(ProductPropertyName.Build));
				Assert.Equal("Northstar", session.GetProductProperty(ProductPropertyName.Product));
				// The device lists no such property, so the session returns null.
				Assert.Null(session.GetProductProperty(ProductPropertyName.Repo));

				session.IsActive = false;
				// Checked without waiting, so setting IsActive to false reaches Idle before it
				// returns.
				Assert.Equal(SessionState.Idle, session.SessionState);
				// Ending the session locally raises no Disconnecting event.
				Assert.Empty(rig.Reasons);

				// The product stays connected, so the session can start over.
				rig.Activate();
				Assert.Equal(ConnectionState.Connected, rig.Device.ConnectionState);
			}
		}

		[Fact]
		public async Task TheProductEndingTheConnectionRaisesDisconnectingWithItsReason()
		{
			var errors = new List<ConnectionError>();
			using (var rig = new Rig())
			{
				rig.Session.ConnectionErrorHandler = error => { errors.Add(error); return ConnectionErrorResponse.Disconnect; };
				// A product-initiated shutdown arrives as ModeSwitch and never reaches the error
				// handler.
				rig.Device.SimulateForceOff();
				Assert.True(Rig.WaitFor(() => rig.Session.SessionState == SessionState.Idle));
				Assert.Equal(new[] { DisconnectReason.ModeSwitch }, rig.Reasons.ToArray());
				Assert.Empty(errors);
			}

			// Without warning, the channel is lost: the handler is asked and ends the session.
			using (var rig = new Rig())
			{
				rig.Session.ConnectionErrorHandler = error => { errors.Add(error); return ConnectionErrorResponse.Disconnect; };
				// Dropping the connection from the device side is reported to the handler as
				// DeviceDisconnected. Its Disconnect answer ends the session with
				// CommunicationsError and clears IsActive.
				await rig.Device.DisconnectAsync();
				Assert.True(Rig.WaitFor(() => rig.Session.SessionState == SessionState.Idle));
				Assert.Equal(new[] { DisconnectReason.CommunicationsError }, rig.Reasons.ToArray());
				Assert.Equal(new[] { ConnectionError.DeviceDisconnected }, errors.ToArray());
				Assert.False(rig.Session.IsActive);
			}
		}

		[Fact]
		public async Task IgnoringALostChannelWaitsForTheProductToComeBack()
		{
			using (var rig = new Rig())
			{
				// With Ignore, IsActive stays true and the session falls back to Initializing
				// until the product returns.
				rig.Session.ConnectionErrorHandler = error => ConnectionErrorResponse.Ignore;
				await rig.Device.DisconnectAsync();
				Assert.True(Rig.WaitFor(() => rig.Session.SessionState == SessionState.Initializing));
				Assert.True(rig.Session.IsActive);

				await rig.Device.ConnectAsync();
				Assert.True(Rig.WaitFor(() => rig.Session.SessionState == SessionState.Operational));
				Assert.Empty(rig.Reasons);
				// The properties are read again after reconnecting.
				Assert.Equal("2.1.0", rig.Session.GetProductProperty(ProductPropertyName.Firmware));
			}
		}

		[Fact]
		public void HeartbeatsKeepTheLinkAndASilentProductIsAConnectionError()
		{
			var errors = new List<ConnectionError>();
			using (var rig = new Rig(activate: false))
			{
				// Set before activation. The 1.5-second wait below then spans about seven 200 ms
				// ping intervals with heartbeats answered.
				rig.Session.Settings.PingInterval = TimeSpan.FromMilliseconds(200);
				rig.Session.ConnectionErrorHandler = error => { lock (errors) errors.Add(error); return ConnectionErrorResponse.Disconnect; };
				rig.Activate();
				// The condition is always false, so this simply waits the full 1.5 seconds.
				Time.WaitFor(() => false, TimeSpan.FromSeconds(1.5));
				Assert.Equal(SessionState.Operational, rig.Session.SessionState);

				rig.Device.IsMute = true;
				Assert.True(Rig.WaitFor(() => rig.Session.SessionState == SessionState.Idle));
				// Exactly one Read error is reported once the product stops answering.
				Assert.Equal(new[] { ConnectionError.Read }, errors.ToArray());
				Assert.Equal(new[] { DisconnectReason.CommunicationsError }, rig.Reasons.ToArray());
			}
		}

		/// <summary>
		/// A minimal INotifyPropertyChanged object whose SpeedProperty serves as the target of a
		/// VariableBinder binding.
		/// </summary>
		class Holder : System.ComponentModel.INotifyPropertyChanged
		{
			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
			long speed;
			/// <summary>
			/// The setter passes the backing field, a callback that raises PropertyChanged by name,
			/// and SpeedProperty to Property.Set.
			/// </summary>
			public long Speed { get { return speed; } set { Property.Set(ref speed, value, name => PropertyChanged.Fire(this, name), SpeedProperty); } }
			public Property<long> SpeedProperty { get; }
			/// <summary>
			/// SpeedProperty is captured from the Speed getter once, in the constructor, before any
			/// binding uses it.
			/// </summary>
			public Holder() { SpeedProperty = Property.Capture(this, () => Speed); }
		}

		[Fact]
		public async Task SharedVariablesFollowTheProduct()
		{
			using (var rig = new Rig())
			{
				var source = rig.Session.SharedVariableSource;
				var device = rig.Device;
				// The order follows the device's definitions, ids 1 to 5.
				Assert.Equal("1 Speed, 2 Label, 3 Enabled, 4 Reset, 5 Count",
					string.Join(", ", source.SharedVariables.Select(v => v.Definition.Id + " " + v.Definition.Name)));

				// Fetching first makes the cached values valid. Each one is then compared with the
				// device's own value.
				await source.FetchSharedVariableValuesAsync();
				var speed = source.GetSharedVariable<long>(1);
				var label = source.GetSharedVariable<string>(2);
				var count = source.GetSharedVariable<long>(5);
				Assert.Equal(device[1].Object, speed.Value);
				Assert.Equal(device[2].Object, label.Value);
				Assert.Equal(device[3].Object, source.GetSharedVariable<bool>(3).Value);
				Assert.Equal(7L, await count.GetValueAsync());
				// Position 3 is the write-only Reset, whose value cannot be read, so it stays
				// invalid.
				Assert.False(source.SharedVariables[3].IsValid);

				await label.SetValueAsync("host");
				Assert.Equal("host", device[2].Object);

				// Rejected values start no exchange.
				Assert.Throws<ArgumentOutOfRangeException>(() => speed.Value = 1001);
				// Count is read-only, so the set fails without sending. The device keeps 7, as the
				// next line shows.
				await Assert.ThrowsAsync<InvalidOperationException>(() => count.SetValueAsync(3));
				Assert.Equal(7L, device[5].Object);

				var seen = new List<long>();
				speed.HasChangedTo += value => { lock (seen) seen.Add(value); };
				// Turns on subscription for id 1 only. After that, device-side changes are pushed
				// without fetching.
				await source.SubscribeSharedVariabesAsync(true, 1);
				Assert.True(speed.IsSubscribing);
				((IntegerVariable)device[1]).Value = 500;
				Assert.True(Rig.WaitFor(() => { lock (seen) return seen.Contains(500); }));

				var holder = new Holder();
				// The binding copies variable changes into holder.Speed until it is disposed at
				// the end of the using block.
				using (VariableBinder.Bind(speed, holder.SpeedProperty, VariableBinding.VariableSetsProperty))
				{
					((IntegerVariable)device[1]).Value = 640;
					Assert.True(Rig.WaitFor(() => holder.Speed == 640));
				}

				// The write-only boolean shows as a button that stamps true.
				var reset = new VariableViewModel(source.SharedVariables[3]);
				Assert.True(reset.BooleanButtonCommand.CanExecute(null));
				reset.BooleanButtonCommand.Execute(null);
				// Executing the button command writes true to the device's Reset.
				Assert.True(Rig.WaitFor(() => (bool)device[4].Object), "reset was not stamped");

				rig.Session.IsActive = false;
				// Deactivating the session invalidates the cached values and drops subscriptions.
				Assert.False(speed.IsValid);
				Assert.False(speed.IsSubscribing);
			}
		}

		[Fact]
		public void ConsoleCommandsGetTheProductsReplyAndButtonsAreReported()
		{
			using (var rig = new Rig())
			{
				var replies = new List<string>();
				var buttons = new List<string>();
				rig.Session.Console.ResponseReceived += reply => { lock (replies) replies.Add(reply); };
				rig.Session.ButtonSource.ButtonEvent += (button, press) => { lock (buttons) buttons.Add(button + " " + press); };

				// Send returns true while the session is operational. The device answers "echo
				// hello" with "hello".
				Assert.True(rig.Session.Console.Send("echo hello"));
				Assert.True(Rig.WaitFor(() => { lock (replies) return replies.Contains("hello"); }));

				rig.Device.PressPower();
				Assert.True(Rig.WaitFor(() => { lock (buttons) return buttons.Contains("Power Double"); }));

				rig.Session.IsActive = false;
				// After deactivation, Send refuses and returns false.
				Assert.False(rig.Session.Console.Send("echo again"));
			}
		}

		/// <summary>
		/// An Application that logs its session callbacks and the status flags it is given, and
		/// sets IsOperational from the callbacks.
		/// </summary>
		class TestApplication : Application
		{
			public readonly List<string> Calls = new List<string>();
			public readonly List<ulong> Flags = new List<ulong>();

			void Call(string name) { lock (Calls) Calls.Add(name); }
			protected override void OnSessionInitializing() => Call("Initializing");
			protected override void OnSessionOperational() { Call("Operational"); IsOperational = true; }
			protected override void OnSessionNonOperational() { Call("NonOperational"); IsOperational = false; }
			protected override void OnProductStatusFlagsChanged(ulong flags) { lock (Flags) Flags.Add(flags); }
			/// <summary>
			/// No dependent properties and no commands, so only the session callbacks are
			/// exercised.
			/// </summary>
			protected override Property[] OperationalDependentProperties => new Property[0];
			protected override void CreateCommands() { }
		}

		[Fact]
		public void AnApplicationFollowsTheSessionAndPowersTheProductOff()
		{
			using (var rig = new Rig(activate: false))
			{
				// Session is assigned before activation, so the application sees the whole
				// start-up.
				var application = new TestApplication { Session = rig.Session };
				rig.Activate();
				Assert.True(Rig.WaitFor(() => application.IsOperational));

				// Status flags set on the device reach both the application callback and the
				// session.
				rig.Device.ProductStatusFlags = 5;
				Assert.True(Rig.WaitFor(() => { lock (application.Flags) return application.Flags.Contains(5UL); }));
				Assert.Equal(5UL, rig.Session.ProductStatusFlags);

				// PowerOff leaves the session Idle at once. The device disconnects afterwards,
				// which is why that check polls.
				application.PowerOff();
				Assert.Equal(SessionState.Idle, rig.Session.SessionState);
				Assert.True(Rig.WaitFor(() => rig.Device.ConnectionState == ConnectionState.Disconnected));
				lock (application.Calls)
					Assert.Equal("NonOperational Initializing Operational NonOperational", string.Join(" ", application.Calls));
			}
		}

		[Fact]
		public async Task TheLoggerRoutesTheSessionChannelAndDeviceLines()
		{
			var lines = new List<string>();
			var problems = new List<IProblem>();
			// Logger.Log and Logger.Problems are static. They are reset in finally so later tests
			// do not write into these lists.
			Logger.Log = line => { lock (lines) lines.Add(line); };
			Logger.Problems = problem => { lock (problems) problems.Add(problem); };
			try
			{
				using (var rig = new Rig(activate: false))
				{
					// Subscribed before activation, so the "is operational" line is captured.
					Logger.Subscribe(rig.Session, rig.Channel, rig.Device);
					rig.Activate();
					await rig.Session.SharedVariableSource.GetSharedVariable<string>(2).SetValueAsync("logged");
					// The product answers "error" with an exception that the session logs as a
					// LogicError problem.
					rig.Session.Console.Send("error");
					// Unframed bytes spoil the frame after them, which the channel reports.
					rig.Session.Console.Send("inject xyz");
					rig.Session.Console.Send("echo spoilt");

					// Waits for the last problem expected, the channel's bad checksum, before
					// checking the lines.
					Assert.True(Rig.WaitFor(() => { lock (problems) return problems.Any(p => p.Message == "Bad checksum"); }));
					lock (lines)
					{
						// Session lines start with SESSION, device lines with SIM and channel
						// lines with CHANNEL. Problems add PROBLEM after the prefix.
						Assert.Contains("SESSION Northstar NS-0042 is operational", lines);
						Assert.Contains("SIM Label=logged", lines);
						Assert.Contains(lines, line => line.StartsWith("SESSION PROBLEM Product exception LogicError"));
						Assert.Contains(lines, line => line.StartsWith("CHANNEL PROBLEM Bad checksum"));
					}
				}
			}
			finally
			{
				Logger.Log = null;
				Logger.Problems = null;
			}
		}
	}
}
