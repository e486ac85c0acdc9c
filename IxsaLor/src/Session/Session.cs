/*
 * Declares the session contract and its disconnect and connection-error codes. A session exposes
 * its state and status flags both directly and as Property values, reads product properties by
 * name, and hands out the console, transfer, firmware, signal, shared-variable and button parts.
 */
using FrameworkExtensions;
using System;
using System.ComponentModel;

namespace IxsaLor.Session
{
    public interface ISession : IDisposableEx, INotifyPropertyChanged
    {
        Boolean IsActive { get; set; }

        SessionState SessionState { get; }

        Property<SessionState> SessionStateProperty { get; }

        UInt64 ProductStatusFlags { get; }

        Property<UInt64> ProductStatusFlagsProperty { get; }

        ProductCode Product { get; }

        String GetProductProperty(ProductPropertyName propertyName);

        IConsole Console { get; }

        IDataTransfer DataTransfer { get; }

        IFirmwareUpdate FirmwareUpdate { get; }

        ISignalSource SignalSource { get; }

        ISharedVariableSource SharedVariableSource { get; }

        IButtonSource ButtonSource { get; }

        //Events
        event Action<DisconnectReason> Disconnecting;

        /// <summary>
        /// This is write-only: a caller assigns a function that maps a ConnectionError to Ignore or
        /// Disconnect, and cannot read it back.
        /// </summary>
        Func<ConnectionError, ConnectionErrorResponse> ConnectionErrorHandler { set; }

        //Actions
        void Detach();

        void PowerOff();

        void Work();
    }

    public enum DisconnectReason
    {
        CommunicationsError,
        InternalError,
        ModeSwitch
    }

    public enum ConnectionErrorResponse
    {
        Ignore,
        Disconnect
    }
}
