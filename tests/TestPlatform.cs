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
				if (!(global::FrameworkExtensions.Platform.Services is global::Platform.Windows.PlatformServices))
					global::FrameworkExtensions.Platform.Services = new global::Platform.Windows.PlatformServices();
			}
		}
	}
}
