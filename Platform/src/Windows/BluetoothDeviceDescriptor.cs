// BluetoothDeviceDescriptor.cs

namespace Platform.Windows {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq.Expressions;
	using System.Threading;
	using FrameworkExtensions;
	using InTheHand.Net;
	using InTheHand.Net.Sockets;

	/// <summary>
	/// Wraps one discovered Bluetooth device and mirrors its name, address, authentication and
	/// connection flags into properties that report changes. The constructor copies the initial
	/// values from the given BluetoothDeviceInfo and adds the instance to a shared static list. A
	/// background loop, started by the static constructor, refreshes every listed instance about
	/// every RefreshRate. It copies only the values that differ, and each change goes through
	/// Property.Set. A BluetoothDevice is created lazily on first access to Device, and its
	/// connection-state changes are copied into ConnectionState. Dispose removes the instance from
	/// the list and disposes that device.
	/// </summary>
	public class BluetoothDeviceDescriptor : IDeviceDescriptor {
		public static bool IsLoggingPropertyChanges { get; set; }
		public static TimeSpan RefreshRate          { get; set; }

		private PropertyChangedEventHandler propertyChanged;

		private string              name;
		private BluetoothAddress    deviceAddress;
		private bool                isAuthenticated;
		private bool                isConnected;
		private ConnectionState     connectionState;

		private IDevice device;
		
		/// <summary>
		/// Starts at count zero and is never released in this class, so waiting on it only pauses
		/// the refresh loop for RefreshRate.
		/// </summary>
		private static SemaphoreSlim RefreshSemaphore  = new SemaphoreSlim(0);
		/// <summary>
		/// Instances the refresh loop updates; read and changed only while InstancesLock is held.
		/// </summary>
		private static List<BluetoothDeviceDescriptor> Instances = new List<BluetoothDeviceDescriptor>();
		private static object InstancesLock = new object();

		public DateTime FirstDiscovered { get; set; }
		public DateTime LastDiscovered  { get; set; }

		public string Name {
			get { return name; }
			// Details is passed along with Name because the Details text is built from the name.
			private set { Property.Set(ref name, value, OnPropertyChanged, NameProperty, DetailsProperty); }
		}

		public string Address { get {
			return DeviceAddress.ToString();
		} }
		public string SerialNumber { get {
			return null;
		} }

		internal BluetoothAddress DeviceAddress {
			get { return deviceAddress; }
			private set { Property.Set(ref deviceAddress, value, OnPropertyChanged, DeviceAddressProperty, DetailsProperty); }
		}
		
		public bool IsAuthenticated {
			get { return isAuthenticated; }
			private set { Property.Set(ref isAuthenticated, value, OnPropertyChanged, IsAuthenticatedProperty, DetailsProperty); }
		}

		public bool IsConnected {
			get { return isConnected; }
			private set { Property.Set(ref isConnected, value, OnPropertyChanged, IsConnectedProperty, DetailsProperty); }
		}

		public ConnectionState ConnectionState {
			get { return connectionState; }
			set { Property.Set(ref connectionState, value, OnPropertyChanged, ConnectionStateProperty); }
		}

		/// <summary>
		/// A name that is only the address is not counted as a name. For example, a name "AA:BB"
		/// with its colons removed becomes "AABB", which is then compared with the address text.
		/// </summary>
		internal bool HasName { get {
			if (Name == null)                           { return false; }
			if (DeviceAddress == null)                  { return false; }

			return Name.Replace(":", "") != DeviceAddress.ToString();
		} }

		public string Details { get {
			try {
				// Checks the field instead of Device, since reading Device would create a
				// BluetoothDevice just to describe this one.
				var state = device == null? (IsConnected? "Connected" : "Disconnected") : Device.ConnectionState.ToString();

				return "{0} @{1}, {2}, {3}, Class: {4}, Services: {5}".Using(
					HasName? "\"{0}\"".Using(Name) : "(Getting name...)",
					DeviceInfo.DeviceAddress,
					IsAuthenticated? "Authenticated" : "Unauthenticated",
					state,
					DeviceInfo.ClassOfDevice.ToString().SepInitialCaps(" "),
					DeviceInfo.ClassOfDevice.Service.ToString().SepInitialCaps(" "));

			} catch (Exception e) {
				// Reports the exception and returns a placeholder, so a bad read never breaks code
				// that displays Details.
				Diagnostics.Fail(e);
				return "[Error]";
			}
		} }

		internal bool IsNotified { get; set; }

		public IDevice Device {
			get {
				if (device == null) {
					// Created on first access and subscribed so that its connection-state changes
					// reach this descriptor.
					device = new BluetoothDevice(this);
					device.ConnectionStateProperty.HasChangedTo += OnConnectionStateChanged;
				}

				return device;
			}

			internal set {
				// Only clearing is expected; the old device's handler is removed first, after
				// asserting that it is disconnected.
				Diagnostics.Assert(value == null);

				if (device != null) {
					Diagnostics.Assert(device.ConnectionState == ConnectionState.Disconnected);
					device.ConnectionStateProperty.HasChangedTo -= OnConnectionStateChanged;
				}

				device = value;
			}
		}

		public override string ToString() { return Name; }

		static BluetoothDeviceDescriptor() {
			RefreshRate = TimeSpan.FromSeconds(2);
			// Runs once, on first use of the class, so one refresh thread serves all instances.
			Threads.Start("RefreshLoop", RefreshLoop);
		}

		public event PropertyChangedEventHandler PropertyChanged {
			add { propertyChanged += value; }
			remove { propertyChanged -= value; }
		}

		public BluetoothDeviceDescriptor(BluetoothDeviceInfo deviceInfo) {
			if (deviceInfo == null) { throw new ArgumentNullException("deviceInfo"); }
			
			// The fields below are assigned directly rather than through the setters, so
			// construction raises no change events.
			CreateProperties();

			DeviceInfo        = deviceInfo;
			name              = DeviceInfo.DeviceName;
			deviceAddress     = DeviceInfo.DeviceAddress;
			isAuthenticated   = DeviceInfo.Authenticated;
			isConnected       = DeviceInfo.Connected;

			lock (InstancesLock) {
				// From here the refresh loop includes this instance.
				Instances.Add(this);
			}
		}

		public void Dispose() {
			if (IsDisposed)                { return; }
			// The lock is taken because the refresh loop may be going through the list at the same
			// time.
			lock (InstancesLock) { if (Instances.Contains(this)) { Instances.Remove(this); } }
			// Disposes the device, then clears it through the setter, which also removes the
			// handler.
			if (device != null)            { Device.Dispose(); Device = null; }

			IsDisposed = true;
		}

		public bool IsSameDeviceAs(BluetoothDeviceInfo info) {
			return DeviceInfo.DeviceAddress.HasSameValueAs(info.DeviceAddress);
		}

		public BluetoothDeviceInfo DeviceInfo { get; private set; }

		private static void RefreshLoop() {
			while (true) {
				try {
					lock (InstancesLock) {
						// The lock is held for the whole pass, so constructors and Dispose wait
						// until it ends. An exception stops the rest of that pass until the next
						// cycle.
						foreach (var instance in Instances) { instance.RefreshMirroredProperties(); }
					}
				} catch (Exception e) {
					Diagnostics.Fail(e);
				}

				RefreshSemaphore.Wait(RefreshRate);
			}
		}

		private void RefreshMirroredProperties() {
			DeviceInfo.Refresh();

			// A new name is taken only if it is not just the address text, so a real name is never
			// overwritten by the address.
			if (Name                 != DeviceInfo.DeviceName && DeviceInfo.DeviceName.Replace(":", "") != DeviceAddress.ToString()) { Name                 = DeviceInfo.DeviceName; }
			if (DeviceAddress        != DeviceInfo.DeviceAddress) { DeviceAddress        = DeviceInfo.DeviceAddress; }
			if (IsAuthenticated      != DeviceInfo.Authenticated) { IsAuthenticated      = DeviceInfo.Authenticated; }
			if (IsConnected          != DeviceInfo.Connected)     { IsConnected          = DeviceInfo.Connected;     }
		}

		protected virtual void OnPropertyChanged(string propertyName) {
			propertyChanged.Fire(this, propertyName);
		}

		protected virtual void OnConnectionStateChanged(ConnectionState state) {
			ConnectionState = state;
			// Details is notified because its text includes the device's connection state.
			Property.Notify(OnPropertyChanged, DetailsProperty);
		}

		private bool IsDisposed { get; set; }

		// Monitorables.................................................................

		public Property<string>           NameProperty            { get; private set; }
		public Property<string>           DetailsProperty         { get; private set; }
		public Property<BluetoothAddress> DeviceAddressProperty   { get; private set; }
		public Property<bool>             IsAuthenticatedProperty { get; private set; }
		public Property<bool>             IsConnectedProperty     { get; private set; }
		public Property<ConnectionState>  ConnectionStateProperty { get; private set; }

		private void CreateProperties() {
			// The logging flag is read once here, so changing IsLoggingPropertyChanges later
			// affects only descriptors created afterwards.
			NameProperty            = Property.Capture(this, () => Name,            IsLoggingPropertyChanges);
			DetailsProperty         = Property.Capture(this, () => Details,         IsLoggingPropertyChanges);
			DeviceAddressProperty   = Property.Capture(this, () => DeviceAddress,   IsLoggingPropertyChanges);
			IsAuthenticatedProperty = Property.Capture(this, () => IsAuthenticated, IsLoggingPropertyChanges);
			IsConnectedProperty     = Property.Capture(this, () => IsConnected,     IsLoggingPropertyChanges);
			ConnectionStateProperty = Property.Capture(this, () => ConnectionState, IsLoggingPropertyChanges);
		}
	}
}
