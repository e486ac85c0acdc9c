/*
 * Extends the test product with four constant signals and tests the session's SignalSource. The
 * tests cover decoding streamed frames with the signals' definitions, replacing and stopping a
 * stream, the record, stop, play and erase cycle with its statuses and progress, and actions that
 * fail when the product ignores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FrameworkExtensions;
using IxsaLor;
using IxsaLor.Session;
using Xunit;

namespace Tests.Session
{
	/// <summary>
	/// The test product with four signals of both widths, signed and unsigned; it streams them as
	/// plain values, which only their definitions can decode.
	/// </summary>
	class SignalDevice : TestDevice
	{
		/// <summary>
		/// Length is the width in bytes. Each value below fits its width: -300 fits two signed
		/// bytes, 200 one unsigned byte, -5 one signed byte, and 40000 needs two unsigned bytes
		/// because it is over 32767.
		/// </summary>
		internal static readonly SignalDefinition[] SignalDefs =
		{
			new SignalDefinition { Id = 1, Name = "Knee", Sensor = "knee", Length = 2 },
			new SignalDefinition { Id = 2, Name = "Heel", Sensor = "heel", Length = 1, IsUnsigned = true },
			new SignalDefinition { Id = 3, Name = "Toe", Sensor = "toe", Length = 1 },
			new SignalDefinition { Id = 4, Name = "Load", Sensor = "load", Length = 2, IsUnsigned = true },
		};

		/// <summary>
		/// Constant values, so every streamed frame and recorded sample is the same.
		/// </summary>
		readonly SignalInstance[] signals =
		{
			new SignalInstance { Id = 1, Value = -300 }, new SignalInstance { Id = 2, Value = 200 },
			new SignalInstance { Id = 3, Value = -5 }, new SignalInstance { Id = 4, Value = 40000 },
		};

		protected override IEnumerable<SignalDefinition> GetSignalDefinitions() => SignalDefs;

		protected override IEnumerable<SignalInstance> GetSignals() => signals;
	}

	public class SignalTests
	{
		static Rig SignalRig() => new Rig(device: () => new SignalDevice());

		[Fact]
		public async Task StreamedSignalsArriveDecodedWithTheirDefinitions()
		{
			using (var rig = SignalRig())
			{
				var source = rig.Session.SignalSource;
				Assert.Equal("1 Knee 2, 2 Heel 1, 3 Toe 1, 4 Load 2",
					string.Join(", ", source.GetSignalDefinitions().Select(d => d.Id + " " + d.Name + " " + d.Length)));

				var frames = new List<IList<int>>();
				source.SignalsReceived += values => { lock (frames) frames.Add(values); };

				// Asks for all four signals every 20 units of period.
				var result = await source.RequestSignalStreamAsync(new SignalStreamRequest { Period = 20, Signals = new byte[] { 1, 2, 3, 4 } });
				Assert.Equal(TransactionStatus.Completed, result.Status);
				Assert.Equal(20, result.Stream.Period);
				Assert.Equal(new byte[] { 1, 2, 3, 4 }, result.Stream.Signals.Select(s => s.Id));
				// At least three frames. Each has to decode to the same four constants.
				Assert.True(Rig.WaitFor(() => { lock (frames) return frames.Count >= 3; }));
				lock (frames)
					Assert.All(frames, values => Assert.Equal(new[] { -300, 200, -5, 40000 }, values));

				// A new request replaces the stream, and its frames decode with the new signals.
				result = await source.RequestSignalStreamAsync(new SignalStreamRequest { Period = 20, Signals = new byte[] { 2, 4 } });
				Assert.Equal(TransactionStatus.Completed, result.Status);
				// Cleared after the answer, so the check below counts frames that follow it.
				lock (frames) frames.Clear();
				Assert.True(Rig.WaitFor(() => { lock (frames) return frames.Count >= 2; }));
				lock (frames)
					Assert.All(frames, values => Assert.Equal(new[] { 200, 40000 }, values));

				// Period zero stops it: nothing comes after the answer.
				result = await source.RequestSignalStreamAsync(new SignalStreamRequest { Period = 0, Signals = new byte[] { 2 } });
				Assert.Equal(TransactionStatus.Completed, result.Status);
				lock (frames) frames.Clear();
				// Waits the full 300 ms. No frame may arrive in that time.
				Time.WaitFor(() => false, TimeSpan.FromMilliseconds(300));
				lock (frames)
					Assert.Empty(frames);
			}
		}

		[Fact]
		public async Task TheDeviceRecordsPlaysAndErasesAndTheSessionFollows()
		{
			using (var rig = SignalRig())
			{
				var source = rig.Session.SignalSource;
				var statuses = new List<SignalRecordStatus>();
				var progress = new List<float>();
				source.SignalRecordStatusProperty.HasChangedTo += status => { lock (statuses) statuses.Add(status); };
				source.SignalRecordProgressProperty.HasChangedTo += value => { lock (progress) progress.Add(value); };

				var settings = await source.RequestSignalRecordSettingsAsync(new SignalRecordSettings { Period = 5, SignalIds = new List<byte> { 1, 4 } });
				Assert.Equal(TransactionStatus.Completed, settings.Status);
				Assert.Equal(5, settings.Period);
				Assert.Equal(new byte[] { 1, 4 }, settings.SignalIds);

				// Taken just before recording starts. StartTimeUtc must be within one second of
				// it.
				var started = DateTime.UtcNow;
				Assert.Equal(TransactionStatus.Completed, (await source.RequestSignalRecordActionAsync(SignalRecordAction.Record)).Status);
				Assert.Equal(SignalRecordStatus.Recording, source.SignalRecordStatus);
				// Record information stays null until the recording stops.
				Assert.Null(source.SignalRecordInformation);
				Time.WaitFor(() => false, TimeSpan.FromMilliseconds(500));

				Assert.Equal(TransactionStatus.Completed, (await source.RequestSignalRecordActionAsync(SignalRecordAction.Stop)).Status);
				Assert.True(Rig.WaitFor(() => source.SignalRecordInformation != null), "no record information");
				var information = source.SignalRecordInformation;
				Assert.Equal(SignalRecordStatus.Recorded, source.SignalRecordStatus);
				Assert.Equal(5, information.Period);
				Assert.Equal(new byte[] { 1, 4 }, information.SignalIds);
				Assert.InRange(information.StartTimeUtc, started.AddSeconds(-1), started.AddSeconds(1));
				Assert.True(information.SampleCount > 0);

				Assert.Equal(TransactionStatus.Completed, (await source.RequestSignalRecordActionAsync(SignalRecordAction.Play)).Status);
				// Four statuses so far: Recording, Recorded, Playing and Recorded again.
				Assert.True(Rig.WaitFor(() => { lock (statuses) return statuses.Count == 4; }), "playback did not end");
				// Playback keeps the same information instance.
				Assert.Same(information, source.SignalRecordInformation);

				Assert.Equal(TransactionStatus.Completed, (await source.RequestSignalRecordActionAsync(SignalRecordAction.Erase)).Status);
				Assert.True(Rig.WaitFor(() => source.SignalRecordStatus == SignalRecordStatus.Erased));
				Assert.Null(source.SignalRecordInformation);

				lock (statuses)
					Assert.Equal("Recording Recorded Playing Recorded Erasing Erased", string.Join(" ", statuses));
				// Recording reports full progress, playback a share on the way.
				lock (progress)
				{
					Assert.Contains(1f, progress);
					Assert.Contains(progress, value => value > 0 && value < 1);
				}
			}
		}

		[Fact]
		public async Task ActionsTheDeviceIgnoresFailAndChangeNothing()
		{
			using (var rig = SignalRig())
			{
				var source = rig.Session.SignalSource;

				// Nothing to erase or stop, and no record settings yet.
				foreach (var action in new[] { SignalRecordAction.Erase, SignalRecordAction.Stop, SignalRecordAction.Play, SignalRecordAction.Record })
				{
					// With nothing recorded and no settings sent, the product ignores every
					// action, and each one fails with a message naming it.
					var result = await source.RequestSignalRecordActionAsync(action);
					Assert.Equal(TransactionStatus.Failed, result.Status);
					Assert.Equal("The product ignored the " + action + " request", result.Error.Message);
				}

				// The failed requests leave the status at Erased and no record information.
				Assert.Equal(SignalRecordStatus.Erased, source.SignalRecordStatus);
				Assert.Null(source.SignalRecordInformation);
			}
		}
	}
}
