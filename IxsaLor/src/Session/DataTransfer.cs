/*
 * Declares buffer and storage selectors, a transfer interface and its result. Overloads address a
 * device buffer by offset, send a SignalRecording, or address product storage; all return an
 * IDataTransferResult carrying a TransactionStatus, an exception, and data and info byte lists.
 */
using FrameworkExtensions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxsaLor.Session
{
    public enum DataTransferBuffer
    {
        Accumulator = 0,
        ApplicationStorage = 1,
        FirmwareImage = 2,
        Flash = 3,
        Memory = 4,
        Recording = 5,
        TroubleLog = 6,
        Cadence = 7,
        TestPattern = 8
    }

    public enum ProductStorageType
    {
        ApplicationSettings = 0
    }

    public interface IDataTransfer
    {
        /// <summary>
        /// start, count and pitch default to 0 when omitted, and progress arrives as a float
        /// through progressCallback.
        /// </summary>
        Task<IDataTransferResult> GetAsync(DataTransferBuffer buffer, Action<float> progressCallback, CancellationToken cancellationToken, uint start = 0, uint count = 0, ushort pitch = 0);

        Task<IDataTransferResult> SetAsync(DataTransferBuffer buffer, Action<float> progressCallback, CancellationToken cancellationToken, uint start, IList<byte> data);

        Task<IDataTransferResult> SetAsync(SignalRecording recording, Action<float> progressCallback, CancellationToken cancellationToken);

        /// <summary>
        /// This storage read takes no progress callback or cancellation token, unlike every other
        /// overload.
        /// </summary>
        Task<IDataTransferResult> GetAsync(ProductStorageType type);

        Task<IDataTransferResult> SetAsync(ProductStorageType type, Action<float> progress, CancellationToken cancellation, IList<byte> data);
    }

    public interface IDataTransferResult
    {
        TransactionStatus Status { get; }

        Exception Error { get; }

        IList<byte> Data { get; }

        IList<byte> Info { get; }
    }
}
