/*
 * Carries one property as a name and a value, each written as a terminated string. Decoding reads
 * the name and then the value, each with its own length cap, and rejects any bytes left over. An
 * empty decoded string is turned into null, so a property sent with an empty string and one sent
 * as null look the same after decoding.
 */
using System.Collections.Generic;
using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	// Sent from master to all slaves. Contains single text/numeric property name and value.
	class PropertyMessage : Message
	{
		public override MessageType MessageType { get { return MessageType.Property; } }

		static readonly int MaximumNameLength = 50;
		static readonly int MaximumValueLength = 150;

		public string Name { get; set; }
		public string Value { get; set; }

		public override int MinimumCodedLength { get { return 2; } }
		/// <summary>
		/// Two bytes of overhead plus both caps: 2 + 50 + 150 = 202.
		/// </summary>
		public override int MaximumCodedLength { get { return 2 + MaximumNameLength + MaximumValueLength; } }

		public override IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			stream.WriteTerminatedString(Name);
			stream.WriteTerminatedString(Value);

			return stream.ToArray();
		}

		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			var stream = codec.CreateByteStream(buffer);

			Name = stream.ReadTerminatedString(MaximumNameLength);
			Value = stream.ReadTerminatedString(MaximumValueLength);

			// Name and Value have already been overwritten by this point, even when this problem
			// is returned.
			if (stream.RemainingBytes > 0)
			{
				return new MessageProblem() 
				{ 
					Message = "Extra bytes left in property block buffer", 
					DiagnosticBytes = buffer 
				};
			}

			if (Name == string.Empty)
			{
				Name = null;
			}
			if (Value == string.Empty)
			{
				Value = null;
			}

			return null;
		}
	}
}
