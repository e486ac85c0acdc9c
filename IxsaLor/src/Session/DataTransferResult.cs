using System;
using System.Collections.Generic;

namespace IxsaLor.Session
{
	/// <summary>
	/// Holds the outcome of a data transfer: the bytes read, and what the product returned on
	/// completion.
	/// </summary>
	public class DataTransferResult : IDataTransferResult
	{
		public TransactionStatus Status { get; set;}
		public Exception Error { get; set;}
		public IList<byte> Data { get; set;}
		public IList<byte> Info { get; set;}
	}
}
