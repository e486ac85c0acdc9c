/*
 * SignalStreamIntValuesMessage sends each signal value as a 4-byte signed integer in the codec's
 * byte order. Decoding reads integers until the payload runs out, so the value count comes from
 * the length alone.
 */
using System.Collections.Generic;
using FrameworkExtensions;


namespace IxsaLor
{
	internal class SignalStreamIntValuesMessage : SignalStreamBaseValuesMessage
	{
		public override MessageType MessageType
		{
			get { return MessageType.SignalStreamIntValues; }
		}

		public override IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			if (Signals != null)
			{
				foreach (var value in Signals)
				{
					Diagnostics.Assert(value.IsWithinBitRange(32));
					stream.WriteInt(value);
				}
			}

			return stream.ToArray();
		}

		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			// A new list is made on each decode, so values from an earlier decode never carry
			// over.
			Signals = new List<int>();

			var stream = codec.CreateByteStream(buffer);

			while (!stream.IsAtEnd)
			{
				Signals.Add(stream.ReadInt());
			}

			return null;
		}
	}
}
