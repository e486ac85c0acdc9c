using System;

namespace IxsaLor.Session
{
	/// <summary>
	/// Holds the outcome of a record, stop, erase or play request.
	/// </summary>
	public class SignalRecordActionResult : ISignalRecordActionResult
	{
		public TransactionStatus Status { get; set; }
		public Exception Error { get; set; }
	}
}
