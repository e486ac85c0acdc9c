using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FrameworkExtensions;
using IxsaLor;
using Xunit;

namespace Tests.IxsaLor
{
	public class PlieDecoderTests
	{
		// The 41-byte v5 recording of ../shared/notes/recording-format.md: one 3W frame, STATECHG 10,
		// four 1W frames, STATECHG 10.
		internal static readonly byte[] V5 = "25 25 76 65 72 20 35 0d 0a 25 25 70 61 67 65 20 31 0a 00 00 00 00 e8 23 c8 00 e8 03 0a c8 f0 01 f0 01 f0 01 f0 01 0a c8 0a"
			.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();

		/// <summary>
		/// Feeds the bytes as PlieFile does: a Pipe into PlieDecoder.Input, SubscribeEx on the decoder.
		/// </summary>
		internal static List<Message> Decode(byte[] file, List<IProblem> problems = null, List<Exception> errors = null)
		{
			var messages = new List<Message>();
			var input = new Pipe<byte>();
			var decoder = new PlieDecoder { Input = input };
			decoder.SubscribeEx(messages.Add, e => errors?.Add(e), null, p => problems?.Add(p));
			foreach (var b in file)
				input.OnNext(b);
			input.OnCompleted();
			return messages;
		}

		/// <summary>
		/// Packs fields from bit 15 down into 16-bit words stored low byte first, as a page's data.
		/// </summary>
		internal static byte[] Page(int number, params int[] widthsAndValues)
		{
			var bits = new List<int>();
			for (var i = 0; i < widthsAndValues.Length; i += 2)
				for (var b = widthsAndValues[i] - 1; b >= 0; b--)
					bits.Add((widthsAndValues[i + 1] >> b) & 1);
			var page = new List<byte>(Encoding.ASCII.GetBytes("%%page " + number + "\n")) { 0, 0, 0, 0 };
			for (var w = 0; w < bits.Count; w += 16)
			{
				var word = 0;
				for (var b = 0; b < 16; b++)
					word = (word << 1) | (w + b < bits.Count ? bits[w + b] : 0);
				page.Add((byte)word);
				page.Add((byte)(word >> 8));
			}
			page.Add(10);
			return page.ToArray();
		}

		[Fact]
		public void V5GivesDefinitionsSignalsAndStateChanges()
		{
			var messages = Decode(V5);

			var definitions = (ProtoSignalDefinitionsMessage)messages[0];
			Assert.Equal(MessageType.Definition, definitions.MessageType);
			Assert.Equal(new[] { "Moment", "Rate", "Angle", "State" }, definitions.Signals.Select(s => s.Name));

			var samples = messages.OfType<ProtoSignalsMessage>().Select(m => m.Signals.Select(s => (int)s.Value).ToArray()).ToList();
			Assert.Equal(5, samples.Count);
			// Angle is hundredths of a degree from the count table: 1000 counts is 19.86 degrees.
			Assert.Equal(new[] { 1000, 200, 1986, 0 }, samples[0]);
			Assert.Equal(new[] { 1004, 196, 1986, 10 }, samples[4]);

			var events = messages.OfType<ProtoEventMessage>().ToList();
			Assert.Equal(2, events.Count);
			Assert.All(events, e => { Assert.Equal("STATECHG10", e.Name); Assert.Equal(10, e.Value); Assert.Equal(MessageType.Event, e.MessageType); });
			Assert.Equal(MessageType.Signals, messages[1].MessageType);
		}

		[Fact]
		public void V4GivesFiveSignalsWithCalibrationAndAngle()
		{
			var file = Encoding.ASCII.GetBytes("%%ver 4\r\nMomentCal 12\r\nAngleCal (ac)3\r\n")
				.Concat(Page(1,
					2, 0, 2, 3, 12, 7, 16, 8, 16, 9, 16, 100,   // 3WS: sync only, no sample
					2, 0, 2, 2, 12, 40, 16, 50, 16, 60, 16, 100, // 3W: Toe 40 Heel 50 Rate 60 Angle counts 100
					2, 3, 4, 2, 10, 7,                           // STATECHG 7
					2, 0, 2, 0, 3, 1, 3, 7, 3, 0, 3, 0))         // 1W: +1, -1, 0, 0
				.ToArray();

			var messages = Decode(file);

			var definitions = (ProtoSignalDefinitionsMessage)messages[0];
			Assert.Equal(new[] { "Toe", "Heel", "Rate", "Angle", "State" }, definitions.Signals.Select(s => s.Name));
			Assert.Equal(-12, definitions.Signals[0].CalibrationOffset);
			var samples = messages.OfType<ProtoSignalsMessage>().Select(m => m.Signals.Select(s => (int)s.Value).ToArray()).ToList();
			Assert.Equal(2, samples.Count);
			// The angle's 100 counts less the AngleCal 3 lie between table rows 2 (-2) and 103 (0).
			Assert.Equal(new[] { 40, 50, 60, -12, 0 }, samples[0]);
			Assert.Equal(new[] { 41, 49, 60, -12, 7 }, samples[1]);
			Assert.Equal("STATECHG7", messages.OfType<ProtoEventMessage>().Single().Name);
		}

		[Fact]
		public void V6GivesLabelsSignalsAndStateChangesWithCrLfHeader()
		{
			var errors = new List<Exception>();
			var file = Encoding.ASCII.GetBytes("%%PLIE3 Ver 1\r\n -- Gain (g) = 2\r\nnVars 2\r\nLoad 1\r\nAngle Gain\r\n")
				.Concat(Page(1,
					2, 0, 2, 2, 12, 100, 12, 200, 4, 0, // 12B: +100 +200, padded to the word
					2, 2, 4, 2, 10, 10,                 // STATECHG 10
					2, 0, 2, 0, 4, 1, 4, 15, 4, 0))     // 4B: +1 -1, padded
				.ToArray();

			var messages = Decode(file, null, errors);

			Assert.Empty(errors);
			Assert.Equal(new[] { "Load", "Angle" }, ((ProtoLabelsMessage)messages[0]).Labels);
			var samples = messages.OfType<ProtoSignalsMessage>().Select(m => m.Signals.Select(s => (int)s.Value).ToArray()).ToList();
			Assert.Equal(new[] { new[] { 100, 200 }, new[] { 101, 199 } }, samples);
			var stateChange = messages.OfType<ProtoEventMessage>().Single();
			Assert.Equal("STATECHG10", stateChange.Name);
			Assert.Equal(10, stateChange.Value);
		}

		[Fact]
		public void BadInputsGiveErrorsAndProblems()
		{
			var errors = new List<Exception>();
			Decode(Encoding.ASCII.GetBytes("no version here\r\n%%page 1\n"), null, errors);
			Assert.Equal("Invalid file format. Version not found", errors.Single().Message);

			// A page that does not start with a 3W or 3WS frame is skipped with a problem.
			var problems = new List<IProblem>();
			var messages = Decode(Encoding.ASCII.GetBytes("%%ver 5\r\n").Concat(Page(3, 2, 0, 2, 0, 12, 0)).ToArray(), problems);
			Assert.Empty(messages.OfType<ProtoSignalsMessage>());
			Assert.Contains(problems, p => p.Message == "Skipping bad page: 3");
		}
	}
}
