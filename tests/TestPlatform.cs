// WinForms keeps one list of open forms for the process, and the tests that answer message boxes
// look through it, so test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Assigns the platform services as PlieUserReport's MainWindow does, once for all tests.
	/// </summary>
	public static class TestPlatform
	{
		/// <summary>
		/// Runs show on an STA thread of its own, where a WinForms timer presses the named button of
		/// the message box it opens; returns whether show came back in time.
		/// </summary>
		public static bool Press(string button, System.Action show)
		{
			var thread = new System.Threading.Thread(() =>
			{
				var timer = new System.Windows.Forms.Timer { Interval = 200 };
				timer.Tick += (s, e) =>
				{
					foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
						foreach (System.Windows.Forms.Control control in form.Controls)
							if (control is System.Windows.Forms.Button && control.Text.Replace("&", "") == button)
							{
								timer.Stop();
								((System.Windows.Forms.Button)control).PerformClick();
								return;
							}
				};
				timer.Start();
				show();
				timer.Dispose();
			});
			thread.SetApartmentState(System.Threading.ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			return thread.Join(System.TimeSpan.FromSeconds(20));
		}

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
