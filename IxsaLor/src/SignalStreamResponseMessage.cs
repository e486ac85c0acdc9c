/*
 * Carries a frame period followed by zero or more fixed-length SignalInfo records. Encode writes
 * the period and then each record, writing no records when Signals is null or empty. Decode
 * reverses this and reports trailing bytes that do not form a whole record.
 */
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	class SignalStreamResponseMessage : Message
	{
		public override MessageType MessageType { get { return MessageType.SignalStreamResponse; } }
		public override bool IsResponse { get { return true; } }

		public ushort FramePeriod { get; set; }
		public IList<SignalInfo> Signals { get; set; }

		public override int MinimumCodedLength { get { return 2; } }
		public override int MaximumCodedLength { get { return MinimumCodedLength + 255; } }

		public override System.Collections.Generic.IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			stream.WriteUShort(FramePeriod);
			if (Signals != null && Signals.Count > 0)
			{
				foreach (var signal in Signals)
				{
					signal.EncodeTo(stream);
				}
			}

			return stream.ToArray();
		}

		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			var stream = codec.CreateByteStream(buffer);

			FramePeriod = stream.ReadUShort();
			// A buffer with nothing after the period decodes to null rather than to an empty list.
			if (stream.RemainingBytes == 0)
			{
				Signals = null;
			}
			else
			{
				Signals = new List<SignalInfo>();
				// Only whole records are read. Example with a 4-byte record: 9 bytes after the
				// period yield two records and leave 1 byte over.
				while (stream.RemainingBytes >= SignalInfo.CodedLength)
				{
					var signal = new SignalInfo();
					signal.DecodeFrom(stream);
					Signals.Add(signal);
				}
			}

			if (stream.RemainingBytes > 0)
			{
				// Signals already holds the whole records here, and unlike the other messages no
				// diagnostic bytes are attached.
				return new MessageProblem() { Message = "Block has extra bytes" };
			}
			
			return null;
		}
	}
}
