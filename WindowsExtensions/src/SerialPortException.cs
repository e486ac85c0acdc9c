/*
 * An ApplicationException that records which serial port operation failed; when no message is
 * given, one is built from that operation.
 */
using System;

namespace WindowsExtensions
{
	public class SerialPortException : ApplicationException
	{
		#region Constructors

		public SerialPortException (SerialPortError error, string message, Exception innerException) : base (GenerateMessage (message, error), innerException)
		{
			this.Error = error;
		}

		#endregion

		#region Properties

		public SerialPortError Error { get; set; }

		#endregion

		#region Methods

		/// <summary>
		/// A non-empty message is used as given; otherwise SerialPortError.Read, for example, gives
		/// "Error reading serial port." and any unlisted value gives "Error caused by serial port."
		/// </summary>
		static string GenerateMessage (string message, SerialPortError error)
		{
			if (!String.IsNullOrEmpty (message))
				return message;

			string causedBy;

			switch (error)
			{
				case SerialPortError.Open:
					{
						causedBy = "opening";
						break;
					}

				case SerialPortError.Close:
					{
						causedBy = "closing";
						break;
					}

				case SerialPortError.Read:
					{
						causedBy = "reading";
						break;
					}

				case SerialPortError.Write:
					{
						causedBy = "writing";
						break;
					}

				default:
					{
						causedBy = "caused by";
						break;
					}
			}

			return String.Format ("Error {0} serial port.", causedBy);
		}

		#endregion
	}
}
