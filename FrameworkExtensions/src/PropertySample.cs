using System;
using System.ComponentModel;

namespace FrameworkExtensions
{
	/// <summary>
	/// Sample used to test property change notification.
	/// </summary>
	public class PropertySample: INotifyPropertyChanged
	{
		/// <summary>
		/// Occurs when property changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Occurs when log event happens.
		/// </summary>
		public event Action<string> Log;

		/// <summary>
		/// Creates a new instance of the PropertySample class.
		/// </summary>
		public PropertySample ()
		{
			Log = line => Diagnostics.Log (line);
			// The properties must be captured here, before any setter runs, since every setter
			// except HasNoMember passes one of these fields.
			CreateProperties (true);
		}

		#region Properties

		/// <summary>
		/// Gets or sets the label.
		/// </summary>
		/// <value>The label.</value>
		public string Label
		{
			get { return label; }
			set { Property.Set (ref label, value, OnPropertyChanged, LabelProperty); }
		}
		string label;

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name
		{
			get { return name; }
			// Description is built from Name and Count, so it is listed here as well.
			set { Property.Set (ref name, value, OnPropertyChanged, NameProperty, DescriptionProperty); }
		}
		string name;

		/// <summary>
		/// Gets or sets the count.
		/// </summary>
		/// <value>The count.</value>
		public int Count
		{
			get { return count; }
			set { Property.Set (ref count, value, OnPropertyChanged, CountProperty, DescriptionProperty); }
		}
		int count;

		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <value>The description.</value>
		public string Description
		{
			// Recomputed on each read; Name "Two" with Count 2 gives "Two (2)".
			get { return "{0} ({1})".Using (Name, Count); }
		}

		/// <summary>
		/// Gets or sets the has no member.
		/// </summary>
		/// <value>The has no member.</value>
		public int HasNoMember
		{
			get { return hasNoMember; }
			// Passed by name as a string; unlike the others, no Property is captured for it.
			set { Property.Set (ref hasNoMember, value, OnPropertyChanged, "HasNoMember"); }
		}
		int hasNoMember;
		#endregion

		#region Commands

		/// <summary>
		/// Test this instance.
		/// </summary>
		public void Test ()
		{
			// These switches belong to the Property type, not this instance, and stay on
			// afterwards.
			Property.IsLoggingChanges = true;
			Property.IsLoggingBlindChanges = true;
			Property.IsLoggingRedundantCalls = true;

			// Handlers are added on every call, so calling Test twice doubles each log line.
			PropertyChanged += (sender, args) => Log.Fire ("Notify property {0} changed".Using (args.PropertyName));
			// This handler bumps Count, so each Name change it sees also sets Count and runs
			// Count's handlers in turn.
			NameProperty.HasChangedTo += (string value) => { Log.Fire ("Name property changed to {0}".Using (value)); ++Count; };
			CountProperty.HasChangedTo += (int value) => Log.Fire ("Count property changed to {0}".Using (value));

			Name = "One";
			Name = "Two";
			Name = "Two";
			Name = "Three";
			Name = "Last";

			HasNoMember = 1;
			HasNoMember = 2;
			HasNoMember = 2;
			HasNoMember = 3;
		}
		#endregion

		#region PropertyChanged

		/// <summary>
		/// Called when a property changed.
		/// </summary>
		/// <param name="propertyName">Property name.</param>
		protected virtual void OnPropertyChanged (string propertyName)
		{
			PropertyChanged.Fire (this, propertyName);
		}
		#endregion

		#region Properties

		Property <string> LabelProperty;
		Property <string> NameProperty;
		Property <int> CountProperty;
		Property <string> DescriptionProperty;


		void CreateProperties (bool isLogging)
		{
			LabelProperty = Property.Capture (this, () => Label, isLogging);
			NameProperty = Property.Capture (this, () => Name, isLogging);
			CountProperty = Property.Capture (this, () => Count, isLogging);
			DescriptionProperty = Property.Capture (this, () => Description, isLogging);
		}
		#endregion
	}
}
