using FrameworkExtensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxsaLor.Session
{
    /// <summary>
    /// The session's data transfers and firmware update. A transfer starts with a start request,
    /// which the product answers with the length it will move. A download then comes as chunks
    /// until an empty one; an upload goes out a chunk for each ready the product sends, then an
    /// empty chunk, and the product's complete message ends it. One transfer runs at a time.
    /// </summary>
    partial class Session : IDataTransfer, IFirmwareUpdate
    {
        #region Data transfer
        public Task<IDataTransferResult> GetAsync(DataTransferBuffer buffer, Action<float> progressCallback, CancellationToken cancellationToken, uint start = 0, uint count = 0, ushort pitch = 0)
        {
            var request = new DataTransferStartRequestMessage { TransferBuffer = ToCode(buffer), Start = start, Count = count, Pitch = pitch };
            return TransferAsync(request, null, progressCallback, cancellationToken);
        }

        public Task<IDataTransferResult> SetAsync(DataTransferBuffer buffer, Action<float> progressCallback, CancellationToken cancellationToken, uint start, IList<byte> data)
        {
            // Metered: the product asks for each chunk with a ready.
            var request = new DataTransferStartRequestMessage { TransferBuffer = ToCode(buffer), IsUpload = true, IsMetered = true, Start = start, Count = (UInt32)data.Count };
            return TransferAsync(request, data, progressCallback, cancellationToken);
        }

        /// <summary>
        /// Sends the recording's information, which readies the product to load a recording, then
        /// uploads its samples.
        /// </summary>
        public async Task<IDataTransferResult> SetAsync(SignalRecording recording, Action<float> progressCallback, CancellationToken cancellationToken)
        {
            var information = new SignalRecordInformationMessage
            {
                Period = (UInt16)recording.Period,
                SignalIds = recording.GetSignalIds(),
                StartTime = recording.StartTimeUtc,
                SampleCount = (UInt32)recording.Samples
            };

            if (!await SendAsync(information).ConfigureAwait(false))
                return new DataTransferResult { Status = TransactionStatus.Failed, Error = new Exception("The recording information was not sent") };

            return await SetAsync(DataTransferBuffer.Recording, progressCallback, cancellationToken, 0, recording.ToRaw()).ConfigureAwait(false);
        }

        public Task<IDataTransferResult> GetAsync(ProductStorageType type)
        {
            return GetAsync(ToBuffer(type), null, CancellationToken.None);
        }

        public Task<IDataTransferResult> SetAsync(ProductStorageType type, Action<float> progress, CancellationToken cancellation, IList<byte> data)
        {
            return SetAsync(ToBuffer(type), progress, cancellation, 0, data);
        }

        /// <summary>
        /// Runs one transfer, an upload when there is data to send. A transfer that the product
        /// accepted and that does not complete is aborted, so the product is free for the next.
        /// </summary>
        private async Task<IDataTransferResult> TransferAsync(DataTransferStartRequestMessage request, IList<Byte> upload, Action<float> progressCallback, CancellationToken cancellationToken)
        {
            var result = new DataTransferResult();
            var exchange = new Exchange();
            var isAccepted = false;

            try
            {
                await transferLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                result.Status = TransactionStatus.Cancelled;
                return result;
            }

            try
            {
                request.TransferId = ++transferId;
                transfer = exchange;

                if (!await SendAsync(request).ConfigureAwait(false))
                    throw new Exception("The transfer request was not sent");

                // Messages left from an aborted transfer come before this answer, and are skipped.
                var response = await exchange.ExpectAsync<DataTransferStartResponseMessage>(request.ResponseTimeout, cancellationToken, answer => answer.TransferId == request.TransferId).ConfigureAwait(false);
                if (response.IsNotReadyToTransfer)
                    throw new Exception("The product is not ready to transfer");

                isAccepted = true;
                if (upload == null)
                    result.Data = await DownloadAsync(exchange, request.ResponseTimeout, response.Length, progressCallback, cancellationToken).ConfigureAwait(false);
                else
                    result.Info = await UploadAsync(exchange, request.ResponseTimeout, upload, progressCallback, cancellationToken).ConfigureAwait(false);
                isAccepted = false;

                result.Status = TransactionStatus.Completed;
            }
            catch (Exception e)
            {
                result.Status = StatusOf(e);
                result.Error = e;
            }
            finally
            {
                transfer = null;
            }

            try
            {
                // A start request for no buffer aborts the product's transfer.
                if (isAccepted)
                    await SendAsync(new DataTransferStartRequestMessage { TransferId = request.TransferId }).ConfigureAwait(false);
            }
            finally
            {
                transferLock.Release();
            }

            return result;
        }

        private static async Task<IList<Byte>> DownloadAsync(Exchange exchange, TimeSpan timeout, int length, Action<float> progressCallback, CancellationToken cancellationToken)
        {
            var data = new List<Byte>();
            while (true)
            {
                var chunk = await exchange.ExpectAsync<DataTransferChunkMessage>(timeout, cancellationToken).ConfigureAwait(false);
                if (chunk.Chunk.IsNullOrEmpty())
                    return data;

                data.AddRange(chunk.Chunk);
                progressCallback.Fire(Fraction(data.Count, length));
            }
        }

        /// <returns>What the product returned on completion.</returns>
        private async Task<IList<Byte>> UploadAsync(Exchange exchange, TimeSpan timeout, IList<Byte> data, Action<float> progressCallback, CancellationToken cancellationToken)
        {
            for (int sent = 0; ; sent += ChunkSize)
            {
                await exchange.ExpectAsync<DataTransferReadyMessage>(timeout, cancellationToken).ConfigureAwait(false);

                // The empty chunk that ends the upload waits for its ready too.
                var chunk = data.Slice(sent, ChunkSize);
                if (!await SendAsync(new DataTransferChunkMessage { Chunk = chunk }).ConfigureAwait(false))
                    throw new Exception("A chunk was not sent");

                if (chunk.Count == 0)
                    break;

                progressCallback.Fire(Fraction(sent + chunk.Count, data.Count));
            }

            var complete = await exchange.ExpectAsync<DataTransferCompleteMessage>(timeout, cancellationToken).ConfigureAwait(false);
            return complete.BufferInfo;
        }

        /// <summary>
        /// The part done of the length the product gave, which need not be the length it moves.
        /// </summary>
        private static float Fraction(int done, int length)
        {
            return length > 0 ? Math.Min(1f, (float)done / length) : 1f;
        }

        private void OnTransferMessage(Message message)
        {
            var exchange = transfer;
            if (exchange != null)
                exchange.Add(message);
        }

        /// <summary>
        /// The session's buffers and the product's buffer codes share their names, not their
        /// numbers.
        /// </summary>
        private static DataTransferBufferCode ToCode(DataTransferBuffer buffer)
        {
            return (DataTransferBufferCode)Enum.Parse(typeof(DataTransferBufferCode), buffer.ToString());
        }

        /// <summary>
        /// The product keeps the application settings in its application storage.
        /// </summary>
        private static DataTransferBuffer ToBuffer(ProductStorageType type)
        {
            switch (type)
            {
                case ProductStorageType.ApplicationSettings:
                    return DataTransferBuffer.ApplicationStorage;

                default:
                    throw new ArgumentOutOfRangeException("type");
            }
        }
        #endregion

        #region Firmware update
        public FirmwareUpdateState FirmwareUpdateState
        {
            get { return firmwareUpdateState; }
            private set { Property.Set(ref firmwareUpdateState, value, OnPropertyChanged, FirmwareUpdateStateProperty); }
        }

        /// <summary>
        /// Progress within the current stage, as a fraction.
        /// </summary>
        public Single FirmwareUpdateProgress
        {
            get { return firmwareUpdateProgress; }
            private set { Property.Set(ref firmwareUpdateProgress, value, OnPropertyChanged, FirmwareUpdateProgressProperty); }
        }

        public Property<FirmwareUpdateState> FirmwareUpdateStateProperty { get; private set; }

        public Property<Single> FirmwareUpdateProgressProperty { get; private set; }

        /// <summary>
        /// Starts the update of the uploaded firmware image and follows the product's status
        /// through its stages; it completes when the product reports Completed.
        /// </summary>
        public async Task<IFirmwareUpdateResult> UpdateFirmwareAsync()
        {
            var result = new FirmwareUpdateResult();
            var update = new Exchange();
            var start = new FirmwareUpdateStartMessage();

            firmwareUpdate = update;
            try
            {
                if (!await SendAsync(start).ConfigureAwait(false))
                    throw new Exception("The firmware update was not started");

                await update.ExpectAsync<FirmwareUpdateStatusMessage>(start.ResponseTimeout, CancellationToken.None, status => status.State == FirmwareStateCode.Completed).ConfigureAwait(false);
                result.Status = TransactionStatus.Completed;
            }
            catch (Exception e)
            {
                result.Status = StatusOf(e);
                result.Error = e;
            }
            finally
            {
                firmwareUpdate = null;
            }

            return result;
        }

        /// <summary>
        /// The status is the product's progress within the current stage, in percent.
        /// </summary>
        private void OnFirmwareUpdateStatus(FirmwareUpdateStatusMessage status)
        {
            FirmwareUpdateState = (FirmwareUpdateState)Enum.Parse(typeof(FirmwareUpdateState), status.State.ToString());
            FirmwareUpdateProgress = status.Progress / 100f;

            var update = firmwareUpdate;
            if (update != null)
                update.Add(status);
        }
        #endregion

        #region Exchanges
        /// <summary>
        /// The messages that come for one transfer or firmware update, in the order they come.
        /// </summary>
        private class Exchange
        {
            private readonly ConcurrentQueue<Message> messages = new ConcurrentQueue<Message>();
            private readonly SemaphoreSlim arrived = new SemaphoreSlim(0);

            public void Add(Message message)
            {
                messages.Enqueue(message);
                arrived.Release();
            }

            /// <summary>
            /// The next message of type T that passes the test, skipping the others. Throws
            /// TimeoutException when nothing comes for the timeout.
            /// </summary>
            public async Task<T> ExpectAsync<T>(TimeSpan timeout, CancellationToken cancellationToken, Func<T, Boolean> test = null) where T : Message
            {
                while (true)
                {
                    if (!await arrived.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
                        throw new TimeoutException("No {0} came".Using(typeof(T).Name));

                    Message message;
                    messages.TryDequeue(out message);
                    var expected = message as T;
                    if (expected != null && (test == null || test(expected)))
                        return expected;
                }
            }
        }

        private static TransactionStatus StatusOf(Exception e)
        {
            return e is OperationCanceledException ? TransactionStatus.Cancelled
                 : e is TimeoutException ? TransactionStatus.TimedOut
                 : TransactionStatus.Failed;
        }
        #endregion

        #region Fields
        // The product's own chunk size.
        private const int ChunkSize = 128;

        private readonly SemaphoreSlim transferLock = new SemaphoreSlim(1);
        private volatile Exchange transfer;
        private volatile Exchange firmwareUpdate;
        private Byte transferId;
        private FirmwareUpdateState firmwareUpdateState;
        private Single firmwareUpdateProgress;
        #endregion
    }
}
