using System;

namespace FrameworkExtensions
{
	/// <summary>
	/// Provides static factories for creating IObservable&lt;&gt; objects
	/// </summary>
	public static class Observable
	{
		/// <summary>
		/// Creates an IObservable instance backed by a pipe.  The subscribe function is called immediately
		/// and receives the pipe as its IObserver; the System.Action it returns is not used.
		/// </summary>
		public static IObservable<TResult> Create<TResult>(Func<IObserver<TResult>, System.Action> subscribe)
		{
			// The pipe itself serves as both the observer given to subscribe and the observable
			// returned.
			var pipe = new Pipe<TResult>();
			// subscribe runs immediately, before any caller can subscribe to the pipe, so anything
			// it forwards before that point reaches no one.
			subscribe(pipe);
			return pipe;
		}

		/// <summary>
		/// Creates an IObservable instance backed by a pipe.  The subscribe function is called immediately
		/// and receives the pipe as its IObserver; the IDisposable it returns is not used.
		/// </summary>
		public static IObservable<TResult> Create<TResult>(Func<IObserver<TResult>, IDisposable> subscribe)
		{
			var pipe = new Pipe<TResult>();
			subscribe(pipe);
			return pipe;
		}
	}
}
