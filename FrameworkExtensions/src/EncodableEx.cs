/*
 * Adds change notification to Encodable, plus a decode helper that reports changes only when the
 * decoded value differs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

using Debugger = System.Diagnostics.Debug;

namespace FrameworkExtensions
{
	#region EncodableEx

	public abstract class EncodableEx: Encodable
	{
		#region Events
		
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged.Fire(this, propertyName);
		}
		
		#endregion		
		#region Methods
		#region Decode
		
		/// <summary>
		/// With value 5 and decoded 5, nothing happens; with decoded 7, value becomes 7 and
		/// wasChanged fires.
		/// </summary>
		protected void Decode(IDataStream stream, int limit, ref int value, Action wasChanged)
		{
			int decoded;
			Decode(stream, limit, out decoded);
			if(decoded != value)
			{
				value = decoded;
				wasChanged.Fire();
			}
		}		
		
		#endregion
		#endregion
	}

	#endregion
}
