/*
 * Raises LogMessage with the message only while this instance's IsLogging is on.
 */
using System;
using FrameworkExtensions;

namespace IxsaLor
{
	partial class Application: ILogSource
	{
		public event Action<string> LogMessage;

		protected void OnLog(string message)
		{
			if (this.IsLogging)
				this.LogMessage.Fire(message);
		}
	}
}
