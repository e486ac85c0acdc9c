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
	}
}
