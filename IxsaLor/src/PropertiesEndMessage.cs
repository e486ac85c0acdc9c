using System.Linq;
using FrameworkExtensions;

namespace IxsaLor
{
	// Sent from master to all slaves as the last property message in the block in response to any Request message.
	class PropertiesEndMessage : EmptyMessage
	{
		/// <summary>
		/// Carries no payload; only its type marks the end of the property list.
		/// </summary>
		public override MessageType MessageType { get { return MessageType.PropertiesEnd; } }
	}
}
