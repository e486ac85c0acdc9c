/*
 * Wraps one SignalDefinition; the definition does its own byte encoding and decoding. Decode
 * builds a new definition for the codec's protocol. It replaces Definition only when that
 * definition decodes without a problem, so a failed decode keeps the previous value. The raw
 * buffer is attached to errors for diagnosis. Decoded input must use up the whole buffer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FrameworkExtensions;

namespace IxsaLor
{
	// Sent as the response to signal request message one per each of the requested signals. Contains the signal description.
	class SignalDefinitionMessage : Message
	{
		public override MessageType MessageType { get { return MessageType.SignalDefinition; } }

		public override int MinimumCodedLength { get { return SignalDefinition.MinLength; } }
		public override int MaximumCodedLength { get { return SignalDefinition.MaxLength; } }

		public SignalDefinition Definition { get; set; }

		public override IList<byte> Encode(MessageCodec codec)
		{
			var stream = codec.CreateByteStream();

			Definition.EncodeTo(stream);

			return stream.ToArray();
		}

		public override IProblem Decode(IList<byte> buffer, MessageCodec codec)
		{
			var stream = codec.CreateByteStream(buffer);

			var definition = new SignalDefinition(codec.MessageProtocol);
			var problem = definition.DecodeFrom(stream);
			if (problem == null)
			{
				Definition = definition;
			}
			else
			{
				// Only a Problem instance can carry the raw bytes, so other IProblem types are
				// returned unchanged.
				if (problem is Problem)
				{
					(problem as Problem).DiagnosticBytes = buffer;
				}
				return problem;
			}

			// Definition is already set at this point, even though the leftover-bytes problem is
			// returned.
			if (stream.RemainingBytes > 0)
			{
				return new MessageProblem() 
					{ 
						Message = "Leftover bytes in buffer: " + stream.RemainingBytes, 
						DiagnosticBytes = buffer 
					};
			}

			return null;
		}
		
		public override string ToString()
		{
			var builder = new StringBuilder();
			// Throws if Definition is null, for example before any successful decode.
			builder.Append(Definition.Dump());
			return builder.ToString();
		
		}
	}
}
