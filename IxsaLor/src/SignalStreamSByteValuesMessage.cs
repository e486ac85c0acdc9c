/*
 * SignalStreamSByteValuesMessage packs each signal into one signed byte and unpacks bytes back
 * into ints until the payload ends, so N values take N bytes.
 */
using System.Collections.Generic;
using FrameworkExtensions;

namespace IxsaLor
{
	internal class SignalStreamSByteValuesMessage : SignalStreamBaseValuesMessage
	{
		public override MessageType MessageType
		{
			get { return MessageType.SignalStreamSByteValues; }
		}

		public override IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			if (Signals != null)
			{
				foreach (var value in Signals)
				{
					Diagnostics.Assert(value.IsWithinBitRange(8));
					stream.WriteByte((sbyte)value);
				}
			}

			return stream.ToArray();
		}

		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			Signals = new List<int>();

			var stream = codec.CreateByteStream(buffer);

			while (!stream.IsAtEnd)
			{
				// ReadSByte keeps the sign when the value is widened to int: a byte 0xFF comes
				// back as -1.
				Signals.Add(stream.ReadSByte());
			}

			return null;
		}

	}
}
