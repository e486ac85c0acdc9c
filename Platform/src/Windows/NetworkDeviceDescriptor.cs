/*
 * Describes one TCP endpoint in device lists. It creates a NetworkDevice for the given host and
 * port and passes that device's name, details, address and connection state through, while
 * SerialNumber always returns null.
 */
using System.ComponentModel;
using FrameworkExtensions;

namespace Platform.Windows
{
    public class NetworkDeviceDescriptor : IDeviceDescriptor
    {
        /// <summary>
        /// Each descriptor owns a new device, so two descriptors for the same endpoint have
        /// separate connections.
        /// </summary>
        public NetworkDeviceDescriptor(string hostName, int port)
        {
            Device = new NetworkDevice(hostName, port);
            ConnectionStateProperty = Device.ConnectionStateProperty;
        }

        public IDevice Device { get; private set; }

        public ConnectionState ConnectionState
        {
            get { return Device.ConnectionState; }
        }

        /// <summary>
        /// The device's own property, so subscribers follow the device's connection state.
        /// </summary>
        public Property<ConnectionState> ConnectionStateProperty { get; private set; }

        public string Name
        {
            get { return Device.Name; }
        }

        public string Details
        {
            get { return Device.Details; }
        }

        public string Address
        {
            get { return Device.Address; }
        }

        public string SerialNumber
        {
            get { return null; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged.Fire(this, propertyName);
        }
    }
}
