/*
 * Holds session, transaction and signal-record state and request codes.
 */
using FrameworkExtensions;

namespace IxsaLor
{
    public enum SessionState
    {
        Idle = 0,
        Initializing = 1,
        Operational = 2,
        Failed = 3,
        Disposed = 4
    }

    public enum TransactionStatus
    {
        Completed = 0,
        Failed = 1,
        Cancelled = 2,
        TimedOut = 3
    }

    enum RecordRequestCode
    {
        Stop = 0,
        Record = 1,
        Erase = 2,
        Play = 3
    }

    enum RecordResponseCode
    {
        Accepted = 0,
        Ignored = 1
    }

    public enum RecordStatusCode
    {
        Erased = 0,
        /// <summary>
        /// Ready is an alias of Erased, both 0. RecordRequestCode above uses the same 0 to 3
        /// numbering as SignalRecordAction, and these status codes match SignalRecordStatus.
        /// </summary>
        Ready = Erased,
        Recorded = 1,
        Recording = 2,
        Erasing = 3,
        Loading = 4,
        Playing = 5
    }
}
