// WinForms keeps one list of open forms for the process, and the tests that answer message boxes
// look through it, so test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Assigns the platform services as 006's MainWindow does, once for all tests.
	/// </summary>
	public static class TestPlatform
	{
		static readonly object gate = new object();

		public static void Ensure()
		{
			lock (gate)
			{
				if (!(FrameworkExtensions.Platform.Services is global::Platform.Windows.PlatformServices))
					FrameworkExtensions.Platform.Services = new global::Platform.Windows.PlatformServices();
			}
		}
	}
}
