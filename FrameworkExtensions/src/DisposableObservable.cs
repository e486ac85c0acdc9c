using System;

namespace FrameworkExtensions
{
	/// <summary>
	/// Extension to the Observable&lt;&gt; implementation that provides a pattern for a resource that needs
	/// life-cycle management, at least in some form.  Specifically, this object can be disposed of and
	/// has a state to query when that happens.  It also supports the INotifyPropertyChanged patterns and
	/// provides a list of default members from the Property class.  This class should be a starting point
	/// for any ObservableObject or ObservableService where disposal is required.  It's also main purpose 
	/// is to ensure that the disposal is accomplished in the specific way required by the framework and other 
	/// tools. While the actual state of the object cannot be disposed of, the next best thing is to put it into 
	/// a state where nothing much really happens when it is still accessed.  This class is meant to make this 
	/// as easy as possible to accomplish.
	/// </summary>
	public abstract class DisposableObservable<T> : Observable<T>, IDisposableEx, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Internal INotifyPropertyChanged implementation details
		/// </summary>
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				// Safe add using Interlocked.CompareExchange
				var handler = propertyChanged;
				System.ComponentModel.PropertyChangedEventHandler before;
				do
				{
					// Same compare-and-swap retry as NotifyThrown, so concurrent add and remove
					// calls do not overwrite each other.
					before = handler;
					System.ComponentModel.PropertyChangedEventHandler after = (System.ComponentModel.PropertyChangedEventHandler)Delegate.Combine(before, value);
					handler = System.Threading.Interlocked.CompareExchange(ref propertyChanged, after, before);
				}
				while (handler != before);
			}
			remove
			{
				// Safe remove using Interlocked.CompareExchange
				var handler = propertyChanged;
				System.ComponentModel.PropertyChangedEventHandler before;
				do
				{
					before = handler;
					System.ComponentModel.PropertyChangedEventHandler after = (System.ComponentModel.PropertyChangedEventHandler)Delegate.Remove(before, value);
					handler = System.Threading.Interlocked.CompareExchange(ref propertyChanged, after, before);
				}
				while (handler != before);
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public DisposableObservable()
		{
			disposeStateLock = new object();
			IsDisposedProperty = Property.Capture<bool>(this, () => IsDisposed);
			DisposeStateProperty = Property.Capture<DisposeState>(this, () => DisposeState);
		}

		/// <summary>
		/// The finalizer passes false so that only native cleanup runs; managed objects may already
		/// be finalized.
		/// </summary>
		~DisposableObservable()
		{
			Dispose(false);
		}

		/// <summary>
		/// Default property implementation.  Accessing this property is thread-safe and will use the
		/// INotifyPropertyChanged pattern to notify subscribers of changes.
		/// </summary>
		public bool IsDisposed
		{
			get { return isDisposed; }
			set { Property.Set(ref isDisposed, value, OnPropertyChanged, IsDisposedProperty); }
		}

		/// <summary>
		/// Default property implementation.  Accessing this property is thread-safe and will use the
		/// INotifyPropertyChanged pattern to notify subscribers of changes.
		/// </summary>
		public DisposeState DisposeState
		{
			get { return disposeState; }
			set { Property.Set(ref disposeState, value, OnPropertyChanged, DisposeStateProperty); }
		}

		/// <summary>
		/// Default property for FrameworkExtensions.Property&lt;bool&gt;.  Can be used
		/// for reference material in derived classes.
		/// </summary>
		public Property<bool> IsDisposedProperty { get; private set; }

		/// <summary>
		/// Default property for FrameworkExtensions.Property&lt;DisposeState&gt;.  Can be used
		/// for reference material in derived classes.
		/// </summary>
		public Property<DisposeState> DisposeStateProperty { get; private set; }

		/// <summary>
		/// Disposes of the object.  Derived classes should implement DisposeNative or DisposeManaged to
		/// cleanup any native or managed resources.  Objects should not reference the Dispose methods
		/// directly or the correct order of operation may not happen.
		/// </summary>
		protected abstract void DisposeNative();

		/// <summary>
		/// Disposes of the object.  Derived classes should implement DisposeNative or DisposeManaged to
		/// cleanup any native or managed resources.  Objects should not reference the Dispose methods
		/// directly or the correct order of operation may not happen.
		/// </summary>
		protected abstract void DisposeManaged();

		/// <inheritdoc />
		public void Dispose()
		{
			Dispose(true);
			// After an explicit dispose the finalizer no longer needs to run.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// IDisposable implementation
		/// </summary>
		/// <param name="isApplicationThread"></param>
		private void Dispose(bool isApplicationThread)
		{
			// The lock and the state check make disposal run at most once, even with concurrent
			// calls or a later finalizer.
			lock (disposeStateLock)
			{
				if (DisposeState == DisposeState.IsNotDisposed)
				{
					// The state changes fire property notifications from inside the lock, so
					// handlers run while it is held.
					IsDisposed = true;
					DisposeState = DisposeState.IsDisposing;

					try
					{
						// Native cleanup runs on both paths and comes first; its failure does not
						// stop managed cleanup.
						DisposeNative();
					}
					catch (Exception e)
					{
						try
						{
							OnDisposeError(e, true);
						}
						catch (Exception inner)
						{
							Diagnostics.Fail(inner);
						}
					}

					if (isApplicationThread)
					{
						try
						{
							// Subscribers are cleared before managed cleanup, so notifications
							// raised during DisposeManaged reach no one.
							UnsubscribeAll();
							DisposeManaged();
						}
						catch (Exception e)
						{
							try
							{
								OnDisposeError(e, false);
							}
							catch (Exception inner)
							{
								Diagnostics.Fail(inner);
							}
						}
					}

					// IsDisposed is reached even when cleanup threw, since each error was caught
					// above.
					DisposeState = DisposeState.IsDisposed;
				}
			}
		}

		/// <summary>
		/// Called when there is an error disposing of the object.  This can be used in derived classes to log, etc and avoid
		/// making changes below the calling method in this base class.
		/// </summary>
		/// <param name="e">The exception that was thrown during disposal</param>
		/// <param name="wasNative">true if the exception was thrown during native cleanup.  false if it was thrown during managed cleanup.</param>
		protected virtual void OnDisposeError(Exception e, bool wasNative)
		{
			Diagnostics.Fail(e);
		}

		/// <summary>
		/// Called when any property in the object has changed
		/// </summary>
		/// <param name="propertyName">Name of the property</param>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			propertyChanged.Fire(this, propertyName);
		}

		private System.ComponentModel.PropertyChangedEventHandler propertyChanged;

		private bool isDisposed;

		private DisposeState disposeState;

		private object disposeStateLock;
	}
}
