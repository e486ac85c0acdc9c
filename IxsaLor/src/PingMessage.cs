using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	// Sent from master to all slaves. Optionally contains data block up to 32KB.
	class PingMessage : BufferMessage
	{
		public override MessageType MessageType { get { return MessageType.Ping; } }
		public override MessageType ResponseType { get { return MessageType.Ping; } }
		public override bool IsResponse { get { return true; } }

		public override int MinimumCodedLength { get { return 0; } }
		/// <summary>
		/// Largest value a signed 16-bit length can hold.
		/// </summary>
		public override int MaximumCodedLength { get { return 32767; } }

		/// <summary>
		/// Shares the base buffer, so setting Data changes what is encoded.
		/// </summary>
		public IList<byte> Data { get { return buffer; } set { buffer = value; } }
	}
}
