/*
 * Lets code raise delegates and events without null checks. The Fire extension methods forward to
 * Events.Fire, and every Events.Fire overload funnels into UnsafeFire. UnsafeFire walks the
 * delegate's invocation list in order and calls each subscriber by DynamicInvoke. It reports each
 * failure to a supplied exception handler or to Diagnostics.Fail, so one failing subscriber does
 * not stop the rest. The PropertyChangedEventHandler helpers get their event arguments from
 * GetArgs, which keeps one PropertyChangedEventArgs per property name in a static, lock-guarded
 * dictionary shared by all threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace FrameworkExtensions
{
	// ReSharper disable MemberCanBePrivate.Global
	public static class EventExtensions
	{
		// Delegate.[Static]Invoke throws NullRef on null delegates; these extension methods do not.
		// Enables: eventname.Fire(args); instead of if (eventname != null) eventname.[Static]Invoke(args);
		// Overloaded for up to 7 parameters.
		[DebuggerStepThrough]
		public static void Fire(this Action action) { Events.Fire(action); }

		/// <summary>
		/// Each of these overloads only forwards to the matching Events.Fire overload, which passes
		/// no exception handler, so subscriber failures go to Diagnostics.Fail.
		/// </summary>
		[DebuggerStepThrough]
		public static void Fire<T>(this Action<T> action, T t) { Events.Fire(action, t); }

		[DebuggerStepThrough]
		public static void Fire<T, U>(this Action<T, U> action, T t, U u) { Events.Fire(action, t, u); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V>(this Action<T, U, V> action, T t, U u, V v) { Events.Fire(action, t, u, v); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W>(this Action<T, U, V, W> action, T t, U u, V v, W w) { Events.Fire(action, t, u, v, w); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W, X>(this Action<T, U, V, W, X> action, T t, U u, V v, W w, X x) { Events.Fire(action, t, u, v, w, x); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W, X, Y>(this Action<T, U, V, W, X, Y> action, T t, U u, V v, W w, X x, Y y) { Events.Fire(action, t, u, v, w, x, y); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W, X, Y, Z>(this Action<T, U, V, W, X, Y, Z> action, T t, U u, V v, W w, X x, Y y, Z z) { Events.Fire(action, t, u, v, w, x, y, z); }

		// A convenience for property handlers. e.g.
		// string myprop;
		// public string MyProp { get { return myprop; } set { myprop = value; PropertyChanged.Fire(this); } }
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.NoInlining)]
		public static void Fire(this PropertyChangedEventHandler handler, object sender, Action action = null, Func<bool> condition = null, string propertyName = null,
			params string[] morePropertyNames)
		{
			// Anything thrown in this block, whether by the condition, the action, the name lookup
			// or GetArgs, goes to Diagnostics.Fail instead of reaching the property setter.
			try
			{
                // A null condition means always notify; when the condition returns false, the
                // action does not run and no event is raised.
                if ((condition == null) || (condition()))
                {
                    // The action runs before any notification, so subscribers already see whatever
                    // state it sets.
                    if (action != null) action();
                    // The caller's name comes from Platform.Services.GetCallingMethodName(1);
                    // NoInlining keeps this method as its own frame between that lookup and its
                    // caller.
                    if (propertyName == null) propertyName = Platform.Services.GetCallingMethodName(1);
                    Events.Fire(handler, sender, GetArgs(propertyName));
                    // Extra names are raised one at a time after the primary name, each with its
                    // own cached arguments; for example, names "A", "B" and "C" raise A, then B,
                    // then C.
                    if (morePropertyNames.Length > 0)
                        foreach (string name in morePropertyNames)
                            Events.Fire(handler, sender, GetArgs(name));
                }
			}
			catch (Exception ex)
			{
				Diagnostics.Fail(ex);
			}
		}

		/// <summary>
		/// Unlike the overload above, this one has no try/catch, so a GetArgs failure reaches the
		/// caller; subscriber failures are still reported by UnsafeFire.
		/// </summary>
		[DebuggerStepThrough]
		public static void Fire(this PropertyChangedEventHandler handler, object sender, string propertyName) { Events.Fire(handler, sender, GetArgs(propertyName)); }

		[DebuggerStepThrough]
		private static PropertyChangedEventArgs GetArgs(string propertyName)
		{
			// The cache is shared by every thread, so it is only used under its lock. A null name
			// throws here, not in the event arguments.
			lock (changeArgsCache)
			{
				// The lookup and the insert happen under one lock, so two threads asking for a new
				// name cannot both reach Add and throw on a duplicate key; later calls for that
				// name get the same instance.
				if (changeArgsCache.ContainsKey(propertyName))
					return changeArgsCache[propertyName];
				PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
				changeArgsCache.Add(propertyName, args);
				return args;
			}
		}

		/// <summary>
		/// Gains one entry per distinct property name and is never cleared.
		/// </summary>
		static Dictionary<string, PropertyChangedEventArgs> changeArgsCache = new Dictionary<string, PropertyChangedEventArgs>();
	}

	#region Events.Firer
	/// <summary>
	/// Provides a consistent, safe way to invoke common event handlers
	/// </summary>
	public static class Events
	{
		// Overloads for actions of up to 7 arguments and for event handlers
		// Delegates are called in order of registration
		// An exception in one delegate is reported and does not stop the others or interrupt the caller
		// Pass exceptionHandler to handle a delegate's failure instead of the default diagnostic
		[DebuggerStepThrough]
		public static void Fire(Action subscribers) { UnsafeFire(subscribers, null); }

		[DebuggerStepThrough]
		public static void Fire<T>(Action<T> subscribers, T t) { UnsafeFire(subscribers, null, t); }

		[DebuggerStepThrough]
		public static void Fire<T, U>(Action<T, U> subscribers, T t, U u) { UnsafeFire(subscribers, null, t, u); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V>(Action<T, U, V> subscribers, T t, U u, V v) { UnsafeFire(subscribers, null, t, u, v); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W>(Action<T, U, V, W> subscribers, T t, U u, V v, W w) { UnsafeFire(subscribers, null, t, u, v, w); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W, X>(Action<T, U, V, W, X> subscribers, T t, U u, V v, W w, X x) { UnsafeFire(subscribers, null, t, u, v, w, x); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W, X, Y>(Action<T, U, V, W, X, Y> subscribers, T t, U u, V v, W w, X x, Y y) { UnsafeFire(subscribers, null, t, u, v, w, x, y); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W, X, Y, Z>(Action<T, U, V, W, X, Y, Z> subscribers, T t, U u, V v, W w, X x, Y y, Z z) { UnsafeFire(subscribers, null, t, u, v, w, x, y, z); }

		/// <summary>
		/// Sender and args become two elements of the params array, matching the two parameters of
		/// these handler types.
		/// </summary>
		[DebuggerStepThrough]
		public static void Fire(EventHandler subscribers, object sender, EventArgs args) { UnsafeFire(subscribers, null, sender, args); }

		[DebuggerStepThrough]
		public static void Fire(PropertyChangedEventHandler subscribers, object sender, PropertyChangedEventArgs args) { UnsafeFire(subscribers, null, sender, args); }

		[DebuggerStepThrough]
		public static void Fire(Action subscribers, Action<Delegate, Exception> exceptionHandler) { UnsafeFire(subscribers, exceptionHandler); }

		[DebuggerStepThrough]
		public static void Fire<T>(Action<T> subscribers, Action<Delegate, Exception> exceptionHandler, T t) { UnsafeFire(subscribers, exceptionHandler, t); }

		[DebuggerStepThrough]
		public static void Fire<T, U>(Action<T, U> subscribers, Action<Delegate, Exception> exceptionHandler, T t, U u) { UnsafeFire(subscribers, exceptionHandler, t, u); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V>(Action<T, U, V> subscribers, Action<Delegate, Exception> exceptionHandler, T t, U u, V v) { UnsafeFire(subscribers, exceptionHandler, t, u, v); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W>(Action<T, U, V, W> subscribers, Action<Delegate, Exception> exceptionHandler, T t, U u, V v, W w) { UnsafeFire(subscribers, exceptionHandler, t, u, v, w); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W, X>(Action<T, U, V, W, X> subscribers, Action<Delegate, Exception> exceptionHandler, T t, U u, V v, W w, X x) { UnsafeFire(subscribers, exceptionHandler, t, u, v, w, x); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W, X, Y>(Action<T, U, V, W, X, Y> subscribers, Action<Delegate, Exception> exceptionHandler, T t, U u, V v, W w, X x, Y y) { UnsafeFire(subscribers, exceptionHandler, t, u, v, w, x, y); }

		[DebuggerStepThrough]
		public static void Fire<T, U, V, W, X, Y, Z>(Action<T, U, V, W, X, Y, Z> subscribers, Action<Delegate, Exception> exceptionHandler, T t, U u, V v, W w, X x, Y y, Z z) { UnsafeFire(subscribers, exceptionHandler, t, u, v, w, x, y, z); }

		[DebuggerStepThrough]
		public static void Fire(EventHandler subscribers, Action<Delegate, Exception> exceptionHandler, object sender, EventArgs args) { UnsafeFire(subscribers, exceptionHandler, sender, args); }

		[DebuggerStepThrough]
		public static void Fire(PropertyChangedEventHandler subscribers, Action<Delegate, Exception> exceptionHandler, object sender, PropertyChangedEventArgs args) { UnsafeFire(subscribers, exceptionHandler, sender, args); }

		[DebuggerStepThrough]
		static void UnsafeFire(Delegate subscribers, Delegate exceptionHandler, params object[] args)
		{
			// A null delegate means there are no subscribers, so nothing is raised and nothing is
			// reported.
			if (subscribers == null)
				return;
			// The invocation list is fixed when it is taken, so subscribers added or removed
			// during the loop do not change this round. The try sits inside the loop, so after a
			// failure the next subscriber still runs.
			foreach (Delegate handler in subscribers.GetInvocationList())
			{
				try
				{
					if (handler == null)
						continue;
					// DynamicInvoke wraps a subscriber's exception in a TargetInvocationException,
					// so ex is that wrapper with the real exception as its inner. Messages walks
					// the inner chain, so reports include both.
					handler.DynamicInvoke(args);
				}
				catch (Exception ex)
				{
					// If the supplied handler also throws, the handler's messages and the original
					// messages are joined into one diagnostic string.
					if (exceptionHandler != null)
						try { exceptionHandler.DynamicInvoke(handler, ex); }
						catch (Exception handlerException) { Diagnostics.Fail("Delegate invokation exception handler failed: " + handlerException.Messages("  ") + "-> Caused by: " + ex.Messages("  ")); }
					else
						Diagnostics.Fail("Delegate invokation failed.", ex);
				}
			}
		}
	}
	#endregion
}
