/*
 * Builds the Property wrappers for Session, IsBusy and IsOperational; the Session and IsBusy
 * setters hand theirs to Property.Set.
 */
using System.Linq.Expressions;
using FrameworkExtensions;

namespace IxsaLor
{
	partial class Application
	{
		protected virtual void CaptureProperties()
		{
			this.SessionProperty = Property.Capture(this, () => this.Session, IsLoggingPropertyChanges);
			this.IsBusyProperty = Property.Capture(this, () => this.IsBusy, IsLoggingPropertyChanges);
			this.IsOperationalProperty = Property.Capture(this, () => this.IsOperational, IsLoggingPropertyChanges);
		}

		/// <summary>
		/// Static, so one flag serves every instance, and its value is taken when each instance
		/// captures its properties.
		/// </summary>
		public static bool IsLoggingPropertyChanges { get; set; }
	}
}
