using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FrameworkExtensions;
using Xunit;

namespace Tests.Platform
{
	/// <summary>
	/// Runs Debian's python3-pyftpdlib on a free loopback port, serving a temporary folder, for the
	/// length of one test.
	/// </summary>
	sealed class FtpServer : IDisposable
	{
		public const string User = "robot", Pass = "secret";
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
		public readonly uint Port;
		readonly Process process;

		public FtpServer()
		{
			// Debian's own python3, which python3-pyftpdlib installs into.
			var python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
			Directory.CreateDirectory(Folder);
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = (uint)((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			// Its log goes to stderr, which is drained so the pipe never fills.
			process = Process.Start(new ProcessStartInfo(python,
				"-m pyftpdlib -i 127.0.0.1 -p {0} -w -d \"{1}\" -u {2} -P {3}".Using(Port, Folder, User, Pass))
				{ UseShellExecute = false, RedirectStandardError = true });
			process.ErrorDataReceived += (s, e) => { };
			process.BeginErrorReadLine();

			var ready = Time.WaitFor(() =>
			{
				try { using (new TcpClient("127.0.0.1", (int)Port)) return true; }
				catch (SocketException) { return process.HasExited; }
			}, TimeSpan.FromSeconds(15));
			if (!ready || process.HasExited)
			{
				Dispose();
				throw new InvalidOperationException("The FTP server did not start: the FTP tests need Debian's python3-pyftpdlib");
			}
		}

		public void Dispose()
		{
			if (!process.HasExited)
				process.Kill();
			process.WaitForExit(5000);
			Directory.Delete(Folder, true);
		}
	}

	public class FtpTests
	{
		public FtpTests()
		{
			TestPlatform.Ensure();
		}

		[Fact]
		public void DirectoryDownloadAndUpload()
		{
			using (var server = new FtpServer())
			{
				var data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
				File.WriteAllBytes(Path.Combine(server.Folder, "down.bin"), data);
				File.WriteAllText(Path.Combine(server.Folder, ".hidden"), "x");

				// Hidden names are left out of the listing.
				Assert.Equal(new[] { "down.bin" }, FrameworkExtensions.Ftp.Directory("127.0.0.1", null, FtpServer.User, FtpServer.Pass, server.Port));

				double downloaded = 0;
				Assert.Equal(data, FrameworkExtensions.Ftp.Download("127.0.0.1", "down.bin", FtpServer.User, FtpServer.Pass, data.Length, p => downloaded = p, server.Port));
				Assert.Equal(1.0, downloaded);

				var up = data.Select(b => (byte)~b).ToArray();
				var done = new ManualResetEventSlim();
				Exception error = new Exception("not completed");
				double uploaded = 0;
				FrameworkExtensions.Ftp.Upload(up, "127.0.0.1", "up.bin", FtpServer.User, FtpServer.Pass,
					p => uploaded = p, e => { error = e; done.Set(); }, server.Port);

				Assert.True(done.Wait(TimeSpan.FromSeconds(15)));
				Assert.Null(error);
				Assert.Equal(1.0, uploaded);
				Assert.Equal(up, File.ReadAllBytes(Path.Combine(server.Folder, "up.bin")));
			}
		}

		// A failed upload (STOR refused) reports through completed. With no completed callback it must
		// not throw from the request callback; Mono swallows such throws, so here that call only
		// exercises the path.
		[Fact]
		public void FailedUploadReportsAndWithoutCallbackDoesNotCrash()
		{
			using (var server = new FtpServer())
			{
				FrameworkExtensions.Ftp.Upload(new byte[] { 1 }, "127.0.0.1", "missing/a.bin", FtpServer.User, FtpServer.Pass, port: server.Port);

				var done = new ManualResetEventSlim();
				Exception error = null;
				FrameworkExtensions.Ftp.Upload(new byte[] { 1 }, "127.0.0.1", "missing/b.bin", FtpServer.User, FtpServer.Pass,
					completed: e => { error = e; done.Set(); }, port: server.Port);

				Assert.True(done.Wait(TimeSpan.FromSeconds(15)));
				Assert.IsType<WebException>(error);
			}
		}
	}
}
