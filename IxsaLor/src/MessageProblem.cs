/*
 * MessageProblem is the problem type returned for bad message data. It differs from
 * CommunicationsProblem only by overriding the dump flags for its diagnostic bytes.
 */
using FrameworkExtensions;

namespace IxsaLor
{
	/// <summary>
	/// A problem with encoding or decoding a message.
	/// </summary>
	public class MessageProblem : CommunicationsProblem
	{
		protected override ListExtensions.DumpFlags[] DiagnosticBytesDumpFlags
		{
			get
			{
				// A new array is built on each read, so a caller that changes it affects no other
				// call.
				return new[] 
				{ 
					ListExtensions.DumpFlags.List,
					ListExtensions.DumpFlags.Bytes,
					ListExtensions.DumpFlags.Hexadecimal,
					ListExtensions.DumpFlags.AddressLine, 
					ListExtensions.DumpFlags.Characters, 
					ListExtensions.DumpFlags.NoFooter
				};
			}
		}
	}
}
