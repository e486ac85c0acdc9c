/*
 * Gives static FTP listing, download and upload calls that forward their arguments unchanged to
 * Platform.Services, including a port or length of 0.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FrameworkExtensions
{
	public static class Ftp
	{
		public static IList<string> Directory(string server, string path, string user, string pass, uint port = 0)
		{
			return Platform.Services.FtpDirectory(server, path, user, pass, port);
		}

		public static IList<byte> Download(string server, string path, string user, string pass, int length = 0, Action<double> progress = null, uint port = 0)
		{
			return Platform.Services.FtpDownload(server, path, user, pass, length, progress, port);
		}
		
		/// <summary>
		/// This method returns nothing itself; its outcome reaches the caller only through the
		/// progress and completed callbacks it passes on.
		/// </summary>
		public static void Upload(IList<byte> data, string server, string path, string user, string pass, Action<double> progress = null, Action<Exception> completed = null, uint port = 0)
		{
			Platform.Services.FtpUpload(data, server, path, user, pass, progress, completed, port);
		}
	}
}
