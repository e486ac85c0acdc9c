/*
 * Plain settable holder for a transaction status, any error, a 16-bit period and byte signal ids.
 */
using System;
using System.Collections.Generic;

namespace IxsaLor.Session
{
	public class SignalRecordSettingsResult : ISignalRecordSettingsResult
	{
		public TransactionStatus Status { get; set;}
		public Exception Error { get; set;}
		public UInt16 Period { get; set;}
		public IList<byte> SignalIds { get; set;}
	}
}
