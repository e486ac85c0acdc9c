/*
 * A WPF user control for choosing a serial port, baud rate and handshake. The constructor fills
 * the baud list with the integer values of SerialBaudRate and the flow list with Handshake names.
 * Outside the designer, it also starts a loop that reads the port names every two seconds and
 * passes any changed list to UpdatePorts. Port, Baud and Handshake read the current selections.
 * Changing the port or baud selection raises Changed, and a double click on the port list raises
 * DoubleClicked.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FrameworkExtensions;

#endregion

namespace WindowsExtensions
{
	public partial class SerialConnectionControl : UserControl
	{
		#region Constructors

		public SerialConnectionControl ()
		{
			this.InitializeComponent ();

			foreach (SerialBaudRate baud in Enum.GetValues (typeof (SerialBaudRate)))
			{
				this.bauds.Items.Add ((Int32)baud);
			}

			foreach (string handshake in Enum.GetNames (typeof (Handshake)))
			{
				this.flows.Items.Add (handshake);
			}

			this.ports.SelectedIndex = 0;
			this.flows.SelectedIndex = 0;

			// Items are stored as Int32, so the default is selected by its integer value, not by
			// the enum.
			this.bauds.SelectedValue = (Int32)SerialBaudRate.Baud115200;
			this.bauds.ScrollIntoView (this.bauds.SelectedValue);

			if (!DesignerProperties.GetIsInDesignMode (this))
			{
				Threads.Start ("PortWatcher", () =>
				{
					String[] names = null;

					while (true)
					{
						var sortedNames = SerialPort.GetPortNames ().ToList ().OrderBy(each => each.ExtractNumber(0));
						var newNames = sortedNames.ToArray ();

						// The port list is rebuilt only when the sorted names differ from the last
						// list seen, not on every poll.
						if (!names.HaveSameValue (newNames, false))
						{
							names = newNames;

							this.Invoke (this.UpdatePorts, names);
						}

						Thread.Sleep (2000);
					}
				});
			}
		}

		#endregion

		#region Events

		public event Action Changed;
		public event Action DoubleClicked;

		#endregion

		#region Properties

		public String Port
		{
			get
			{
				return (String)this.ports.SelectedItem;
			}
		}

		public SerialBaudRate Baud
		{
			get
			{
				if (this.bauds.SelectedValue != null)
					return (SerialBaudRate)this.bauds.SelectedValue;

				return SerialBaudRate.Baud115200;
			}
		}

		public Handshake Handshake
		{
			get
			{
				return (Handshake)Enum.Parse (typeof (Handshake), (String)this.flows.SelectedValue);
			}
		}

		#endregion

		#region Methods

		void UpdatePorts (string [] names)
		{
			// The previous selection is put back after refilling, so a port that is still listed
			// stays selected.
			var selectedValue = this.ports.SelectedValue;

			this.ports.Items.Clear ();

			foreach (var name in names)
			{
				this.ports.Items.Add (name);
			}

			this.ports.SelectedValue = selectedValue;
		}

		#endregion

		#region Event Handlers

		private void OnPortsSelectionChanged (object sender, SelectionChangedEventArgs e)
		{
			this.Changed.Fire ();
		}

		private void OnBaudsSelectionChanged (object sender, SelectionChangedEventArgs e)
		{
			this.Changed.Fire ();
		}

		private void OnPortsMouseDoubleClick (object sender, MouseButtonEventArgs e)
		{
			this.DoubleClicked.Fire ();
		}

		#endregion
	}
}
