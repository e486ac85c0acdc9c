/*
 * Checks how DiagnosticData and SignalRecording read and write data in several formats. It covers
 * an FRD round trip and its corruption check, then CSV, KDF and framed Hermes prototype input,
 * then SignalRecording conversions to raw bytes and to sensor CSV. Recording builds a fixed
 * recording with two signals and two samples, which the round-trip tests compare against. Decode
 * methods give null on success and a problem with a Message on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FrameworkExtensions;
using IxsaLor;
using Xunit;

namespace Tests.IxsaLor
{
	public class DiagnosticDataTests
	{
		/// <summary>
		/// Each AddSample gives one value per signal, in the order the signals were added: Knee
		/// gets 300 then 301, and Load gets -40 then -41.
		/// </summary>
		static SignalRecording Recording()
		{
			var recording = new SignalRecording { StartTimeUtc = new DateTime(2020, 1, 2, 3, 4, 5), Period = 2, Description = "walk" };
			recording.Signals.Add(new SignalRecording.Signal { Id = 1, Name = "Knee", Sensor = "knee" });
			recording.Signals.Add(new SignalRecording.Signal { Id = 2, Name = "Load", Sensor = "load" });
			recording.AddSample(new[] { 300, -40 });
			recording.AddSample(new[] { 301, -41 });
			recording.Settings.Add(new SignalRecording.Setting { Id = 4, Name = "Gain", Value = "3" });
			return recording;
		}

		[Fact]
		public void FrdEncodesAndDecodesAndRefusesCorruption()
		{
			var data = new DiagnosticData { Application = "Tests", Notes = "note" };
			data.Session.ProductSerial = "SN9";
			data.Recordings.Add(Recording());
			var bytes = data.Encode();

			var loaded = new DiagnosticData();
			Assert.Null(loaded.Decode(bytes, DiagnosticData.DataType.Frd));
			Assert.Equal("Tests", loaded.Application);
			Assert.Equal("SN9", loaded.Session.ProductSerial);
			// HaveSameValue compares the decoded recordings with the originals by value, not by
			// reference.
			Assert.True(Objects.HaveSameValue(data.Recordings, loaded.Recordings));
			Assert.Equal(new[] { -40, -41 }, loaded.Recordings[0].Signals[1].Samples);
			Assert.Equal("3", loaded.Recordings[0].Settings[0].Value);

			// Flipping one bit in the middle of the FRD bytes is expected to fail its integrity
			// check.
			bytes[bytes.Length / 2] ^= 0x40;
			Assert.Equal("Incomplete or corrupted data.", new DiagnosticData().DecodeFrd(bytes).Message);
		}

		[Fact]
		public void CsvKdfAndProtoStreamsDecode()
		{
			var csv = new DiagnosticData();
			// The first CSV row names the signals, with quotes removed, and each row after it is a
			// sample. Column A becomes 1 then 3.
			Assert.Null(csv.Decode(Encoding.ASCII.GetBytes("\"A\",B" + Environment.NewLine + "1,2" + Environment.NewLine + "3,x"), DiagnosticData.DataType.Csv));
			Assert.Equal(new[] { "A", "B" }, csv.Recordings[0].Signals.Select(s => s.Name));
			// A cell that is not a number keeps the value before it.
			Assert.Equal(new[] { 2, 2 }, csv.Recordings[0].Signals[1].Samples);

			var kdf = new DiagnosticData();
			Assert.Null(kdf.Decode(PlieDecoderTests.V5, DiagnosticData.DataType.Kdf));
			var recording = kdf.Recordings.Single();
			Assert.Equal(5, recording.Samples);
			// Angle 19.86 degrees at display scale 25; state 10 at scale 100 and offset 2000.
			Assert.Equal(new[] { 1004, 196, 496, 3000 }, recording.GetSample(4));

			// Without the file signature, the bytes are read as framed Hermes prototype messages.
			var codec = new MessageCodec { MessageProtocol = MessageProtocolCode.HermesPrototype };
			// The three messages are labels naming two signals, then one sample each. The value
			// 0x7e is the frame delimiter, so it only decodes as 126 if Frame escaped it.
			var frames = new Message[]
			{
				new ProtoLabelsMessage { Labels = new[] { "A", "B" } },
				new ProtoSignalsMessage { Signals = { new ProtoSignalsMessage.Signal(100), new ProtoSignalsMessage.Signal(0x7e) } },
				new ProtoSignalsMessage { Signals = { new ProtoSignalsMessage.Signal(100, 98), new ProtoSignalsMessage.Signal(0x7e, 0x80) } },
			}.SelectMany(m => Frame(codec.EncodeMessage(m))).ToArray();
			var stream = new DiagnosticData();
			Assert.Null(stream.DecodeFrd(frames));
			Assert.Equal(new[] { 100, 126 }, stream.Recordings[0].GetSample(0));
			// The second sample's 0x80 comes back as 128, not as a negative byte.
			Assert.Equal(new[] { 98, 128 }, stream.Recordings[0].GetSample(1));
		}

		/// <summary>
		/// A Hermes prototype frame: two header bytes, the block and an XOR check, escaped and
		/// delimited as ProtoFrameCodec expects.
		/// </summary>
		static IEnumerable<byte> Frame(IList<byte> block)
		{
			var frame = new List<byte> { 0, 1 };
			frame.AddRange(block);
			// The check byte is the XOR of the header and the block: for header 0, 1 and block 5
			// it is 0 ^ 1 ^ 5 = 4.
			frame.Add(frame.Aggregate((byte)0, (a, b) => (byte)(a ^ b)));
			return new byte[] { 0x7e }.Concat(frame.Enscape(0x7e, 0x7d, 0x20)).Concat(new byte[] { 0x7e });
		}

		[Fact]
		public void RecordingsRoundTripThroughRawAndCsv()
		{
			var recording = Recording();
			var raw = new SignalRecording();
			// Bytes from ToRaw, read back with FromRaw, must give the same second sample, 301 and
			// -41.
			Assert.Null(raw.FromRaw(recording.ToRaw(), 2, null, new byte[] { 1, 2 }));
			Assert.Equal(recording.GetSample(1), raw.GetSample(1));
			// Three bytes cannot match the layout of a two-signal recording, so FromRaw reports a
			// problem.
			Assert.Equal("Input buffer length does not match recording information", new SignalRecording().FromRaw(new byte[3], 1, null, new byte[] { 1, 2 }).Message);

			// The definitions are in reverse id order and their sensor names differ in case from
			// the recording's ("LOAD" against "load"). The test still expects both to match and
			// the ids to come back as 1, 2.
			var definitions = new List<SignalDefinition> { new SignalDefinition { Id = 2, Sensor = "LOAD" }, new SignalDefinition { Id = 1, Sensor = "Knee" } };
			var csv = new SignalRecording();
			Assert.Null(csv.FromSensorCsv(recording.ToCsv(), definitions, true, false));
			Assert.Equal(new byte[] { 1, 2 }, csv.GetSignalIds());
			Assert.Equal(recording.GetSample(0), csv.GetSample(0));
			Assert.Equal(recording.GetSample(1), csv.GetSample(1));
			// No definition names a sensor in the CSV, so no columns are matched.
			Assert.Equal("CSV input contains no matching sensor names", new SignalRecording().FromSensorCsv(recording.ToCsv(), new[] { new SignalDefinition { Sensor = "hip" } }, false, false).Message);
		}
	}
}
