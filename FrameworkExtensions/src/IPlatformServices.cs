/*
 * Contracts that a host platform implements so shared code can use storage, threads and timers,
 * logging, dialogs, phone, email and FTP without depending on the platform itself.
 */
using System;
using System.Collections.Generic;

namespace FrameworkExtensions
{
	/// <summary>
	/// What a host platform provides; assigned to Platform.Services at start-up.
	/// </summary>
	public interface IPlatformServices
	{
		bool IsInternetConnected { get; }

		bool HasLocalStorage(StorageType type, string name);
		IList<byte> GetLocalStorage(StorageType type, string name);
		void SetLocalStorage(StorageType type, string name, IList<byte> data);

		void Delay(TimeSpan time);
		void StartThread(Action action, string name, bool background, int stackFrame);
		ITimer CreateTimer();
		/// <summary>
		/// The returned id is what EndBackgroundTask takes to end that task.
		/// </summary>
		int StartBackgroundTask(Action onTimeHasExpired);
		void EndBackgroundTask(int taskId);

		string GetCallingMethodName(int stackFrame);
		string GetStackTrace(int skipFrames);
		void Log(string tag, string text, LogType type);
		void Fail(string message);

		Action<Action, bool> Dispatcher { get; set; }
		byte[] ComputeSha256(byte[] data);
		void ModalUserMessage(Action<string> handler, string title, string message, string cancel, params string[] options);
		void OpenAppSettings();

		bool IsPhoneSupported { get; }
		bool CallPhoneNumber(string number);
		bool IsEmailSupported { get; }
		void SendEmail(string destAddress, string subject, string content, Action<EmailSendResult> finished);

		IList<string> FtpDirectory(string server, string path, string user, string pass, uint port);
		/// <summary>
		/// Takes an expected length and reports progress as a double; FtpUpload instead reports its
		/// end through an Action taking an Exception.
		/// </summary>
		IList<byte> FtpDownload(string server, string path, string user, string pass, int length, Action<double> progress, uint port);
		void FtpUpload(IList<byte> data, string server, string path, string user, string pass, Action<double> progress, Action<Exception> completed, uint port);
	}

	/// <summary>
	/// Every member is write-only, so a timer is set up by assigning them and its settings cannot
	/// be read back.
	/// </summary>
	public interface ITimer : IDisposable
	{
		Action Elapsed { set; }
		TimeSpan DueTime { set; }
		TimeSpan Period { set; }
		bool Overlaped { set; }
		bool IsEnabled { set; }
	}

	/// <summary>
	/// Passed together with a name to each local storage call.
	/// </summary>
	public enum StorageType
	{
		Cache,
		System
	}

	/// <summary>
	/// Its only member, Cancelled, is zero, so it is also the default value of the type.
	/// </summary>
	public enum EmailSendResult
	{
		Cancelled
	}

	public enum LifecycleEvent
	{
		Suspending
	}

	/// <summary>
	/// Marks the object that runs an application.
	/// </summary>
	public interface IApplication
	{
	}
}
