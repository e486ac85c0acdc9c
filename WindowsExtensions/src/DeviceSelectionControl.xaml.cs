/*
 * Lists the devices a device manager reports, one row per device, and raises events when the
 * selection changes or a row is double-clicked. Discovery and disappearance notifications are
 * queued onto the control's dispatcher, in the order they arrive, before they touch the bound
 * collection. Each row wraps a descriptor, relays its property changes, and recolors its text from
 * the descriptor's connection state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FrameworkExtensions;

namespace WindowsExtensions {
    public partial class DeviceSelectionControl : UserControl {
        public event Action<IDeviceDescriptor> SelectionChanged;
        public event Action<IDeviceDescriptor> SelectionDoubleClicked;

        /// <summary>
        /// Row view model; Name and Details read straight from the descriptor, so Descriptor must
        /// be set before the row is bound.
        /// </summary>
        public class Selector : INotifyPropertyChanged {
            public event PropertyChangedEventHandler PropertyChanged;
            public IDeviceDescriptor Descriptor {
                get {
                    return descriptor;
                }
                set {
                    // Assigned once only; a null value would throw on the subscriptions below.
                    Diagnostics.Assert(descriptor == null);
                    descriptor = value;
                    descriptor.PropertyChanged               += OnDescriptorPropertyChanged;
                    descriptor.ConnectionStateProperty.HasChangedTo += OnConnectionStateChanged;
                }
            }
            public string Name {
                get {
                    return descriptor.Name;
                }
            }
            public string Details {
                get {
                    return descriptor.Details;
                }
            }
            public Brush Foreground {
                get {
                    return foreground;
                }
                set {
                    this.Property(ref foreground, value, OnPropertyChanged);
                }
            }
            private void OnConnectionStateChanged (ConnectionState state) {
                switch (state) {
                    case ConnectionState.Connected: Foreground = Brushes.Green; break;
                    case ConnectionState.Connecting:
                    case ConnectionState.Disconnecting: Foreground = Brushes.DarkOrange; break;
                    // Black covers every state other than the three named ones, and is also the
                    // color before any state change arrives.
                    default: Foreground = Brushes.Black; break;
                }
            }
            protected void OnPropertyChanged (string propertyName) {
                PropertyChanged.Fire(this, propertyName);
            }

            private void OnDescriptorPropertyChanged (object sender, PropertyChangedEventArgs args) {
                // Relays descriptor changes under the same property name, so bindings to Name and
                // Details refresh.
                OnPropertyChanged(args.PropertyName);
            }

            //+private
            private IDeviceDescriptor descriptor;
            private Brush foreground = Brushes.Black;
        }

        public IDeviceManager Manager {
            set {
                // Assignable once, with no getter. Devices the manager already lists are replayed
                // through OnDiscovered after the subscriptions are made.
                Diagnostics.Assert(manager == null && value != null);
                manager            = value;
                manager.DeviceDiscovered    += OnDiscovered;
                manager.DeviceDisappeared   += OnDisappeared;

                foreach (IDeviceDescriptor descriptor in manager.DiscoveredDevices) {
                    OnDiscovered(descriptor);
                }
            }
        }

        public IDeviceDescriptor Selected {
            get {
                if (list.SelectedValue == null) {
                    return null;
                } else {
                    // Returns the wrapped descriptor, or null when nothing is selected.
                    return (list.SelectedValue as Selector).Descriptor;
                }
            }
        }

        public DeviceSelectionControl () {
            InitializeComponent();
            selectors    =  new ObservableCollection<Selector>();
            list.ItemsSource = selectors;
        }

        private void OnDiscovered (IDeviceDescriptor descriptor) {
            // The row is built and subscribed on the calling thread. Only the collection change
            // waits for the dispatcher, because the list's ItemsSource is this collection.
            Selector selector = new Selector { Descriptor = descriptor };
            this.InvokeAsync(() => {
                selectors.Add(selector);
            });
        }

        private void OnDisappeared (IDeviceDescriptor descriptor) {
            // Searched on the dispatcher too, after any add queued before it; only the first match
            // is removed.
            this.InvokeAsync(() => {
                foreach (Selector selector in selectors) {
                    if (selector.Descriptor == descriptor) {
                        selectors.Remove(selector);
                        break;
                    }
                }
            });
        }

        private void ListSelectionChanged (object sender, SelectionChangedEventArgs e) {
            // Selected is null when the selection has been cleared, so handlers receive null then.
            SelectionChanged.Fire(Selected);
        }

        private void OnDeviceMouseDoubleClick (object sender, MouseButtonEventArgs e) {
            Label label = sender as Label;
            // The descriptor comes from the Label's Tag; a Tag that is not a descriptor arrives as
            // null.
            SelectionDoubleClicked.Fire(label.Tag as IDeviceDescriptor);
        }

        //+private
        private ObservableCollection<Selector> selectors;
        private IDeviceManager manager;
    }
}
