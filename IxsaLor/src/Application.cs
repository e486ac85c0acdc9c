/*
 * Base application that holds one current session and feeds its state into abstract hooks.
 * Replacing Session detaches from the old session's state and flag changes, reports flags 0 and
 * non-operational, then attaches to the new session and replays its current state and flags.
 */
using System;
using System.Runtime.CompilerServices;
using FrameworkExtensions;
using IxsaLor.Session;

namespace IxsaLor
{
	public abstract partial class Application : IApplication
	{
		public event Action<ApplicationError> ApplicationErrors;

		private ISession session;
		private bool isBusy;
		private bool isOperational;

		public Application()
		{
			// Both are virtual calls made from the base constructor, so they run before any
			// subclass constructor body; properties are captured first so the wrappers exist when
			// CreateCommands runs.
			this.CaptureProperties();
			this.CreateCommands();
		}

		public bool IsLogging { get; set; }

		public bool IsDeveloping { get; set; }

		public ISession Session
		{
			get { return this.session; }

			set
			{
				// Only the session setter also passes the hooks that detach handlers from a
				// session and attach them to one.
				Property.Set(
					ref this.session,
					value,
					this.OnSessionPropertyChanging,
					this.OnSessionPropertyChanged,
					this.OnPropertyChanged,
					this.SessionProperty);
			}
		}

		public bool IsBusy
		{
			get { return this.isBusy; }

			set
			{
				Property.Set(
					ref this.isBusy,
					value,
					this.OnPropertyChanged,
					this.IsBusyProperty);
			}
		}

		public bool IsOperational
		{
			get { return this.isOperational; }

			set
			{
				// Passes the subclass's OperationalDependentProperties rather than
				// IsOperationalProperty.
				Property.Set(
					ref this.isOperational,
					value,
					this.OnPropertyChanged,
					this.OperationalDependentProperties);
			}
		}

		public Property<ISession> SessionProperty { get; private set; }
		public Property<bool> IsBusyProperty { get; private set; }
		public Property<bool> IsOperationalProperty { get; private set; }

		public void PowerOff()
		{
			try
			{
				// The call goes to the session only while operational; an exception from it is
				// reported as a problem, not thrown.
				if (this.IsOperational)
					this.Session.PowerOff();
			}
			catch (Exception x)
			{
				this.OnProblem(x);
			}
		}

		protected virtual void OnProductStatusFlagsChanged(ulong flags)
		{ }

		private void OnSessionPropertyChanging()
		{
			if (this.session != null)
			{
				this.session.SessionStateProperty.HasChangedTo -= OnSessionStateChanged;
				this.session.ProductStatusFlagsProperty.HasChangedTo -= OnProductStatusFlagsChanged;
				// This runs even when the new session is null, so subclasses still get flags 0 and
				// the non-operational hook.
				this.OnProductStatusFlagsChanged(0);
				this.OnSessionNonOperational();
			}
		}

		private void OnSessionPropertyChanged()
		{
			if (this.session != null)
			{
				this.session.SessionStateProperty.HasChangedTo += OnSessionStateChanged;
				this.session.ProductStatusFlagsProperty.HasChangedTo += OnProductStatusFlagsChanged;
				// Pushing the current values through the handlers at once gives subclasses the new
				// session's situation without waiting for a change.
				this.OnSessionStateChanged(this.session.SessionState);
				this.OnProductStatusFlagsChanged(this.session.ProductStatusFlags);
			}
		}

		private void OnSessionStateChanged(SessionState state)
		{
			try
			{
				switch (state)
				{
					case SessionState.Initializing:
						{
							this.OnSessionInitializing();
							break;
						}

					case SessionState.Operational:
						{
							this.OnSessionOperational();
							break;
						}

					// Any state other than Initializing and Operational runs the non-operational
					// hook; an exception from a hook is reported with the method name as message.
					default:
						{
							this.OnSessionNonOperational();
							break;
						}
				}
			}
			catch (Exception x)
			{
				this.OnProblem(x, "OnSessionStateChanged");
			}
		}

		protected abstract void OnSessionInitializing();
		protected abstract void OnSessionOperational();
		protected abstract void OnSessionNonOperational();

		protected abstract Property[] OperationalDependentProperties { get; }
		protected abstract void CreateCommands();

		protected virtual void OnApplicationError(ApplicationError error)
		{
			this.ApplicationErrors.Fire(error);
		}
	}
}
