/*
 * Error type that Unpacket returns when packet framing or the checksum fails.
 */
using FrameworkExtensions;

namespace IxsaLor
{
	public class PacketProblem : CommunicationsProblem
	{
	}
}
