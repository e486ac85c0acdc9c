/*
 * Lists the message type codes as one enum whose values run from 0 to 63 with no gaps, closed by
 * INVALID at 64; a later group of names reuses four of the Proto codes.
 */
using System;

namespace IxsaLor
{
    public enum MessageType
    {
        Heartbeat = 0,
        Ping = 1,
        Console = 2,
        Exception = 3,
        Query = 4,
        ProductSummary = 5,
        /// <summary>
        /// Property is 7 and Disconnect is 6, so declaration order differs from numeric order here;
        /// a cast from an integer matches the numbers, not the order.
        /// </summary>
        Property = 7,
        Disconnect = 6,
        PropertiesEnd = 8,
        DataTransferStartRequest = 9,
        DataTransferStartResponse = 10,
        DataTransferChunk = 11,
        DataTransferReady = 12,
        DataTransferComplete = 13,
        FirmwareUpdateStart = 14,
        FirmwareUpdateStatus = 15,
        VariableDefinition = 16,
        VariableDefinitionsEnd = 17,
        VariableValuesRequest = 18,
        VariableValues = 19,
        VariableValuesResponse = 20,
        VariableSubscribeRequest = 21,
        VariableSubscribeResponse = 22,
        SignalDefinition = 23,
        SignalDefinitionsEnd = 24,
        SignalRecordSettingsRequest = 25,
        SignalRecordSettingsResponse = 26,
        SignalRecordRequest = 27,
        SignalRecordResponse = 28,
        SignalRecordStatus = 29,
        SignalRecordInformation = 30,
        SignalStreamRequest = 31,
        SignalStreamResponse = 32,
        SignalStreamSByteValues = 33,
        SignalStreamShortValues = 34,
        SignalStreamIntValues = 35,
        SignalStreamValues = 36,
        ButtonState = 37,
        LegacyIdentification = 38,
        LegacyDiagnostics = 39,
        LegacyException = 40,
        LegacyRequestData = 41,
        LegacyReset = 42,
        LegacyRecordStateRequest = 43,
        LegacyRecordStateReport = 44,
        LegacyTransferRequest = 45,
        LegacyTransferChunk = 46,
        LegacyFirmwareUpdateStatus = 47,
        LegacyFirmwareUpdateStart = 48,
        LegacyFirmwareUpdateChunk = 49,
        LegacyVariableDefinitions = 50,
        LegacySignalDefinitions = 51,
        LegacyLiveSignalsRequest = 52,
        LegacyLiveSignalsReport = 53,
        LegacyStorageReadRequest = 54,
        LegacyStorageReadResponse = 55,
        LegacyStorageWriteRequest = 56,
        ProtoVersion = 57,
        ProtoLabels = 58,
        ProtoSignalDefinitions = 59,
        ProtoSignals = 60,
        ProtoTime = 61,
        ProtoTimeSync = 62,
        ProtoEvent = 63,
        /// <summary>
        /// The names a recording reader (PlieFile) switches on for what PlieDecoder sends; labels
        /// come only from a Plie 3 (version 6) file, which such a reader refuses.
        /// </summary>
        DecodeError = ProtoLabels,
        /// <summary>
        /// Definition, Signals and Event are further aliases, of 59, 60 and 63. Because an alias
        /// shares its value, one switch cannot hold case labels for both an alias and its Proto
        /// name, and Enum.ToString on such a value may return either name.
        /// </summary>
        Definition = ProtoSignalDefinitions,
        Signals = ProtoSignals,
        Event = ProtoEvent,
        /// <summary>
        /// One past the highest code, so 64 is the first value outside the defined set.
        /// </summary>
        INVALID = 64
    }
}
