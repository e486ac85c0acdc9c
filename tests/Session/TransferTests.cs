/*
 * Exercises the session's data transfer against the device simulated by Rig. It covers downloading
 * a recording the device made and decoding it, uploading a recording and reading it back byte for
 * byte, and round-tripping other buffers. It also covers driving a firmware update after an image
 * upload, and carrying on after a cancelled or refused transfer. Each test builds its own Rig in a
 * using block, so the rig is disposed when the test ends. Rig.WaitFor is used wherever the
 * device's reported state changes after the call that caused it has returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FrameworkExtensions;
using IxsaLor;
using IxsaLor.Session;
using Xunit;

namespace Tests.Session
{
	public class TransferTests
	{
		[Fact]
		public async Task TheRecordingDownloadsWithProgressAndARecordingLoadsIntoTheProduct()
		{
			// The factory gives this rig a SignalDevice, whose recorded values the decoding
			// asserts below check; the other tests use Rig's default device.
			using (var rig = new Rig(device: () => new SignalDevice()))
			{
				var session = rig.Session;
				var source = session.SignalSource;
				// Two signals, ids 1 and 4, are recorded, which is why the decoded recording is
				// checked at Signals[0] and Signals[1].
				await source.RequestSignalRecordSettingsAsync(new SignalRecordSettings { Period = 1, SignalIds = new byte[] { 1, 4 } });
				Assert.Equal(TransactionStatus.Completed, (await source.RequestSignalRecordActionAsync(SignalRecordAction.Record)).Status);
				// The delay lets the device take samples before Stop, so that Samples > 0 below
				// can hold.
				await Task.Delay(100);
				Assert.Equal(TransactionStatus.Completed, (await source.RequestSignalRecordActionAsync(SignalRecordAction.Stop)).Status);
				// SignalRecordInformation is set only after Stop returns, so the test waits for it
				// rather than reading it at once.
				Assert.True(Rig.WaitFor(() => source.SignalRecordInformation != null));
				var information = source.SignalRecordInformation;

				// Decoded as SessionViewModel does, with the recorded signals' definitions.
				var progress = new List<float>();
				// The progress callback may run on another thread, so each add is locked, as is
				// the later check.
				var got = await session.DataTransfer.GetAsync(DataTransferBuffer.Recording, p => { lock (progress) progress.Add(p); }, CancellationToken.None);
				Assert.Equal(TransactionStatus.Completed, got.Status);
				var recorded = new SignalRecording();
				// Each recorded id must match exactly one definition, because Single throws when
				// an id has none or several.
				var definitions = information.SignalIds.Select(id => source.GetSignalDefinitions().Single(d => d.Id == id)).ToList();
				// FromRaw returns null when decoding succeeds.
				Assert.Null(recorded.FromRaw(got.Data, information.SampleCount, definitions));
				Assert.True(recorded.Samples > 0);
				Assert.All(recorded.Signals[0].Samples, v => Assert.Equal(-300, v));
				Assert.All(recorded.Signals[1].Samples, v => Assert.Equal(40000, v));
				lock (progress)
					Assert.True(progress.Count > 0 && progress.All(p => p > 0 && p <= 1));

				// Erased, the product takes a recording from the host.
				Assert.Equal(TransactionStatus.Completed, (await source.RequestSignalRecordActionAsync(SignalRecordAction.Erase)).Status);
				// Erase completes before the status changes, so the test waits for Erased before
				// loading.
				Assert.True(Rig.WaitFor(() => source.SignalRecordStatus == SignalRecordStatus.Erased));
				var loaded = new SignalRecording { StartTimeUtc = DateTime.UtcNow, Period = 5 };
				loaded.AddSignal(1);
				loaded.AddSignal(4);
				// Rows of i and -i for i from 1 to 200 are all distinct, so the byte comparison
				// below would catch reordering or truncation.
				for (var i = 1; i <= 200; i++)
					loaded.AddSample(new[] { i, -i });

				Assert.Equal(TransactionStatus.Completed, (await session.DataTransfer.SetAsync(loaded, null, CancellationToken.None)).Status);
				// The product reports 200 samples only once it has stored the upload.
				Assert.True(Rig.WaitFor(() => source.SignalRecordInformation?.SampleCount == 200));
				got = await session.DataTransfer.GetAsync(DataTransferBuffer.Recording, null, CancellationToken.None);
				Assert.Equal(loaded.ToRaw(), got.Data);
			}
		}

		[Fact]
		public async Task TheOtherBuffersUploadAndDownload()
		{
			using (var rig = new Rig())
			{
				var transfer = rig.Session.DataTransfer;
				// The values are i*7 truncated to a byte; for example, i = 40 gives 280, which is
				// stored as 24.
				var storage = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();

				var set = await transfer.SetAsync(DataTransferBuffer.ApplicationStorage, null, CancellationToken.None, 0, storage);
				Assert.Equal(TransactionStatus.Completed, set.Status);
				// The product returns the hash of what it stored.
				Assert.Equal((ushort)storage.Crc(), new ByteStream(set.Info).ReadUShort());
				Assert.Equal(storage, (await transfer.GetAsync(DataTransferBuffer.ApplicationStorage, null, CancellationToken.None)).Data);
				// Reading by ProductStorageType.ApplicationSettings returns the same bytes, so it
				// reaches the same store as the ApplicationStorage buffer.
				Assert.Equal(storage, (await transfer.GetAsync(ProductStorageType.ApplicationSettings)).Data);

				// A buffer the product holds nothing for gives a pattern as long as asked for.
				var image = await transfer.GetAsync(DataTransferBuffer.FirmwareImage, null, CancellationToken.None, count: 300);
				Assert.Equal(TransactionStatus.Completed, image.Status);
				// The pattern is (byte)i, so it wraps: byte 256 is 0 and byte 299 is 43.
				Assert.Equal(Enumerable.Range(0, 300).Select(i => (byte)i), image.Data);
			}
		}

		[Fact]
		public async Task AnUploadedFirmwareImageUpdatesThroughItsStagesToCompleted()
		{
			using (var rig = new Rig())
			{
				var update = rig.Session.FirmwareUpdate;
				var states = new List<FirmwareUpdateState>();
				var progress = new List<float>();
				var uploaded = new List<float>();
				update.FirmwareUpdateStateProperty.HasChangedTo += state => { lock (states) states.Add(state); };
				update.FirmwareUpdateProgressProperty.HasChangedTo += value => { lock (progress) progress.Add(value); };

				// The image is 1000 bytes in a repeating 0 to 250 ramp.
				var image = Enumerable.Range(0, 1000).Select(i => (byte)(i % 251)).ToArray();
				var set = await rig.Session.DataTransfer.SetAsync(DataTransferBuffer.FirmwareImage, p => { lock (uploaded) uploaded.Add(p); }, CancellationToken.None, 0, image);
				Assert.Equal(TransactionStatus.Completed, set.Status);
				lock (uploaded)
					Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }.Select(i => i * 128 / 1000f).Concat(new[] { 1f }), uploaded);
				// Uploading alone leaves the update Idle; only UpdateFirmwareAsync moves it
				// through its stages.
				Assert.Equal(FirmwareUpdateState.Idle, update.FirmwareUpdateState);

				var result = await update.UpdateFirmwareAsync();
				Assert.Equal(TransactionStatus.Completed, result.Status);
				Assert.Equal(FirmwareUpdateState.Completed, update.FirmwareUpdateState);
				lock (states)
					Assert.Equal("Erasing Writing Completed", string.Join(" ", states));
				// Each stage runs to 100 %.
				lock (progress)
					Assert.Contains(1f, progress);
			}
		}

		[Fact]
		public async Task ACancelledOrRefusedTransferEndsAndLeavesTheProductFree()
		{
			using (var rig = new Rig())
			{
				var transfer = rig.Session.DataTransfer;

				// Cancelled at its first chunk, a long download ends and the product stops sending.
				var cancellation = new CancellationTokenSource();
				// The callback cancels at the first progress report, so the 100000-byte download
				// is cancelled after its first chunk rather than running to the end.
				var cancelled = await transfer.GetAsync(DataTransferBuffer.Flash, p => cancellation.Cancel(), cancellation.Token, count: 100000);
				Assert.Equal(TransactionStatus.Cancelled, cancelled.Status);

				// The device refuses only the next request, so the retry below succeeds, which
				// shows that the refusal left the product free.
				rig.Device.RejectNextTransferRequest = true;
				var refused = await transfer.GetAsync(DataTransferBuffer.Memory, null, CancellationToken.None, count: 10);
				Assert.Equal(TransactionStatus.Failed, refused.Status);
				Assert.NotNull(refused.Error);

				var next = await transfer.GetAsync(DataTransferBuffer.Memory, null, CancellationToken.None, count: 10);
				Assert.Equal(TransactionStatus.Completed, next.Status);
				// The Memory buffer also gives the (byte)i pattern, here 0 to 9.
				Assert.Equal(Enumerable.Range(0, 10).Select(i => (byte)i), next.Data);
			}
		}
	}
}
