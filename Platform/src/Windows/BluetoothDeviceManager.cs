/*
 * Keeps a live list of nearby Bluetooth devices in a single shared manager, using two background
 * threads that work on one descriptor list guarded by one lock. The discovery thread waits until
 * IsDiscovering is set, looks for a radio and creates a component. It then starts asynchronous
 * scans again and again, and their progress and completion callbacks feed AddDevice. The update
 * thread announces descriptors once they have a name or have waited past ShowNoNameAfter, keeps
 * connected ones fresh and purges disconnected ones older than AbandonAfter. Two semaphores let
 * IsDiscovering changes, scan completion and Dispose wake the threads before their delays run out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using FrameworkExtensions;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.Threading;

namespace Platform.Windows
{
	public class BluetoothDeviceManager : IDeviceManager, ILogSource, IProblemSource, INotifyPropertyChanged
	{
		private bool isDiscovering = false;
		/// <summary>
		/// The instance is built when the type is first used, and its constructor starts both
		/// threads, so touching Instance is enough to start the background work.
		/// </summary>
		private static BluetoothDeviceManager instance = new BluetoothDeviceManager();

		public event Action<IDeviceDescriptor> DeviceDiscovered;
		public event Action<IDeviceDescriptor> DeviceDisappeared;

		public event Action<string> LogMessage;

		public event Action<IProblem> Problems;

		public event PropertyChangedEventHandler PropertyChanged;

		private List<DeviceClass> ClassesToInclude = new List<DeviceClass>();
		private List<BluetoothDeviceDescriptor> descriptors = new List<BluetoothDeviceDescriptor>();
		private object descriptorsLock = new object();
		/// <summary>
		/// Both start at zero, so Wait only returns early after a Release and otherwise times out
		/// after the given delay; extra releases add up and make the next waits return at once.
		/// </summary>
		private SemaphoreSlim discoverSemaphore = new SemaphoreSlim(0);
		private SemaphoreSlim updateSemaphore = new SemaphoreSlim(0);

		/// <summary>
		/// The delays are set before the threads start because both thread loops read them on every
		/// pass.
		/// </summary>
		private BluetoothDeviceManager()
		{
			CreateProperties();
			DiscoverDelay = TimeSpan.FromSeconds(1);
			FailureDelay = TimeSpan.FromSeconds(5);
			UpdateDelay = TimeSpan.FromSeconds(5);
			AbandonAfter = TimeSpan.FromSeconds(60);
			ShowNoNameAfter = TimeSpan.FromSeconds(120);
			Threads.Start("DiscoverDevices", DiscoverDevicesThread);
			Threads.Start("UpdateDevices", UpdateDevicesThread);
		}

		/// <summary>
		/// Runs under the lock so neither thread can change the list while descriptors are
		/// disposed; no DeviceDisappeared events are raised here, and the explicit releases wake
		/// both threads so they see IsDisposed and leave their loops.
		/// </summary>
		public void Dispose()
		{
			lock (descriptorsLock)
			{
				if (!IsDisposed)
				{
					IsDisposed = true;
					IsDiscovering = false;
					foreach (var descriptor in descriptors)
					{
						descriptor.Dispose();
					}
					descriptors.Clear();
					discoverSemaphore.Release(); // release so can terminate
					updateSemaphore.Release(); // release so can terminate
				}
			}
		}

		public static BluetoothDeviceManager Instance { get { return instance; } }

		public bool IsSupported { get { return true; } }
		public bool IsEnabled { get { return true; } }

		public bool IsDiscovering
		{
			get { return isDiscovering; }
			set { this.Set(ref isDiscovering, value, OnIsDiscoveringChanged, OnPropertyChanged, IsDiscoveringProperty); }
		}

		public bool IsLogging { get; set; }

		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it freely; it also holds
		/// unnamed descriptors that have not been announced yet.
		/// </summary>
		public IDeviceDescriptor[] DiscoveredDevices
		{
			get
			{
				lock (descriptorsLock) { return descriptors.ToArray(); }
			}
		}

		public TimeSpan DiscoverDelay { get; set; } // typical interval just 1 second
		public TimeSpan FailureDelay { get; set; } // because bluetooth has failed
		public TimeSpan UpdateDelay { get; set; }
		public TimeSpan AbandonAfter { get; set; } // typical interval is 60 seconds
		public TimeSpan ShowNoNameAfter { get; set; } // typical interval is 120 seconds if only a UUID

		/// <summary>
		/// Replaces the whole filter; calling with no classes leaves it empty, which AddDevice
		/// treats as accepting every device. The filter only affects devices added later, and only
		/// Uncategorized can be converted.
		/// </summary>
		public void DiscoverOnly(params BluetoothDeviceClass[] classes)
		{
			// AddDevice reads the filter under this lock.
			lock (descriptorsLock)
			{
				ClassesToInclude.Clear();
				foreach (var entry in classes)
				{
					ClassesToInclude.Add(ToDeviceClass(entry));
				}
			}
		}

		/// <summary>
		/// A device already in the list just has LastDiscovered refreshed, even if it no longer
		/// matches the filter. A new one that passes the filter is stored; it is announced at once
		/// if named, otherwise it is left for the update thread.
		/// </summary>
		private void AddDevice(BluetoothDeviceInfo info)
		{
			lock (descriptorsLock)
			{
				if (IsDisposed) return;
				var now = DateTime.UtcNow;
				foreach (var entry in descriptors)
				{
					if (entry.IsSameDeviceAs(info))
					{
						entry.LastDiscovered = now;
						return;
					}
				}
				if (ClassesToInclude.IsNullOrEmpty() || ClassesToInclude.Contains(info.ClassOfDevice.Device))
				{
					var descriptor = new BluetoothDeviceDescriptor(info) { FirstDiscovered = now, LastDiscovered = now };
					descriptors.Add(descriptor);
					if (descriptor.HasName)
					{
						OnDiscovered(descriptor);
					}
					else OnLog("Delaying {0} because no name yet".Using(descriptor.Name));
				}
			}
		}

		private void DiscoverDevicesThread()
		{
			// Both locals are captured by the component's event handlers, so the scan state is
			// shared between this thread and whatever thread raises those events.
			bool discoveryInProgress = false;
			DateTime startTime = DateTime.MinValue; // indicating no start time
			while (!IsDisposed)
			{
				if (!IsDiscovering)
				{
					OnLog("Waiting for enabled");
					discoverSemaphore.Wait(DiscoverDelay);
					continue;
				}
				OnLog("Starting search for radios");
				BluetoothComponent component = null;
				// Retries every FailureDelay until a component is created; each pass with no radio
				// announces every known descriptor as gone and empties the list.
				while (IsDiscovering)
				{
					OnLog("Radio check");
					if (BluetoothRadio.IsSupported && BluetoothRadio.AllRadios.Length > 0)
					{
						try
						{
							component = new BluetoothComponent();
							OnLog("Created component");
						}
						catch (Exception e)
						{
							OnLog("Could not create bluetooth component object. {0}".Using(e));
							discoverSemaphore.Wait(FailureDelay);
							continue;
						}
						break;
					}
					OnLog("No radios found");
					lock (descriptorsLock)
					{
						foreach (var descriptor in descriptors.ToArray())
						{
							OnDisappeared(descriptor);
							descriptors.Remove(descriptor);
							descriptor.Dispose();
						}
					}
					discoverSemaphore.Wait(FailureDelay);
				}
				// Still null when discovery was switched off before any radio was found.
				if (component == null) continue;
				// Clearing the flag and releasing both semaphores lets the next scan start without
				// waiting out DiscoverDelay, and lets the update thread pick up newly resolved
				// names right away.
				component.DiscoverDevicesComplete += (object s, DiscoverDevicesEventArgs e) =>
				{
					try
					{
						OnLog("Discovery completed after {0} seconds".Using((DateTime.UtcNow - startTime).TotalSeconds));
						var devices = e.Devices.ToArray();
						foreach (var info in devices)
						{
							AddDevice(info);
						}
						discoveryInProgress = false;
						discoverSemaphore.Release();
						updateSemaphore.Release(); // update right away, so names are correct
					}
					catch (Exception problem)
					{
						OnProblem(problem);
						Diagnostics.Fail(problem);
					}
				};
				component.DiscoverDevicesProgress += (object s, DiscoverDevicesEventArgs e) =>
				{
					try
					{
						var devices = e.Devices.ToArray();
						foreach (var info in devices)
						{
							AddDevice(info);
						}
					}
					catch (Exception problem)
					{
						OnProblem(problem);
						Diagnostics.Fail(problem);
					}
				};
				component.Disposed += (object s, EventArgs e) =>
				{
					OnLog("Component was disposed");
				};
			    OnLog("Starting search for devices");
				// Polls every DiscoverDelay and starts a scan only when none is outstanding, so at
				// most one scan runs per component.
				while (IsDiscovering)
				{
					if (BluetoothRadio.AllRadios.Length == 0)
					{
						OnLog("Radio has been removed");
						component.Dispose();
						component = null; // because device has been removed
						discoveryInProgress = false; // its scan may never complete
						break;
					}
					if (!discoveryInProgress)
					{
						discoveryInProgress = true;
						try
						{
							OnLog("Discovering");
							startTime = DateTime.UtcNow;
							component.DiscoverDevicesAsync(10, true, false, true, true, null);
						}
						catch (Exception problem)
						{
							// there are no apparent events raised when this throws
							// hence no real way to let the user know there was a problem
							// but we can let developers know, and try again next pass
							discoveryInProgress = false;
							Diagnostics.Fail(problem);
						}
					}
					discoverSemaphore.Wait(DiscoverDelay);
				}
				// Discovery was switched off, or the manager disposed: the component goes with its
				// handlers, and its scan is not waited for.
				if (component != null)
				{
					component.Dispose();
					discoveryInProgress = false;
				}
			}
		}

		/// <summary>
		/// Each pass holds the lock for the whole walk, so AddDevice and the discovery thread wait
		/// until it finishes.
		/// </summary>
		private void UpdateDevicesThread()
		{
			while (!IsDisposed)
			{
				lock (descriptorsLock)
				{
					if (IsDisposed) break;
					OnLog("Updating");
					var now = DateTime.UtcNow;
					var toBePurged = new List<BluetoothDeviceDescriptor>();
					foreach (var descriptor in descriptors)
					{
						if (!descriptor.IsNotified)
						{
							// For example, with ShowNoNameAfter at 120 seconds, a device first
							// seen unnamed at 0 s is announced on the first pass after 120 s.
							if (descriptor.HasName || (DateTime.UtcNow - descriptor.FirstDiscovered > ShowNoNameAfter))
							{
								if (descriptor.HasName) OnLog("Got the name of {0}".Using(descriptor.Name));
								else OnLog("Showing no name after timeout {0}".Using(descriptor.Name));
								OnDiscovered(descriptor);
							}
						}
						var age = now - descriptor.LastDiscovered;
						var isDisconnected = descriptor.ConnectionState == FrameworkExtensions.ConnectionState.Disconnected;
						OnLog("{0} Age={1} Disc={2}".Using(descriptor.Name, age.TotalSeconds, isDisconnected));
						// A disconnected descriptor last seen 65 seconds ago is purged when
						// AbandonAfter is 60 seconds; a connected one has LastDiscovered reset to
						// now, so it never ages out while connected.
						if (isDisconnected)
						{
							if (age > AbandonAfter)
							{
								toBePurged.Add(descriptor);
							}
						}
						else descriptor.LastDiscovered = now;
					}
					// Removal happens after the walk because changing the list inside its foreach
					// would break the enumeration.
					foreach (var descriptor in toBePurged)
					{
						OnDisappeared(descriptor);
						descriptors.Remove(descriptor);
						descriptor.Dispose();
					}
				}
				updateSemaphore.Wait(UpdateDelay);
			}
		}

		private void OnIsDiscoveringChanged()
		{
			discoverSemaphore.Release();
			updateSemaphore.Release();
		}

		/// <summary>
		/// IsNotified pairs this with OnDisappeared, so subscribers only get a disappearance for a
		/// device they were told about, and never get two discoveries in a row.
		/// </summary>
		private void OnDiscovered(BluetoothDeviceDescriptor descriptor)
		{
			Diagnostics.Assert(!descriptor.IsNotified);
			DeviceDiscovered.Fire<IDeviceDescriptor>(descriptor);
			descriptor.IsNotified = true;
		}

		private void OnDisappeared(BluetoothDeviceDescriptor descriptor)
		{
			if (descriptor.IsNotified)
			{
				DeviceDisappeared.Fire<IDeviceDescriptor>(descriptor);
				descriptor.IsNotified = false;
			}
		}

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged.Fire(this, propertyName);
		}

		/// <summary>
		/// Messages are built by callers even when logging is off; only firing the event is
		/// skipped.
		/// </summary>
		private void OnLog(string message)
		{
			if (IsLogging) LogMessage.Fire(message);
		}

		private void OnProblem(Exception e)
		{
			Problems.Fire(e.ToProblem());
		}

		private DeviceClass ToDeviceClass(BluetoothDeviceClass @class)
		{
			switch (@class)
			{
				case BluetoothDeviceClass.Uncategorized: return DeviceClass.Uncategorized;
				default: throw new NotSupportedException("Bluetooth device class is not supported");
			}
		}

		public Property<bool> IsDiscoveringProperty { get; private set; }

		private void CreateProperties()
		{
			// Must run before IsDiscovering is first set, since the setter passes this property to
			// Set.
			IsDiscoveringProperty = this.Capture(() => IsDiscovering, IsLoggingPropertyChanges);
		}

		private bool IsDisposed { get; set; }

		public static bool IsLoggingPropertyChanges { get; set; }
	}
}
