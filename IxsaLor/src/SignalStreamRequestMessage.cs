using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	// Sent by CreX client to master to start a signal stream.
	// Automatically repeated until a response is received within
	// once second. Master will respond with either the
	// SignalStreamResponseMessage whenever a frame period has occured
	// containing the two byte variables of the frame, or this is a simple
	// ack message that takes the same form.
	class SignalStreamRequestMessage : Message
	{
		public override MessageType MessageType { get { return MessageType.SignalStreamRequest; } }
		public override MessageType ResponseType { get { return MessageType.SignalStreamResponse; } }

		/// <summary>
		/// Encoded first as 2 bytes; the ids then fill the rest of the payload.
		/// </summary>
		public ushort FramePeriod { get; set; }
		public IList<byte> SignalIds { get; set; }

		public override int MinimumCodedLength { get { return 2; } }
		/// <summary>
		/// Allows up to 255 one-byte signal ids after the period.
		/// </summary>
		public override int MaximumCodedLength { get { return MinimumCodedLength + 255; } }

		public override System.Collections.Generic.IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			stream.WriteUShort(FramePeriod);
			stream.WriteBytes(SignalIds);

			return stream.ToArray();
		}

		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			var stream = codec.CreateByteStream(buffer);

			FramePeriod = stream.ReadUShort();
			// The id list has no count, so it consumes all remaining bytes and may be empty.
			SignalIds = stream.ReadBytes(stream.RemainingBytes);

			return null;
		}
	}
}
