/*
 * Raises PropertyChanged with this application as sender; the property setters hand
 * OnPropertyChanged to Property.Set, and subclasses may override it.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using FrameworkExtensions;

namespace IxsaLor
{
	partial class Application: System.ComponentModel.INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			this.PropertyChanged.Fire(this, propertyName);
		}
	}
}
