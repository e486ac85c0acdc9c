using System;

namespace IxsaLor.Session
{
	/// <summary>
	/// Holds the outcome of a firmware update.
	/// </summary>
	public class FirmwareUpdateResult : IFirmwareUpdateResult
	{
		public TransactionStatus Status { get; set;}
		public Exception Error { get; set;}
	}
}
