using System;
using System.Reflection;
using Xunit;

namespace Tests.GetOS
{
	public class GetOSTests
	{
		// Main would show a message box on this platform, so the check it makes is run on its own.
		[Fact]
		public void UnixIsBelowVistaAndUnknown()
		{
			var program = typeof(global::GetOS.Program);
			var code = (int)program.GetMethod("GetOSVersion", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

			Assert.Equal(PlatformID.Unix, Environment.OSVersion.Platform);
			Assert.True(code < 10);
			Assert.Equal("Unknown", program.GetField("osName").GetValue(null));
		}

		// Windows 10 and 11 report NT 10.0 once the runtime tells the true version; Mono keeps it in Environment.os.
		[Fact]
		public void WindowsTenIsVistaOrNewer()
		{
			var program = typeof(global::GetOS.Program);
			var os = typeof(Environment).GetField("os", BindingFlags.NonPublic | BindingFlags.Static);
			var unix = os.GetValue(null);
			os.SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(10, 0, 22631)));
			try
			{
				var code = (int)program.GetMethod("GetOSVersion", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
				Assert.True(code >= 10);
			}
			finally
			{
				os.SetValue(null, unix);
			}
		}
	}
}
