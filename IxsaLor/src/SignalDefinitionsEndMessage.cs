using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	// Sent from master to all slaves as the last signal definition message in the block in response to any Request message.
	class SignalDefinitionsEndMessage : EmptyMessage
	{
		/// <summary>
		/// Carries no payload; only its type marks the end of the signal definitions.
		/// </summary>
		public override MessageType MessageType { get { return MessageType.SignalDefinitionsEnd; } }
	}
}
