/*
 * ProtoTimeSyncMessage has a fixed 9-byte payload laid out as Flags (1 byte), CurrentTick (4),
 * Frequency (2) and Sampling (2), in the codec's byte order.
 */
using System;
using System.Collections.Generic;
using FrameworkExtensions;

namespace IxsaLor
{
	public class ProtoTimeSyncMessage : Message
	{
		public override MessageType MessageType
		{
			get { return MessageType.ProtoTimeSync; }
		}

		public byte Flags { get; set; }

		public uint CurrentTick { get; set; }

		public ushort Frequency { get; set; }

		public ushort Sampling { get; set; }

		/// <summary>
		/// 9 is the sum of the field widths, 1 + 4 + 2 + 2. Minimum equals maximum, so
		/// DecodeMessage accepts only that exact length.
		/// </summary>
		public override int MinimumCodedLength
		{
			get { return 9; }
		}

		public override int MaximumCodedLength
		{
			get { return MinimumCodedLength; }
		}

		public override IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			stream.WriteByte(Flags);
			stream.WriteUInt(CurrentTick);
			stream.WriteUShort(Frequency);
			stream.WriteUShort(Sampling);

			return stream.ToArray();
		}

		/// <summary>
		/// Fields must be read in the same order Encode writes them.
		/// </summary>
		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			var stream = codec.CreateByteStream(buffer);

			Flags = stream.ReadByte();
			CurrentTick = stream.ReadUInt();
			Frequency = stream.ReadUShort();
			Sampling = stream.ReadUShort();

			return null;
		}

	}
}
