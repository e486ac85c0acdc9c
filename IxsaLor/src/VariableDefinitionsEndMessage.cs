using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	// Sent from master to all slaves as the last variable definition message in the block in response to any Request message.
	class VariableDefinitionsEndMessage : EmptyMessage
	{
		/// <summary>
		/// Carries no payload; only its type marks the end of the variable definitions.
		/// </summary>
		public override MessageType MessageType { get { return MessageType.VariableDefinitionsEnd; } }
	}
}
