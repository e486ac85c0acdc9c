using System;

namespace IxsaLor.Session
{
	/// <summary>
	/// Holds the outcome of a signal stream request: the stream the device set up, or the error.
	/// </summary>
	public class SignalStreamResult : ISignalStreamResult
	{
		public TransactionStatus Status { get; set; }
		public SignalStreamStatus Stream { get; set; }
		public Exception Error { get; set; }
	}
}
