/*
 * Interfaces for devices that are found, connected and talked to. IDevice joins a device's
 * descriptive strings, its connection contract and observable disposal. IStreamDevice adds sending
 * bytes and pushes byte lists to its observers. IDeviceManager reports IDeviceDescriptor objects
 * as devices are discovered or disappear, and each descriptor gives its IDevice and connection
 * state. The GATT interfaces describe services and characteristics, whose reads and writes are
 * bounded by a timeout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace FrameworkExtensions
{
	/// <summary>
	/// Devices set Connecting, Connected, Disconnecting and Disconnected; channels read the same
	/// states as Opening, Open, Closing and Closed.
	/// </summary>
	public enum ConnectionState
	{
		/// <summary>
		/// Zero, so an unset ConnectionState reads as Disconnected and also as Closed.
		/// </summary>
		Disconnected = 0,
		Connecting,
		Connected,
		Disconnecting,
		Aborted,
		Error,

		/// <summary>
		/// These reuse the values of the device states, so Open equals Connected and a switch may
		/// list only one of the two names; Aborted and Error have no channel name.
		/// </summary>
		Closed = Disconnected,
		Opening = Connecting,
		Open = Connected,
		Closing = Disconnecting
	}

	public enum ConnectionError
	{
		Unknown,
		Connection,
		Authentication,
		Read,
		Write,
		Dispose,
		UserDisconnect,
		DeviceDisconnected
	}

	public interface IConnectionResult
	{
		bool Success { get; }
		bool IsRetryPossible { get; }
		IProblem Problem { get; }
	}

	public interface IConnectable
	{
		ConnectionState ConnectionState { get; }
		/// <summary>
		/// The same state as a Property, whose HasChangedTo and BindTo let other code follow each
		/// change.
		/// </summary>
		Property<ConnectionState> ConnectionStateProperty { get; }
		event Action<ConnectionError> ConnectionErrors;
		Task<IConnectionResult> ConnectAsync();
		Task<IConnectionResult> DisconnectAsync();
	}

	public interface IDeviceInfo
	{
		string Name { get; }
		string Details { get; }
		string Address { get; }
		string SerialNumber { get; }
	}

	public interface IDevice : IDeviceInfo, IConnectable, IDisposableEx
	{
	}

	public interface IStreamDevice : IDevice, IObservable<IList<byte>>
	{
		event Action<IList<byte>> SendSpy;
		Task<bool> SendAsync(IList<byte> bytes);
	}

	public interface IDeviceDescriptor : IDeviceInfo, INotifyPropertyChanged
	{
		IDevice Device { get; }
		ConnectionState ConnectionState { get; }
		Property<ConnectionState> ConnectionStateProperty { get; }
	}

	public interface IDeviceManager
	{
		event Action<IDeviceDescriptor> DeviceDiscovered;
		event Action<IDeviceDescriptor> DeviceDisappeared;
		bool IsSupported { get; }
		bool IsEnabled { get; }
		bool IsDiscovering { get; set; }
		IDeviceDescriptor[] DiscoveredDevices { get; }
	}

	/// <summary>
	/// Marks a device that simulates a product.
	/// </summary>
	public interface IDeviceSimulator
	{
	}

	public interface IGattDevice : IConnectable, IDisposable
	{
		int MaximumCharacteristicLength { get; }
		IGattService FindOrCreateService(string name, Guid id);
		IGattCharacteristic FindOrCreateCharacteristic(string name, Guid id, IGattService service, bool isNotifying, bool isIndicating);
	}

	public interface IGattService
	{
		Property<bool> IsOperationalProperty { get; }
	}

	public interface IGattCharacteristic
	{
		event Action<byte[]> Received;
		bool Set(byte[] value, TimeSpan timeout);
		bool Get(out byte[] value, TimeSpan timeout);
	}
}
