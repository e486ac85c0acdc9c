/*
 * A TextBox that adds keys for editing and committing, a TextChanged event that can be suppressed,
 * and buffered appending with a length cap. Text set through TextEx does not raise the event. When
 * MinimumAppendInterval is above zero, AppendText collects text under a lock and a DispatcherTimer
 * tick appends the whole buffer at once. When it is zero, text is appended immediately, through
 * Invoke if the caller is not on the dispatcher thread.
 */
#region Using Directives

using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FrameworkExtensions;
using System.Threading;

#endregion

namespace WindowsExtensions
{
	public class TextBoxEx : TextBox
	{
		#region Constructors

		public TextBoxEx ()
		{
			this.appending = String.Empty;

			this.appendingLock = new object ();

			this.timer = new DispatcherTimer ();

			base.TextChanged += (s, e) =>
			{
				if (this.settingText)
					return;

				this.TextChanged.Fire (this, e);
			};

			this.GotFocus += (s, e) => 
			{
				// The text present on gaining focus is what Escape restores.
				this.originalValue = this.Text;
			};

			this.KeyDown += (s, e) =>
			{
				if (e.Key == Key.Escape)
				{
					if (this.ResetOnEscapeKey)
						this.Text = this.originalValue;
				}
				else if (e.Key == Key.Return)
				{
					if (this.UpdateOnEnterKey)
					{
						try
						{
							// Pushes the typed text to the bound source, reads it back so any
							// conversion shows, and makes it the new value Escape returns to; with
							// no binding on Text, GetBindingExpression returns null and the call
							// throws into the catch.
							this.GetBindingExpression (TextBox.TextProperty).UpdateSource ();
							this.GetBindingExpression (TextBox.TextProperty).UpdateTarget ();

							this.originalValue = this.Text;
						}
						catch (Exception ex)
						{
							ex.Fail ();
						}
					}
				}
			};

			this.timer.Interval = TimeSpan.Zero;

			this.timer.Tick += (s, e) =>
			{
				this.timer.IsEnabled = false;

				String current;

				// The buffer is swapped out under the lock, so text added by other threads during
				// the append starts a new batch.
				lock (this.appendingLock)
				{
					current = this.appending;
					this.appending = String.Empty;
				}

				this.AppendNow (current);
			};
		}

		#endregion

		#region Events

		public event Action<object, TextChangedEventArgs> TextChanged;

		#endregion

		#region Properties

		public Boolean UpdateOnEnterKey { get; set; }

		public Boolean ResetOnEscapeKey { get; set; }

		public Int32 MaximumLength { get; set; }

		public Boolean AutoScroll { get; set; }

		public String TextEx
		{
			get
			{
				return this.Text;
			}

			set
			{
				this.settingText = true;
				this.Text = value;
				this.settingText = false;
			}
		}

		public TimeSpan MinimumAppendInterval
		{
			get
			{
				return this.timer.Interval;
			}

			set
			{
				this.timer.Interval = value;
			}
		}

		#endregion

		#region Methods

		public void AppendText (String text)
		{
			if (this.timer.Interval == TimeSpan.Zero)
			{
				if (this.Dispatcher.Thread != Thread.CurrentThread)
					this.Invoke (this.AppendNow, text);
				else
					this.AppendNow (text);
			}
			else
			{
				lock (this.appendingLock)
				{
					this.appending += text;
				}

				if (!this.timer.IsEnabled)
					this.timer.IsEnabled = true;
			}
		}

		/// <summary>
		/// A MaximumLength of zero or less turns trimming off; AutoScroll keeps the newest text in
		/// view.
		/// </summary>
		void AppendNow (String text)
		{
			base.AppendText (text);

			// Past MaximumLength the older part is dropped, e.g. with a limit of 1000 and 1200
			// characters, the first 500 go and 700 remain; with 5000, the first 4000 go.
			if (this.MaximumLength > 0 && this.Text.Length > this.MaximumLength)
				this.Text = this.Text.Substring (Math.Max (this.MaximumLength / 2, this.Text.Length - this.MaximumLength));

			if (this.AutoScroll)
				this.ScrollToEnd ();
		}

		#endregion

		#region Fields

		bool settingText;
		String originalValue;
		String appending;
		Object appendingLock;
		DispatcherTimer timer;

		#endregion
	}
}
