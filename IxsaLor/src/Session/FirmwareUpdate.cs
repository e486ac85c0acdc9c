/*
 * Describes a firmware update with a state and a Single progress, each also exposed as a Property,
 * started by a parameterless call that returns a status and an exception.
 */
using FrameworkExtensions;
using System;
using System.Threading.Tasks;

namespace IxsaLor.Session
{
    public enum FirmwareUpdateState
    {
        Idle = 0,
        /// <summary>
        /// Downloading through Completed number upward from Idle at 0, ending at 6.
        /// </summary>
        Downloading,
        Uploading,
        Verifying,
        Erasing,
        Writing,
        Completed
    }

    public interface IFirmwareUpdate
    {
        FirmwareUpdateState FirmwareUpdateState { get; }

        Single FirmwareUpdateProgress { get; }

        Property<FirmwareUpdateState> FirmwareUpdateStateProperty { get; }

        Property<Single> FirmwareUpdateProgressProperty { get; }

        Task<IFirmwareUpdateResult> UpdateFirmwareAsync();
    }

    public interface IFirmwareUpdateResult
    {
        TransactionStatus Status { get; }

        Exception Error { get; }
    }
}
