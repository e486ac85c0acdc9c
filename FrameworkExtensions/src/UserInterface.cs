/*
 * Routes UI work to the platform. Dispatcher reads and writes Platform.Services.Dispatcher, and
 * the queue and call helpers hand actions to it. Message boxes and settings forward directly.
 */
using System;

namespace FrameworkExtensions
{
	public static class UserInterface
	{
		public static Action<Action, bool> Dispatcher { get { return Platform.Services.Dispatcher; } set { Platform.Services.Dispatcher = value; } }

		/// <summary>
		/// This differs from CallOnMainThread only by passing false rather than true as the
		/// dispatcher's second argument.
		/// </summary>
		public static void QueueOnMainThread(Action action)
		{
			Diagnostics.Assert(Platform.Services.Dispatcher != null, "No thread dispatcher has been assigned");
            Platform.Services.Dispatcher(action, false);
		}

		public static void CallOnMainThread(Action action)
		{
			Diagnostics.Assert(Platform.Services.Dispatcher != null, "No thread dispatcher has been assigned");
            Platform.Services.Dispatcher(action, true);
		}

		public static void ModalUserMessage(Action<string> handler,
			string title, string message, string cancel, params string[] options)
		{
			Platform.Services.ModalUserMessage(handler, title, message, cancel, options);
		}

		public static void OpenSettings()
		{
			Platform.Services.OpenAppSettings();
		}
	}
}
