using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	// Sent by CreX client to master to start a signal record dump.
	// Master will respond with the SignalRecordStatusMessage response messages transmitted periodically
	// during the record. Master will respond with the message with percentage progress
	// until it is complete.
	class SignalRecordRequestMessage : Message
	{
		public override MessageType MessageType { get { return MessageType.SignalRecordRequest; } }
		public override MessageType ResponseType { get { return MessageType.SignalRecordResponse; } }

		public RecordRequestCode Request { get; set; }

		public override int MinimumCodedLength { get { return 1; } }
		/// <summary>
		/// The whole payload is the one request code byte.
		/// </summary>
		public override int MaximumCodedLength { get { return 1; } }

		public override System.Collections.Generic.IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			stream.WriteByte((byte)Request);

			return stream.ToArray();
		}

		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			var stream = codec.CreateByteStream(buffer);

			// The byte is cast without a range check, so unknown codes decode as unnamed enum
			// values.
			Request = (RecordRequestCode)stream.ReadByte();

			return null;
		}
	}
}
