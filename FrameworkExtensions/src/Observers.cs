using System;

namespace FrameworkExtensions
{
	/// <summary>
	/// An observer that is also told of problems that do not end the sequence.
	/// </summary>
	public interface IObserverEx<T> : IObserver<T>
	{
		void OnProblem(IProblem problem);
	}

	public interface ISubject<TSource, TResult> : IObserver<TSource>, IObservable<TResult>
	{
	}
}
