/*
 * ProtoTimeMessage carries a fixed 5-byte payload: the 4-byte Time followed by the 1-byte Rate,
 * both written and read through codec streams in the protocol's byte order.
 */
using System.Collections.Generic;
using FrameworkExtensions;

namespace IxsaLor
{
	public class ProtoTimeMessage : Message
	{
		public ProtoTimeMessage()
		{
			// A message built without setting Rate sends 1, not 0.
			Rate = 1;
		}

		public override MessageType MessageType
		{
			get { return MessageType.ProtoTime; }
		}

		public uint Time { get; set; }

		public byte Rate { get; set; }


		public override int MinimumCodedLength
		{
			get { return 5; }
		}

		public override int MaximumCodedLength
		{
			get { return MinimumCodedLength; }
		}

		public override IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			stream.WriteUInt(Time);
			stream.WriteByte(Rate);

			return stream.ToArray();
		}

		/// <summary>
		/// Reads without length checks because DecodeMessage has already required exactly 5 payload
		/// bytes.
		/// </summary>
		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			var stream = codec.CreateByteStream(buffer);

			Time = stream.ReadUInt();
			Rate = stream.ReadByte();

			return null;
		}

	}
}
