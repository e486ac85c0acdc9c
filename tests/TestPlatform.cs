namespace Tests
{
	/// <summary>
	/// Assigns the platform services once, as 006's MainWindow does, before code that needs them runs.
	/// </summary>
	public static class TestPlatform
	{
		static readonly object gate = new object();
		static bool done;

		public static void Ensure()
		{
			lock (gate)
			{
				if (done)
					return;
				FrameworkExtensions.Platform.Services = new global::Platform.Windows.PlatformServices();
				done = true;
			}
		}
	}
}
