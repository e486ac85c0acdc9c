/*
 * Checks the frame codecs and the byte helpers a channel uses to cut and join blocks. RoundTrip
 * encodes blocks into one stream with one codec instance, splits the stream on the decoder's
 * Delimiter, and decodes each piece with a second instance, so encoder and decoder state stay
 * apart. ProblemsOf hooks a list to a codec's Problems event before any decoding, so the test can
 * check reported problems in order. Checked and Hermes frames are round-tripped and corrupted, the
 * proto codec is decode-only, Split is checked on a delimiter that starts inside a partial match,
 * and Hermes packets are split, joined and checked for sequence, flag and checksum errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FrameworkExtensions;
using IxsaLor;
using Xunit;

namespace Tests.IxsaLor
{
	public class FrameCodecTests
	{
		// Holds bytes equal to both codecs' delimiters and escapes, so escaping is exercised.
		static readonly byte[] Block = { 1, 0xdd, 2, 0xee, 0x7e, 0x7d, 3 };

		/// <summary>
		/// Encodes the blocks one after another into one stream, then splits it on the delimiter and
		/// decodes each frame, as a channel does.
		/// </summary>
		static List<IList<byte>> RoundTrip(IFrameCodec encoder, IFrameCodec decoder, params IList<byte>[] blocks)
		{
			// Both flags are true, so the loop below can find frame boundaries by Delimiter alone.
			// With false, false (as in the checked test) the three data bytes start at index 0 and
			// the checksum follows at 3 and 4.
			var stream = blocks.SelectMany(b => encoder.Encode(b, true, true)).ToList();
			var frames = new List<IList<byte>>();
			var start = 0;
			// i runs one past the end so the bytes after the last delimiter are still emitted. The
			// i > start test drops empty runs, so a stream D,a,b,D,D,c gives frames [a,b] and [c].
			for (var i = 0; i <= stream.Count; i++)
				if (i == stream.Count || stream[i] == decoder.Delimiter)
				{
					if (i > start)
						frames.Add(stream.Skip(start).Take(i - start).ToList());
					start = i + 1;
				}
			// Decode returns null for a frame it refuses. That frame then stays in the list as a
			// null entry rather than vanishing, which the Hermes gap test relies on.
			return frames.Select(f => decoder.Decode(f, true)).ToList();
		}

		static List<IProblem> ProblemsOf(IFrameCodec codec)
		{
			var problems = new List<IProblem>();
			// The list is hooked up before any Decode call, so it holds every problem in the order
			// it is reported.
			codec.Problems += problems.Add;
			return problems;
		}

		[Fact]
		public void CheckedFramesRoundTripAndRefuseBadOnes()
		{
			var codec = new CheckedFrameCodec();
			var problems = ProblemsOf(codec);
			// The blocks include an empty one and a one-byte one, so zero-length and minimal
			// frames must survive the round trip.
			var decoded = RoundTrip(new CheckedFrameCodec(), codec, Block, new byte[0], new byte[] { 9 });
			Assert.Equal(new[] { Block, new byte[0], new byte[] { 9 } }, decoded.Select(d => d.ToArray()));

			var frame = new CheckedFrameCodec().Encode(new byte[] { 5, 6, 7 }, false, false).ToList();
			// The 16-bit SpinHash of the data is stored low byte first right after the three data
			// bytes: frame[3] | frame[4] << 8.
			Assert.Equal((ushort)ChecksumExtensions.SpinHash(new byte[] { 5, 6, 7 }, 16), frame[3] | frame[4] << 8);
			// Flipping one bit of the first data byte leaves the stored checksum stale, which
			// gives the first problem, "Bad checksum".
			frame[0] ^= 1;
			Assert.Null(codec.Decode(frame, false));
			// One byte cannot hold a 16-bit checksum, which gives "Invalid frame length". Two
			// bytes read as an empty block, whose checksum must be zero, and 5, 6 is not.
			Assert.Null(codec.Decode(new byte[] { 5 }, false));
			Assert.Null(codec.Decode(new byte[] { 5, 6 }, false));
			Assert.Equal(new[] { "Bad checksum", "Invalid frame length", "Non-zero checksum on empty block" }, problems.Select(p => p.Message));
			Assert.All(problems, p => Assert.IsType<BadFrameProblem>(p));
		}

		[Fact]
		public void HermesFramesRoundTripAndReportGapsAndBadFrames()
		{
			var encoder = new HermesFrameCodec();
			var codec = new HermesFrameCodec();
			var problems = ProblemsOf(codec);
			Assert.Equal(new[] { Block, new byte[] { 4 } }, RoundTrip(encoder, codec, Block, new byte[] { 4 }).Select(d => d.ToArray()));

			// A lost frame is reported, and the frame that shows the gap is dropped while the count
			// resyncs.
			encoder.Encode(new byte[] { 5 }, true, true);
			// The encoder has already spent a sequence number on block 5, which the decoder never
			// saw. So the frame for 6 shows a gap of one and decodes as null, and 7 decodes
			// normally after the resync.
			Assert.Equal(new[] { null, new byte[] { 7 } }, RoundTrip(encoder, codec, new byte[] { 6 }, new byte[] { 7 }).Select(d => d?.ToArray()));
			Assert.Equal(1, Assert.IsType<MissingFrameProblem>(Assert.Single(problems)).Count);

			var frame = HermesFrameCodec.Enframe(new byte[] { 1, 2 }, 5).ToArray();
			var result = HermesFrameCodec.Unframe(frame);
			Assert.Equal(5, result.Sequence);
			Assert.Equal(new byte[] { 1, 2 }, result.Block);
			// This flips bit 4 of the second frame byte, so Unframe must report a checksum problem
			// instead of a block.
			frame[1] ^= 0x10;
			Assert.Equal("Bad checksum", HermesFrameCodec.Unframe(frame).Problem.Message);
			Assert.Equal("Invalid frame length", HermesFrameCodec.Unframe(new byte[] { 1 }).Problem.Message);
		}

		[Fact]
		public void ProtoFramesDecodeOnly()
		{
			var codec = new ProtoFrameCodec();
			var problems = ProblemsOf(codec);
			// Two header bytes, the block, then the XOR of all of them; 0x7e in the block is escaped.
			var block = new byte[] { 83, 0x7e, 9 };
			// The checksum is taken over the unescaped 0x7e, not over the escape pair 0x7d 0x5e
			// that appears on the wire.
			var checksum = (byte)(0x12 ^ 0x34 ^ 83 ^ 0x7e ^ 9);
			Assert.Equal(block, codec.Decode(new byte[] { 0x12, 0x34, 83, 0x7d, 0x5e, 9, checksum }, true));
			Assert.Null(codec.Decode(new byte[] { 0x12, 0x34, 83, 0x7d, 0x5e, 9, (byte)(checksum ^ 1) }, true));
			// Two bytes cannot hold the two header bytes plus the checksum, which gives "Frame
			// length too short".
			Assert.Null(codec.Decode(new byte[] { 1, 2 }, false));
			// Encode both throws and reports a problem, which is the third message below.
			Assert.Throws<NotSupportedException>(() => codec.Encode(block, true, true));
			Assert.Equal(new[] { "Bad checksum", "Frame length too short", "Encoding not supported" }, problems.Select(p => p.Message));
		}

		/// <summary>
		/// Bytes whose Count waits for Open. Split's Create starts the scan before anyone can
		/// subscribe, so the test holds the scan until it has subscribed.
		/// </summary>
		class GatedBytes : List<byte>, IList<byte>
		{
			public readonly ManualResetEventSlim Open = new ManualResetEventSlim();
			public GatedBytes(params byte[] bytes) : base(bytes) { }
			/// <summary>
			/// This is an explicit ICollection implementation, so only calls made through the
			/// interface wait on Open. The inner Count binds to List&lt;byte&gt;.Count, so it
			/// neither recurses nor waits.
			/// </summary>
			int ICollection<byte>.Count { get { Open.Wait(); return Count; } }
		}

		[Fact]
		public void BufferSplitFindsADelimiterThatStartsInsideAPartMatch()
		{
			TestPlatform.Ensure();
			var slices = new List<byte[]>();
			var done = new ManualResetEventSlim();
			// Split on 9,8. The leading delimiter yields no slice. The 9 at index 4 starts a
			// partial match, but the next 9 restarts it, so that first 9 belongs to [1,2,9]. Then
			// [3] follows, and the trailing delimiter adds nothing.
			var bytes = new GatedBytes(9, 8, 1, 2, 9, 9, 8, 3, 9, 8);
			bytes.Split(new byte[] { 9, 8 }).SubscribeEx(s => slices.Add(s.ToArray()), onCompleted: done.Set);
			bytes.Open.Set();
			// The timeout makes a hung scan fail the test instead of blocking it.
			Assert.True(done.Wait(5000));
			Assert.Equal(new[] { new byte[] { 1, 2, 9 }, new byte[] { 3 } }, slices);
		}

		[Fact]
		public void HermesPacketsSplitAndJoinBlocks()
		{
			var block = Enumerable.Range(0, 25).Select(i => (byte)i).ToList();
			byte sequence = 126;
			// 25 bytes in packets of at most 10 bytes come out as 10, 10 and 9. Three packets from
			// 126 leave the sequence at 1, so it wraps after 127: 126, 127, 0, then next 1.
			var packets = HermesPacket.Enpacket(block, ref sequence, 10);
			Assert.Equal(new[] { 10, 10, 9 }, packets.Select(p => p.Count));
			Assert.Equal(1, sequence);

			byte? expected = null;
			// A null expected accepts any first sequence. Afterwards expected holds 1, the number
			// after the last packet.
			var result = HermesPacket.Unpacket(packets, ref expected);
			Assert.Equal(block, result.Block);
			Assert.Equal((byte?)1, expected);

			expected = null;
			Assert.Equal("Packet is out of sequence", HermesPacket.Unpacket(new[] { packets[0], packets[2] }, ref expected).Problem.Message);
			expected = null;
			// Starting with the final packet fails because a block's first packet must have the
			// flag cleared.
			Assert.Equal("Expected cleared flag in packet", HermesPacket.Unpacket(new[] { packets[2], packets[2] }, ref expected).Problem.Message);
			// The middle packet's byte 3 is altered, so its checksum no longer matches.
			packets[1][3] ^= 1;
			expected = null;
			Assert.Equal("Bad checksum", HermesPacket.Unpacket(packets, ref expected).Problem.Message);
		}
	}
}
