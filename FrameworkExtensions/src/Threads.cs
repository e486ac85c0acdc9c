using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace FrameworkExtensions
{
	/// <summary>
	/// Threads, delays and timers, through the platform services.
	/// </summary>
	public static class Threads
	{
		/// <summary>
		/// Starts a named thread; the stack frame passed on is this method's caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Start(string name, Action action, bool background = true)
		{
			Platform.Services.StartThread(action, name, background, 2);
		}

		public static void Delay(TimeSpan time)
		{
			Platform.Services.Delay(time);
		}

		/// <summary>
		/// Runs the action on a background thread of its own and returns at once.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Invoke(Action action)
		{
			Platform.Services.StartThread(action, "Invoke", true, 2);
		}

		public static ITimer CreateTimer()
		{
			return Platform.Services.CreateTimer();
		}
	}

	public static class Time
	{
		/// <summary>
		/// Polls the condition until it holds or the timeout runs out, then calls the matching
		/// action; returns whether the condition held.
		/// </summary>
		public static bool WaitFor(Func<bool> condition, TimeSpan timeout, Action onSuccess = null, Action onTimeout = null)
		{
			var end = DateTime.UtcNow + timeout;
			while (!condition())
			{
				if (DateTime.UtcNow >= end)
				{
					onTimeout.Fire();
					return false;
				}
				Platform.Services.Delay(TimeSpan.FromMilliseconds(10));
			}
			onSuccess.Fire();
			return true;
		}
	}

	public static class Backgrounding
	{
		public static int StartBackgroundTask(Action onTimeHasExpired = null)
		{
			return Platform.Services.StartBackgroundTask(onTimeHasExpired);
		}

		public static void EndBackgroundTask(int token)
		{
			Platform.Services.EndBackgroundTask(token);
		}
	}

	public static class LocalStorage
	{
		public static bool Has(StorageType type, string name)
		{
			return Platform.Services.HasLocalStorage(type, name);
		}

		/// <summary>
		/// With orEmpty set, a store that does not exist reads as an empty list rather than null.
		/// </summary>
		public static IList<byte> Get(StorageType type, string name, bool orEmpty)
		{
			return Platform.Services.GetLocalStorage(type, name) ?? (orEmpty ? new byte[0] : null);
		}

		/// <summary>
		/// Callers mark with isCritical the stores that must survive a crash; every store is
		/// written at once, so both kinds are kept alike.
		/// </summary>
		public static void Set(StorageType type, string name, IList<byte> data, bool isCritical)
		{
			Platform.Services.SetLocalStorage(type, name, data);
		}
	}

	/// <summary>
	/// An async mutual exclusion lock: using (await x.LockAsync()) { ... }
	/// </summary>
	public sealed class AsyncLock
	{
		readonly Nito.AsyncEx.AsyncLock inner = new Nito.AsyncEx.AsyncLock();

		public Task<IDisposable> LockAsync()
		{
			return inner.LockAsync().AsTask();
		}
	}
}
