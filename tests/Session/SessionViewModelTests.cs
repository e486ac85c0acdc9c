/*
 * Tests SessionViewModel over a session with the four-signal SignalDevice. The constructor runs
 * dispatcher calls inline and stands in for the host's file dialogs: LoadFile returns the file
 * field and SaveFile appends to saved. It also collects user messages and problems, then activates
 * and waits until the model has followed the session. xUnit builds a new instance for each test
 * and disposes it afterwards, so every test starts from a freshly connected product with an erased
 * recording. The helpers run commands only when they are enabled, select signals one by one and
 * make a timed recording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using FrameworkExtensions;
using IxsaLor;
using IxsaLor.Session;
using Xunit;

namespace Tests.Session
{
	/// <summary>
	/// The view model over a session with the signal product, as a program joins them: a dispatch
	/// delegate, the host's file delegates, and a dispatcher for its commands.
	/// </summary>
	public class SessionViewModelTests : IDisposable
	{
		readonly Rig rig;
		readonly SessionViewModel model;
		readonly List<string> messages = new List<string>();
		readonly List<IProblem> problems = new List<IProblem>();
		/// <summary>
		/// Each entry is the saved data with the file name the model chose. Tests check the
		/// extension and decode the data.
		/// </summary>
		readonly List<Tuple<byte[], string>> saved = new List<Tuple<byte[], string>>();
		/// <summary>
		/// Returned by the LoadFile delegate. Tests set it before running SelectFileCommand or
		/// FirmwareCommand.
		/// </summary>
		LoadFileResult file;

		public SessionViewModelTests()
		{
			TestPlatform.Ensure();
			// No UI thread here: what the commands queue runs where it is raised.
			UserInterface.Dispatcher = (action, wait) => action();
			rig = new Rig(activate: false, device: () => new SignalDevice());
			// The model's own dispatch delegate also runs work inline on the calling thread.
			model = new SessionViewModel(rig.Session, action => action())
			{
				AppInfo = "Tests",
				LoadFile = (title, filter) => file,
				SaveFile = (data, title, filter, extension, name, open) => { lock (saved) saved.Add(Tuple.Create(data, name)); },
				DumpBuffer = (buffer, data) => string.Join(",", data),
			};
			model.UserMessage += message => { lock (messages) messages.Add(message); };
			model.Problems += problem => { lock (problems) problems.Add(problem); };
			rig.Activate();
			// Four is the number of SignalDevice's signals. The model has to list them all before
			// a test begins.
			Assert.True(Rig.WaitFor(() => model.IsOperational && model.Signals.Count == 4), "the model did not follow the session");
		}

		/// <summary>
		/// The model is disposed before the rig, while its session still exists.
		/// </summary>
		public void Dispose()
		{
			model.Dispose();
			rig.Dispose();
		}

		static bool WaitFor(Func<bool> condition) => Rig.WaitFor(condition);

		void Run(ICommand command)
		{
			// Fails with a message instead of silently doing nothing when the command is disabled.
			Assert.True(command.CanExecute(null), "the command is not enabled");
			command.Execute(null);
		}

		/// <summary>
		/// Selects the signals one at a time, each once the settings before it are answered, so
		/// the last settings the product gets hold them all.
		/// </summary>
		void Select(params byte[] ids)
		{
			foreach (var id in ids)
			{
				// Single throws if no listed signal has that id.
				model.Signals.Single(signal => signal.Definition.Id == id).IsSelected = true;
				// CanRecord becoming true marks the product's answer to the settings this
				// selection sent.
				Assert.True(WaitFor(() => model.CanRecord), "selecting did not allow recording");
			}
		}

		void Record(TimeSpan length)
		{
			// Record ends only when the model can download, erase and play, and the session holds
			// record information.
			Run(model.RecordCommand);
			Assert.True(WaitFor(() => model.CanStop), "not recording");
			Thread.Sleep(length);
			Run(model.StopCommand);
			Assert.True(WaitFor(() => model.CanDownload && model.CanErase && model.CanPlay), "not recorded");
			Assert.True(WaitFor(() => rig.Session.SignalRecordInformation != null));
		}

		/// <summary>
		/// Runs the command on its own STA thread, where a WinForms timer presses the message box's
		/// button, so no box is left open.
		/// </summary>
		static void Answer(ICommand command, string button)
		{
			// Press returns false if the box was still open.
			Assert.True(TestPlatform.Press(button, () => command.Execute(null)), "the message box was not closed");
		}

		[Fact]
		public void SelectedSignalsAreRecordedStoppedAndPlayed()
		{
			// Nothing is selected yet, so recording is not allowed.
			Assert.False(model.CanRecord);
			Assert.Equal("Erased", model.RecordStatus);

			Select(4, 1);
			Record(TimeSpan.FromMilliseconds(300));
			var information = rig.Session.SignalRecordInformation;
			// The signals were selected as 4 then 1, but they come back in id order.
			Assert.Equal(new byte[] { 1, 4 }, information.SignalIds);
			Assert.Equal(5, information.Period);
			Assert.Equal("Recorded", model.RecordStatus);

			Run(model.PlayCommand);
			Assert.True(WaitFor(() => model.RecordStatus == "Playing"));
			// The status returns to Recorded when playback ends.
			Assert.True(WaitFor(() => model.RecordStatus == "Recorded"), "playback did not end");
			Assert.Empty(problems);
			Assert.Empty(messages);
		}

		[Fact]
		public void EraseAsksFirstAndErasesOnlyOnOk()
		{
			Select(1);
			Record(TimeSpan.FromMilliseconds(100));

			Answer(model.EraseCommand, "Cancel");
			// Gives an erase that should not happen time to show before the status is checked.
			Thread.Sleep(300);
			Assert.Equal("Recorded", model.RecordStatus);

			Answer(model.EraseCommand, "OK");
			Assert.True(WaitFor(() => model.IsErased), "not erased");
			Assert.False(model.CanDownload);
			// After erasing, the earlier selection still allows a new recording.
			Assert.True(model.CanRecord);
		}

		[Fact]
		public void DownloadSavesADiagnosticFileWithTheRecordedSamples()
		{
			model.RecordingNotes = "bench run";
			Select(1, 4);
			Record(TimeSpan.FromMilliseconds(300));
			var information = rig.Session.SignalRecordInformation;

			Run(model.DownloadCommand);
			Assert.True(WaitFor(() => { lock (saved) return saved.Count == 1; }), "nothing was saved");
			Assert.True(WaitFor(() => !model.IsBusy));
			// A download is saved as a diagnostic file with the .frd extension.
			Assert.EndsWith(".frd", saved[0].Item2);

			var data = new DiagnosticData();
			// Decode returns null when the data decodes without error.
			Assert.Null(data.Decode(saved[0].Item1, DiagnosticData.DataType.Frd));
			Assert.Equal("Tests", data.Application);
			Assert.Equal("bench run", data.Notes);
			Assert.Equal("NS-0042", data.Session.ProductSerial);
			var recording = Assert.Single(data.Recordings);
			Assert.Equal(information.Period, recording.Period);
			Assert.Equal((int)information.SampleCount, recording.Samples);
			Assert.Equal("Knee Load", string.Join(" ", recording.Signals.Select(signal => signal.Name)));
			// SignalDevice streams constant values, so every Knee sample is -300 and every Load
			// sample is 40000.
			Assert.All(recording.Signals[0].Samples, value => Assert.Equal(-300, value));
			Assert.All(recording.Signals[1].Samples, value => Assert.Equal(40000, value));
			// The variables as they were at download time come with it.
			Assert.Contains(recording.Settings, setting => setting.Name == "Speed" && setting.Value == "120");
		}

		[Fact]
		public void TransferDownloadsABufferAndUploadsCsvAndDiagnosticRecordings()
		{
			model.TransferBuffer = DataTransferBuffer.Memory;
			// 300 bytes, which wrap as bytes: 0 to 255, then 0 to 43.
			model.TransferCount = 300;
			Run(model.TransferCommand);
			Assert.True(WaitFor(() => { lock (saved) return saved.Count == 1; }), "nothing was saved");
			Assert.Equal(Enumerable.Range(0, 300).Select(i => (byte)i), saved[0].Item1);
			Assert.EndsWith(".bin", saved[0].Item2);

			// A recording as sensor columns, one line a sample, goes onto the erased product.
			model.TransferDirection = SessionViewModel.DataTransferDirection.Upload;
			model.TransferBuffer = DataTransferBuffer.Recording;
			// Uploading a recording needs a file, and none is selected yet.
			Assert.False(model.CanTransfer);
			// A header row, then 40 rows of knee and load. Row i is "-i,1000+i", so the first row
			// is "-1,1001" and the last is "-40,1040".
			var csv = "knee,load" + Environment.NewLine + string.Concat(Enumerable.Range(1, 40).Select(i => "{0},{1}{2}".Using(-i, 1000 + i, Environment.NewLine)));
			file = new LoadFileResult { Name = "run.csv", Data = csv.ToBytes() };
			Run(model.SelectFileCommand);
			Assert.Equal("run.csv", model.InputFileName);
			Run(model.TransferCommand);
			Assert.True(WaitFor(() => model.CanDownload && rig.Session.SignalRecordInformation != null), "the recording was not loaded");
			Assert.Equal(40u, rig.Session.SignalRecordInformation.SampleCount);

			// Downloaded again, it is the same recording.
			model.TransferDirection = SessionViewModel.DataTransferDirection.Download;
			Run(model.TransferCommand);
			Assert.True(WaitFor(() => { lock (saved) return saved.Count == 2; }), "the recording was not saved");
			var data = new DiagnosticData();
			Assert.Null(data.Decode(saved[1].Item1, DiagnosticData.DataType.Frd));
			var recording = data.Recordings[0];
			Assert.Equal(Enumerable.Range(1, 40).Select(i => -i), recording.Signals[0].Samples);
			Assert.Equal(Enumerable.Range(1, 40).Select(i => 1000 + i), recording.Signals[1].Samples);

			// The diagnostic file loads back onto the erased product.
			Assert.Equal(TransactionStatus.Completed, rig.Session.RequestSignalRecordActionAsync(SignalRecordAction.Erase).Result.Status);
			Assert.True(WaitFor(() => model.IsErased));
			model.TransferDirection = SessionViewModel.DataTransferDirection.Upload;
			file = new LoadFileResult { Name = "run.frd", Data = saved[1].Item1 };
			Run(model.SelectFileCommand);
			Assert.True(WaitFor(() => model.CanTransfer));
			Run(model.TransferCommand);
			Assert.True(WaitFor(() => model.CanDownload && rig.Session.SignalRecordInformation != null), "the file was not loaded");
			// The raw recording read back from the product equals the downloaded recording
			// converted to raw form.
			var raw = rig.Session.GetAsync(DataTransferBuffer.Recording, null, CancellationToken.None).Result;
			Assert.Equal(recording.ToRaw(), raw.Data);
			Assert.True(WaitFor(() => !model.IsBusy));
			Assert.Empty(messages);
		}

		[Fact]
		public void CancelEndsATransferWithoutSaving()
		{
			// A million bytes is large enough that the transfer is still running when Cancel is
			// pressed.
			model.TransferBuffer = DataTransferBuffer.Flash;
			model.TransferCount = 1000000;
			Run(model.TransferCommand);
			Assert.True(WaitFor(() => model.TransferProgress > 0));
			Run(model.CancelCommand);
			Assert.True(WaitFor(() => !model.IsBusy), "the transfer did not end");
			// Cancelling gives exactly one message, and nothing is saved.
			Assert.StartsWith("Transfer Cancelled.", Assert.Single(messages));
			Assert.Empty(saved);
			// Cancel turns off again and Transfer is allowed again.
			Assert.False(model.CancelCommand.CanExecute(null));
			Assert.True(model.CanTransfer);
		}

		[Fact]
		public void FirmwareCommandChecksTheImageThenUploadsAndUpdates()
		{
			// A 1000-byte image body. For example, byte 251 is 0 and byte 252 is 1.
			var body = Enumerable.Range(0, 1000).Select(i => (byte)(i % 251)).ToArray();
			// Four zero bytes stand where the CRC belongs, so the check fails before anything is
			// uploaded.
			file = new LoadFileResult { Name = "image.bin", Data = body.Concat(new byte[4]).ToArray() };
			Run(model.FirmwareCommand);
			Assert.True(WaitFor(() => messages.Count == 1));
			Assert.Equal("Unable to update firmware.  CRC check failed.", messages[0]);
			Assert.Null(model.FirmwareUpdateStatus);

			// This time the body's own CRC is appended, so the image passes the check.
			file = new LoadFileResult { Name = "image.bin", Data = body.Concat(BitConverter.GetBytes(body.Crc())).ToArray() };
			Run(model.FirmwareCommand);
			Assert.True(WaitFor(() => model.FirmwareUpdateStatus == "Completed" && !model.IsBusy), "the update did not complete");
			// The successful update adds no message to the earlier CRC failure message.
			Assert.Single(messages);
			Assert.False(model.CanUpdateFirmware);
		}

		[Fact]
		public void TestCommandTurnsSubscriptionOfTheVolatileVariablesOnAndOff()
		{
			var speed = rig.Session.GetSharedVariable<long>(1);
			// Each run of the command flips subscription of the volatile variables, including
			// Speed.
			Run(model.TestCommand);
			Assert.True(WaitFor(() => speed.IsSubscribing), "not subscribed");
			Run(model.TestCommand);
			Assert.True(WaitFor(() => !speed.IsSubscribing), "not unsubscribed");
			Assert.Empty(problems);
		}

		[Fact]
		public void ADisposedModelNoLongerFollowsTheSessionsVariables()
		{
			// A second model over the same session is disposed, and this test's model must keep
			// following the session.
			new SessionViewModel(rig.Session, action => action()).Dispose();
			// The product gives another definition of Count, and the session replaces the variable.
			rig.Session.Define(new VariableDefinition { Id = 5, Name = "Count", Length = 2, Type = VariableTypeCode.Integer, IsReadOnly = true });
			Assert.True(WaitFor(() => model.Variables.Count == 5));
			Assert.Equal(2, model.Variables.Single(variable => variable.Variable.Definition.Id == 5).Variable.Definition.Length);
		}

		[Fact]
		public void TheVariableListKeepsTheVariablesThatMatchAnyFilterWord()
		{
			Assert.True(WaitFor(() => model.Variables.Count == 5));
			// Words are separated by spaces and matched without regard to case: "spe" keeps Speed
			// and "LAB" keeps Label.
			model.VariableFilter = "spe LAB";
			Assert.Equal("Speed Label", string.Join(" ", model.Variables.Select(variable => variable.Variable.Definition.Name)));
			// A filter of only whitespace lists all five variables again.
			model.VariableFilter = " ";
			Assert.Equal(5, model.Variables.Count);
		}
	}
}
