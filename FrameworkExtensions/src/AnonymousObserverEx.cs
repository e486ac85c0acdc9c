using System;

namespace FrameworkExtensions
{
	/// <summary>
	/// IObserverEx&lt;T&gt; implementation that allows quickly creating a temporary Action-based observer
	/// </summary>
	internal class AnonymousObserverEx<T> : IObserverEx<T>, IObserver<T>, IDisposable
	{
		/// <summary>
		/// Constructor that allows an implementation of all IObserverEx&lt;T&gt; to be passed as lambdas or delegates.  Any can be
		/// null and will be checked for existence before called.
		/// </summary>
		public AnonymousObserverEx(IObservable<T> source, Action<T> onNext, Action<Exception> onError, Action onCompleted, Action<IProblem> onProblem)
		{
			this.onNext = onNext;
			this.onError = onError;
			this.onCompleted = onCompleted;
			this.onProblem = onProblem;

			// Subscribing in the constructor means notifications can arrive before construction
			// returns.
			subscription = source.Subscribe(this);
		}

		/// <summary>
		/// IDisposable implementation - will remove the anonymous subscription from the source
		/// </summary>
		public void Dispose()
		{
			// Nulling after the first call makes repeated Dispose calls harmless.
			if (subscription != null)
			{
				subscription.Dispose();
				subscription = null;
			}
		}

		/// <summary>
		/// Calls delegate provided in constructor if it isn't null
		/// </summary>
		public void OnNext(T value)
		{
			if (onNext != null)
			{
				onNext(value);
			}
		}

		/// <summary>
		/// Calls delegate provided in constructor if it isn't null
		/// </summary>
		public void OnCompleted()
		{
			if (onCompleted != null)
			{
				onCompleted();
			}
		}

		/// <summary>
		/// Calls delegate provided in constructor if it isn't null
		/// </summary>
		public void OnError(Exception error)
		{
			if (onError != null)
			{
				onError(error);
			}
		}

		/// <summary>
		/// Calls delegate provided in constructor if it isn't null
		/// </summary>
		public void OnProblem(IProblem problem)
		{
			if (onProblem != null)
			{
				onProblem(problem);
			}
		}

		private IDisposable subscription;

		private Action<T> onNext;

		private Action<Exception> onError;

		private Action onCompleted;

		private Action<IProblem> onProblem;
	}
}
