/*
 * Declares signal streaming and recording. A signal source takes definitions, starts streams from
 * a period and a list of byte signal ids, and delivers integer signal values through
 * SignalsReceived. Recording is configured with a settings request, driven with
 * SignalRecordAction, and observed through status, progress and information, each also a Property.
 * Each request returns a result with a TransactionStatus and an exception.
 */
using FrameworkExtensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxsaLor.Session
{
    public interface ISignalSource
    {
        void Define(SignalDefinition definition);

        IList<SignalDefinition> GetSignalDefinitions();

        Task<ISignalStreamResult> RequestSignalStreamAsync(ISignalStreamRequest request);

        event Action<IList<int>> SignalsReceived;

        SignalRecordStatus SignalRecordStatus { get; }

        Single SignalRecordProgress { get; }

        ISignalRecordInformation SignalRecordInformation { get; }

        Property<SignalRecordStatus> SignalRecordStatusProperty { get; }

        Property<Single> SignalRecordProgressProperty { get; }

        Property<ISignalRecordInformation> SignalRecordInformationProperty { get; }

        Task<ISignalRecordSettingsResult> RequestSignalRecordSettingsAsync(ISignalRecordSettings request);

        Task<ISignalRecordActionResult> RequestSignalRecordActionAsync(SignalRecordAction action);
    }

    public interface ISignalStreamRequest
    {
        /// <summary>
        /// Period is a UInt16, so at most 65535, and signal ids are bytes, 0 to 255.
        /// </summary>
        UInt16 Period { get; }
        IList<Byte> Signals { get; }
    }

    public interface ISignalStreamResult
    {
        TransactionStatus Status { get; }

        SignalStreamStatus Stream { get; }

        Exception Error { get; }
    }

    public enum SignalRecordAction
    {
        /// <summary>
        /// Uses the same 0 to 3 numbering as RecordRequestCode.
        /// </summary>
        Stop = 0,
        Record = 1,
        Erase = 2,
        Play = 3
    }

    public interface ISignalRecordSettings
    {
        UInt16 Period { get; }

        IList<Byte> SignalIds { get; }
    }

    public interface ISignalRecordSettingsResult
    {
        TransactionStatus Status { get; }

        Exception Error { get; }

        UInt16 Period { get; }

        IList<Byte> SignalIds { get; }
    }

    public interface ISignalRecordInformation
    {
        UInt16 Period { get; }

        IList<Byte> SignalIds { get; }

        DateTime StartTimeUtc { get; }

        /// <summary>
        /// SampleCount is a UInt32, so it can be at most 4294967295 samples.
        /// </summary>
        UInt32 SampleCount { get; }
    }

    /// <summary>
    /// Has the same names and numbers as RecordStatusCode, without its Ready alias.
    /// </summary>
    public enum SignalRecordStatus
    {
        Erased = 0,
        Recorded = 1,
        Recording = 2,
        Erasing = 3,
        Loading = 4,
        Playing = 5
    }

    public interface ISignalRecordActionResult
    {
        TransactionStatus Status { get; }
        Exception Error { get; }
    }
}
