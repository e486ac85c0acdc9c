/*
 * Carries a 16-bit period and a list of byte signals, unvalidated.
 */
using System;
using System.Collections.Generic;

namespace IxsaLor.Session
{
	public class SignalStreamRequest : ISignalStreamRequest
	{
		public UInt16 Period { get; set; }
		public IList<byte> Signals { get; set; }
	}
}
