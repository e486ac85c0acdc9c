/*
 * Runs a dispose pattern in which native cleanup runs on every first disposal and managed cleanup
 * runs only on an explicit Dispose call. A lock and the DisposeState check let only the first call
 * do any work. IsDisposed and DisposeState changes are raised through PropertyChanged. Subclasses
 * supply DisposeNative and DisposeManaged and may override OnDisposeError.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;

using Debugger = System.Diagnostics.Debug;

namespace FrameworkExtensions
{
	#region Disposable
	
	public abstract class Disposable: IDisposableEx
	{
		#region Constructors
		
		public Disposable()
		{
			disposeStateLock = new object();
			IsDisposedProperty = Property.Capture(this, () => this.IsDisposed);
			DisposeStateProperty = Property.Capture(this, () => this.DisposeState);
		}
		~Disposable()
		{
			// Passing false skips DisposeManaged, so only native cleanup runs from the finalizer.
			Dispose(false);
		}
		
		#endregion
		#region Events
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		#endregion
		#region Methods
		#region Dispose

		public void Dispose()
		{
			Dispose(true);
			// Stops the finalizer from later calling Dispose(false) on an already disposed object.
			GC.SuppressFinalize(this);
		}
		private void Dispose(bool isApplicationThread)
		{
			lock(disposeStateLock)
			{
				// Any state other than IsNotDisposed means a disposal already ran or is running,
				// so repeat calls return here.
				if(DisposeState != DisposeState.IsNotDisposed)
					return;
				
				// Set before cleanup, so handlers see IsDisposed true while disposal is still in
				// progress.
				IsDisposed = true;
				DisposeState = DisposeState.IsDisposing;
				try
				{
					DisposeNative();
				}
				catch(Exception e)
				{
					// A failing error handler is caught too, so managed cleanup and the final
					// state change still happen.
					try
					{
						OnDisposeError(e, true);
					}
					catch(Exception fault)
					{
						Diagnostics.Fail(fault);
					}
				}					
				if(isApplicationThread)
				{
					try
					{
						DisposeManaged();
					}
					catch(Exception e)
					{
						try
						{
							OnDisposeError(e, false);
						}
						catch(Exception fault)
						{
							Diagnostics.Fail(fault);
						}
					}
				}
				// Reached even when cleanup threw, because every exception above is caught.
				DisposeState = DisposeState.IsDisposed;
			}
		}
		protected abstract void DisposeNative();
		protected abstract void DisposeManaged();
		/// <summary>
		/// wasNative is true for a DisposeNative failure and false for a DisposeManaged failure.
		/// </summary>
		protected virtual void OnDisposeError(Exception e, bool wasNative)
		{
			Diagnostics.Fail(e);
		}
		#endregion
		#region PropertyChanged

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged.Fire(this, propertyName);
		}

		#endregion
		#endregion
		#region Properties
		#region IsDisposed

		private bool isDisposed;
		public bool IsDisposed
		{
			get { return isDisposed; }
			set { Property.Set(ref isDisposed, value, OnPropertyChanged, IsDisposedProperty); }
		}
		public Property<bool> IsDisposedProperty {get; private set;}
		
		#endregion
		#region DisposeState
		
		private DisposeState disposeState;
		public DisposeState DisposeState
		{
			get { return disposeState; }
			set { Property.Set(ref disposeState, value, OnPropertyChanged, DisposeStateProperty); }
		}
		public Property<DisposeState> DisposeStateProperty {get; private set;}
		private object disposeStateLock;
		
		#endregion
		#endregion
	}
	
	#endregion
}
