/*
 * Stands for a simulated device that is only built by the factory on the first read of Device,
 * showing the constructor's name until then. After creation, the descriptor's connection state is
 * bound to the device's, and Name, Details and Address read through to it. When the device's
 * IsDisposedProperty changes, the cached instance is dropped so a later read builds a new one.
 */
using System;
using FrameworkExtensions;
using System.ComponentModel;
using System.Linq.Expressions;

namespace IxsaLor
{
    public class SimulatedDeviceDescriptor : IDeviceDescriptor, IDeviceInfo, INotifyPropertyChanged
    {
        public SimulatedDeviceDescriptor(string name, Func<IDevice> createInstance)
        {
            ExceptionExtensions.ThrowIfArgNull(name, "name");
            ExceptionExtensions.ThrowIfArgNull(createInstance, "factory");

            this.name = name;
            this.createInstance = createInstance;

            // Created here so it already exists when the Device getter binds it and the
            // ConnectionState setter passes it to Property.Set.
            ConnectionStateProperty = Property.Capture(this, () => ConnectionState);
        }

        string name;
        Func<IDevice> createInstance;

        IDevice device;

        public IDevice Device
        {
            get
            {
                if (device == null)
                {
                    device = createInstance();
                    // Clearing the field makes the next Device read call the factory again, and
                    // Name falls back to the constructor name.
                    device.IsDisposedProperty.HasChanged += () => { device = null; };

                    ConnectionStateProperty.BindTo(device.ConnectionStateProperty);

                    // These values now come from the device rather than the defaults, so listeners
                    // are told to re-read them.
                    OnPropertyChanged(Property.CaptureName(() => Name));
                    OnPropertyChanged(Property.CaptureName(() => Details));
                    OnPropertyChanged(Property.CaptureName(() => Address));
                    OnPropertyChanged(Property.CaptureName(() => SerialNumber));
                }
                return device;
            }
        }

        public ConnectionState ConnectionState
        {
            get
            {
                return connectionState;
            }
            set
            {
                Property.Set(ref connectionState, value, OnPropertyChanged, ConnectionStateProperty);
            }
        }
        ConnectionState connectionState;

        public Property<ConnectionState> ConnectionStateProperty { get; private set; }

        public string Name
        {
            get
            {
                if (device != null)
                    return device.Name;

                return name;
            }
        }

        public string Details
        {
            get
            {
                if (device != null)
                    return device.Details;

                return string.Empty;
            }
        }

        public string Address
        {
            get
            {
                if (device != null)
                    return device.Address;

                return string.Empty;
            }
        }

        /// <summary>
        /// Stays null even after a device exists, unlike the other read-through properties.
        /// </summary>
        public string SerialNumber => null;

        public override string ToString()
        {
            return Name;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged.Fire(this, propertyName);
        }
    }
}
