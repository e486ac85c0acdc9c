/*
 * SignalStreamShortValuesMessage writes each signal as a 2-byte signed short in the codec's byte
 * order and reads shorts back until the payload ends, so N values take 2N bytes.
 */
using System.Collections.Generic;
using FrameworkExtensions;

namespace IxsaLor
{
	internal class SignalStreamShortValuesMessage : SignalStreamBaseValuesMessage
	{
		public override MessageType MessageType
		{
			get { return MessageType.SignalStreamShortValues; }
		}

		public override IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			if (Signals != null)
			{
				foreach (var value in Signals)
				{
					Diagnostics.Assert(value.IsWithinBitRange(16));
					// Under big-endian order -2 is written as FF FE; under little-endian order it
					// is written as FE FF.
					stream.WriteShort((short)value);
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
				Signals.Add(stream.ReadShort());
			}

			return null;
		}


	}
}
