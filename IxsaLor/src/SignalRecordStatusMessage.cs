/*
 * Reports a recording's status code and progress, as one byte each. Decode trusts the input and
 * casts the first byte to RecordStatusCode without checking it is defined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	class SignalRecordStatusMessage : Message
	{
		public override MessageType MessageType { get { return MessageType.SignalRecordStatus; } }
		public override bool IsResponse { get { return true; } }
		/// <summary>
		/// A progress of 0 means the message is not flagged high-frequency. Any non-zero progress
		/// byte means it is.
		/// </summary>
		public override bool IsHighFrequency { get { return Progress > 0; } }

		public RecordStatusCode Status { get; set; }
		public byte Progress { get; set; }

		public override int MinimumCodedLength { get { return 2; } }
		/// <summary>
		/// The coded length is fixed at exactly two bytes.
		/// </summary>
		public override int MaximumCodedLength { get { return MinimumCodedLength; } }

		public override System.Collections.Generic.IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			stream.WriteByte((byte)Status);
			stream.WriteByte(Progress);

			return stream.ToArray();
		}

		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			var stream = codec.CreateByteStream(buffer);

			Status = (RecordStatusCode)stream.ReadByte();
			Progress = stream.ReadByte();

			return null;
		}
	}
}
