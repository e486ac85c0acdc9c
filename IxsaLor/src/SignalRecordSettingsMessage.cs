/*
 * Shared layout for record-settings messages: a ushort period followed by raw one-byte signal ids.
 * Decode takes every byte after the period as an id and performs no validation.
 */
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	abstract class SignalRecordSettingsMessage : Message
	{
		public ushort Period { get; set; }
		public IList<byte> SignalIds { get; set; }

		public override int MinimumCodedLength { get { return 2; } }
		/// <summary>
		/// Up to 255 signal ids may follow the 2-byte period.
		/// </summary>
		public override int MaximumCodedLength { get { return MinimumCodedLength + 255; } }

		public override IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			stream.WriteUShort(Period);
			stream.WriteBytes(SignalIds);

			return stream.ToArray();
		}

		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			var stream = codec.CreateByteStream(buffer);

			Period = stream.ReadUShort();
			// A buffer holding only the period gives an empty id list.
			SignalIds = stream.ReadBytes(stream.RemainingBytes);

			return null;
		}
	}
}
