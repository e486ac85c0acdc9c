/*
 * A Slider that passes value changes on through its own ValueChanged event, with optional
 * throttling. When MinimumValueChangedInterval is zero, every change fires at once. Otherwise the
 * first change starts a DispatcherTimer and later changes only replace lastArgs; the timer tick,
 * or the end of a thumb drag, then fires once with the latest values. ValueEx and its dependency
 * property let code or bindings set the value without raising the event.
 */
#region Using Directives

using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using FrameworkExtensions;

#endregion

namespace WindowsExtensions
{
	public class SliderEx : System.Windows.Controls.Slider
	{
		#region Constructors

		public SliderEx ()
		{
			this.timer = new DispatcherTimer ();

			this.timer.Interval = TimeSpan.Zero;

			this.timer.Tick += (s, e) => 
			{
				this.timer.IsEnabled = false;

				this.FireValueChanged ();
			};

			base.ValueChanged += (s, e) => 
			{
				if (this.settingValue)
					return;

				this.lastArgs = e;

				if (this.timer.Interval == TimeSpan.Zero)
					this.FireValueChanged ();
				else
				{
					if (!this.timer.IsEnabled)
						this.timer.IsEnabled = true;
				}
			};
		}

		#endregion

		#region Events

		public event Action<object, RoutedPropertyChangedEventArgs<Double>> ValueChanged;

		#endregion

		#region Properties

		public Double ValueEx
		{
			get
			{
				return this.Value;
			}

			set
			{
				if (this.Value != value)
				{
					this.settingValue = true;
					this.Value = value;
					this.settingValue = false;
				}
			}
		}

		public TimeSpan MinimumValueChangedInterval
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

		void FireValueChanged ()
		{
			this.ValueChanged.Fire (this, this.lastArgs);

			// Pushes the new value into ValueExProperty so bindings on ValueEx see changes made by
			// the user; its callback then finds Value already equal and does nothing.
			this.SetValue (SliderEx.ValueExProperty, this.lastArgs.NewValue);
		}

		#endregion

		#region Event Handlers

		protected override void OnThumbDragCompleted (DragCompletedEventArgs e)
		{
			base.OnThumbDragCompleted (e);

			if (this.timer.IsEnabled)
			{
				this.timer.IsEnabled = false;

				this.FireValueChanged ();
			}
		}

		#endregion

		#region Fields

		public static readonly DependencyProperty ValueExProperty = DependencyProperty.Register ("ValueEx", typeof (Double), typeof (SliderEx), new PropertyMetadata (0.0, (d, e) => ((SliderEx) d).ValueEx = (Double) e.NewValue));

		DispatcherTimer timer;
		RoutedPropertyChangedEventArgs<Double> lastArgs;
		bool settingValue;

		#endregion
	}
}
