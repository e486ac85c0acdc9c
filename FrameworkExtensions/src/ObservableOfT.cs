using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace FrameworkExtensions
{
	/// <summary>
	/// Base IObservable&lt;T&gt; implementation.  Provides subscription lifecycle, notification
	/// of observers, error handling, etc.
	/// </summary>
	/// <remarks>
	/// While considered by some to be evil, this class uses the lock keyword extensively
	/// when adding and removing subscriptions.  The assumption is that subscribing to observable
	/// objects is done infrequently, while the data flowing through notifications has much
	/// more frequency and therefore shouldn't be affected by this lock usage.
	/// </remarks>
	public class Observable<T> : IObservable<T>
	{
		/// <summary>
		/// This event will fireanytime a notify* command causes an exception 
		/// </summary>
		public event Action<NotifyThrownException> NotifyThrown
		{
			add
			{
				// Safe add using Interlocked.CompareExchange
				Action<NotifyThrownException> current = notifyThrown;
				Action<NotifyThrownException> comparand;
				do
				{
					comparand = current;
					var updated = (Action<NotifyThrownException>)Delegate.Combine(comparand, value);
					current = Interlocked.CompareExchange(ref notifyThrown, updated, comparand);
				}
				while (current != comparand);
			}
			remove
			{
				// Safe remove using Interlocked.CompareExchange
				Action<NotifyThrownException> current = notifyThrown;
				Action<NotifyThrownException> comparand;
				do
				{
					comparand = current;
					var updated = (Action<NotifyThrownException>)Delegate.Remove(comparand, value);
					current = Interlocked.CompareExchange(ref notifyThrown, updated, comparand);
				}
				while (current != comparand);
			}
		}
        
        /// <summary>
        /// This is the exception type delivered via the NotifyThrown event.
        /// </summary>
        public class NotifyThrownException : Exception
		{
            /// <summary>
            /// Constuctor allows injecting the wrapped/captured exception.
            /// </summary>
            public NotifyThrownException(Exception inner) : base("Notification threw an exception", inner)
			{
			}

            /// <summary>
            /// Indicates the purpose of the observable (OnNext, OnError etc)
            /// </summary>
			public NotificationType NotificationType { get; set; }

            /// <summary>
            /// The current IObserver
            /// </summary>
			public IObserver<T> Observer { get; set; }
		}

        /// <summary>
        /// Internal class used to track subscriptions and provide the Dispose pattern
        /// when a observable object is disposed.
        /// </summary>
		private class Subscription : IDisposable
		{
			/// <summary>
			/// Cleared after the first Dispose so that repeated Dispose calls do nothing.
			/// </summary>
			public Observable<T> Observable { get; set; }

			public IObserver<T> Observer { get; set; }

			public void Dispose()
			{
				if (Observable != null)
				{
					Observable.Remove(this);
					Observable = null;
				}
			}
		}

        /// <summary>
        /// Specifies a bunch of different types of notifications.
        /// </summary>
		public enum NotificationType
		{
			/// <summary>
			/// OnNext(T) was called
			/// </summary>
			OnNext,

			/// <summary>
			/// OnProblem(IProblem) was called
			/// </summary>
			OnProblem,
			
			/// <summary>
			/// OnError(error) was called
			/// </summary>
			OnError,

			/// <summary>
			/// OnCompleted() was called
			/// </summary>
			OnCompleted,
		}

        /// <summary>
        /// Internal implementation of IObservable
        /// </summary>
		/// <param name="observer"></param>
		/// <returns></returns>
		public IDisposable Subscribe(IObserver<T> observer)
		{
			if (observer == null)
			{
				throw new ArgumentNullException("observer");
			}

			// Each subscription is its own object, so the same observer subscribed twice is
			// notified twice and is removed per subscription.
			var subscription = new Subscription { Observable = this, Observer = observer };
			Add(subscription);
			return subscription;
		}

		/// <summary>
		/// Subscribe a notifyer and register for thrown notifyer exceptions
		/// </summary>
		/// <param name="observer"></param>
		/// <param name="notifyThrown"></param>
		/// <returns></returns>
		public IDisposable Subscribe(IObserver<T> observer, Action<NotifyThrownException> notifyThrown)
		{
			// A thrown-handler added here stays on the event after the subscription is disposed.
			if (notifyThrown != null)
			{
				NotifyThrown += notifyThrown;
			}
			return Subscribe(observer);
		}

		protected void NotifyNext(T item)
		{
			// Notifying after completion breaks the observer contract and is reported instead of
			// delivered.
			if (completed)
			{
				OnContractBroken(NotificationType.OnNext);
			}
			else
			{
				// A snapshot, taken under the lock, is iterated so observers can subscribe or
				// unsubscribe during notification without breaking the loop.
				foreach (var subscription in Snapshot())
				{
					try
					{
						subscription.Observer.OnNext(item);
					}
					catch (Exception e)
					{
						// One failing observer does not stop delivery to the rest.
						OnThrown(NotificationType.OnNext, subscription.Observer, e);
					}
				}
			}
		}

		protected void NotifyError(Exception error)
		{
			if (completed)
			{
				OnContractBroken(NotificationType.OnError);
			}
			else
			{
				foreach (var subscription in Snapshot())
				{
					try
					{
						subscription.Observer.OnError(error);
					}
					catch (Exception e)
					{
						OnThrown(NotificationType.OnError, subscription.Observer, e);
					}
				}
				// OnError is terminal; after it, every later notification is reported as a
				// contract break.
				completed = true;
			}
		}

		protected void NotifyCompleted()
		{
			if (completed)
			{
				OnContractBroken(NotificationType.OnCompleted);
			}
			else
			{
				foreach (var subscription in Snapshot())
				{
					try
					{
						subscription.Observer.OnCompleted();
					}
					catch (Exception e)
					{
						OnThrown(NotificationType.OnCompleted, subscription.Observer, e);
					}
				}
				completed = true;
			}
		}

		protected void NotifyProblem(IProblem problem)
		{
			if (completed)
			{
				OnContractBroken(NotificationType.OnProblem);
			}
			else
			{
				foreach (var subscription in Snapshot())
				{
					try
					{
						// Only IObserverEx observers receive problems; plain observers drop them,
						// logging a warning only while a debugger is attached.
						if (subscription.Observer is IObserverEx<T>)
						{
							(subscription.Observer as IObserverEx<T>).OnProblem(problem);
						}
						else if (Debugger.IsAttached)
						{
							Diagnostics.Log(problem, null, LogType.Warning);
						}
					}
					catch (Exception e)
					{
						OnThrown(NotificationType.OnProblem, subscription.Observer, e);
					}
				}
			}
		}

		protected void UnsubscribeAll()
		{
			lock (subscriptionsLock)
			{
				subscriptions.Clear();
			}
		}

		private List<Subscription> subscriptions = new List<Subscription>();

		private object subscriptionsLock = new object();

		private Action<NotifyThrownException> notifyThrown;

		private bool completed;

		private void Add(Subscription subscription)
		{
			lock (subscriptionsLock)
			{
				subscriptions.Add(subscription);
			}
		}

		private void Remove(Subscription subscription)
		{
			lock (subscriptionsLock)
			{
				subscriptions.Remove(subscription);
			}
		}

		private Subscription[] Snapshot()
		{
			lock (subscriptionsLock)
			{
				return subscriptions.ToArray();
			}
		}

		private void OnThrown(NotificationType type, IObserver<T> observer, Exception e)
		{
			// Without any NotifyThrown handler, the observer exception is reported as a failure.
			if (notifyThrown == null)
			{
				Diagnostics.Fail("Notification threw an exception", e);
			}
			else
			{
				notifyThrown.Fire(new NotifyThrownException(e) { NotificationType = type, Observer = observer });
			}
		}

		private void OnContractBroken(NotificationType type)
		{
			Diagnostics.Fail($"Observable.{type} attempted after completion");
		}
	}
}
