using System;
using System.Collections.Generic;

namespace IxsaLor.Session
{
	/// <summary>
	/// The period and signal ids asked of the device for its next recording.
	/// </summary>
	public class SignalRecordSettings : ISignalRecordSettings
	{
		public UInt16 Period { get; set;}
		public IList<byte> SignalIds { get; set;}
	}
}
