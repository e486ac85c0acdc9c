using System;

namespace FrameworkExtensions
{
	/// <summary>
	/// Subcribable from IObserver&lt;TSource&gt; to IObservable&lt;TResult&gt;
	/// </summary>
	public abstract class Subject<TSource, TResult> : Observable<TResult>, ISubject<TSource, TResult>, IObserver<TSource>
	{
		/// <summary>
		/// IObserver&lt;T&gt; implementation
		/// </summary>
		public abstract void OnNext(TSource value);

		/// <summary>
		/// IObserver&lt;T&gt; implementation
		/// </summary>
		public virtual void OnError(Exception error)
		{
			// Forwards the error to every subscriber; afterwards the subject counts as completed.
			NotifyError(error);
		}

		/// <summary>
		/// IObserver&lt;T&gt; implementation
		/// </summary>
		public virtual void OnCompleted()
		{
			// After this, later notifications are reported as contract breaks rather than
			// forwarded.
			NotifyCompleted();
		}

		/// <summary>
		/// IObserverEx&lt;T&gt; optional notifyer that passes problems and not just errors.
		/// </summary>
		public virtual void OnProblem(IProblem problem)
		{
			// Problems do not complete the subject, so values may still follow.
			NotifyProblem(problem);
		}
	}
}
