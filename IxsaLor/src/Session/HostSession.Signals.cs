using FrameworkExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IxsaLor.Session
{
    /// <summary>
    /// The session's signals: the definitions the product gave, the signal stream, whose values
    /// the session decodes with the definitions of the streamed signals, and the recording on the
    /// product, whose status, progress and information follow the product's record messages.
    /// </summary>
    partial class Session : ISignalSource, ISignalValuesCodec
    {
        public event Action<IList<int>> SignalsReceived;

        public SignalRecordStatus SignalRecordStatus
        {
            get { return signalRecordStatus; }
            private set { Property.Set(ref signalRecordStatus, value, OnPropertyChanged, SignalRecordStatusProperty); }
        }

        public Property<SignalRecordStatus> SignalRecordStatusProperty { get; private set; }

        /// <summary>
        /// How far the product is with recording, playing or erasing, as a fraction.
        /// </summary>
        public Single SignalRecordProgress
        {
            get { return signalRecordProgress; }
            private set { Property.Set(ref signalRecordProgress, value, OnPropertyChanged, SignalRecordProgressProperty); }
        }

        public Property<Single> SignalRecordProgressProperty { get; private set; }

        /// <summary>
        /// The product's recording once it is recorded; null while there is none or it is being
        /// made, loaded or erased.
        /// </summary>
        public ISignalRecordInformation SignalRecordInformation
        {
            get { return signalRecordInformation; }
            private set { Property.Set(ref signalRecordInformation, value, OnPropertyChanged, SignalRecordInformationProperty); }
        }

        public Property<ISignalRecordInformation> SignalRecordInformationProperty { get; private set; }

        /// <summary>
        /// Adds the definition; one with the same id is replaced.
        /// </summary>
        public void Define(SignalDefinition definition)
        {
            lock (signalDefinitions)
            {
                signalDefinitions.RemoveAll(known => known.Id == definition.Id);
                signalDefinitions.Add(definition);
            }
        }

        public IList<SignalDefinition> GetSignalDefinitions()
        {
            lock (signalDefinitions)
                return signalDefinitions.ToList();
        }

        /// <summary>
        /// A period of zero stops the stream.
        /// </summary>
        public async Task<ISignalStreamResult> RequestSignalStreamAsync(ISignalStreamRequest request)
        {
            var answer = await RequestAsync(new SignalStreamRequestMessage { FramePeriod = request.Period, SignalIds = request.Signals },
                                            message => message is SignalStreamResponseMessage).ConfigureAwait(false) as SignalStreamResponseMessage;
            if (answer == null)
                return new SignalStreamResult { Status = TransactionStatus.TimedOut, Error = new TimeoutException("The product did not answer the signal stream request") };

            return new SignalStreamResult { Status = TransactionStatus.Completed, Stream = new SignalStreamStatus { Period = answer.FramePeriod, Signals = answer.Signals ?? new List<SignalInfo>() } };
        }

        public async Task<ISignalRecordSettingsResult> RequestSignalRecordSettingsAsync(ISignalRecordSettings request)
        {
            var answer = await RequestAsync(new SignalRecordSettingsRequestMessage { Period = request.Period, SignalIds = request.SignalIds },
                                            message => message is SignalRecordSettingsResponseMessage).ConfigureAwait(false) as SignalRecordSettingsResponseMessage;
            if (answer == null)
                return new SignalRecordSettingsResult { Status = TransactionStatus.TimedOut, Error = new TimeoutException("The product did not answer the record settings") };

            return new SignalRecordSettingsResult { Status = TransactionStatus.Completed, Period = answer.Period, SignalIds = answer.SignalIds };
        }

        /// <summary>
        /// Fails when the product ignores the action, e.g. Record before the record settings or
        /// Erase with nothing recorded.
        /// </summary>
        public async Task<ISignalRecordActionResult> RequestSignalRecordActionAsync(SignalRecordAction action)
        {
            var answer = await RequestAsync(new SignalRecordRequestMessage { Request = (RecordRequestCode)action },
                                            message => message is SignalRecordResponseMessage).ConfigureAwait(false) as SignalRecordResponseMessage;
            if (answer == null)
                return new SignalRecordActionResult { Status = TransactionStatus.TimedOut, Error = new TimeoutException("The product did not answer the {0} request".Using(action)) };

            if (answer.Response != RecordResponseCode.Accepted)
                return new SignalRecordActionResult { Status = TransactionStatus.Failed, Error = new InvalidOperationException("The product ignored the {0} request".Using(action)) };

            return new SignalRecordActionResult { Status = TransactionStatus.Completed };
        }

        /// <summary>
        /// The stream response names the signals, in order, that the stream frames after it carry;
        /// a record status of Recorded asks for the record information.
        /// </summary>
        private void OnSignalMessage(Message message)
        {
            switch (message.MessageType)
            {
                case MessageType.SignalStreamResponse:
                    var signals = (message as SignalStreamResponseMessage).Signals ?? new List<SignalInfo>();
                    lock (signalDefinitions)
                        streamedSignals = signals.Select(signal => signalDefinitions.FirstOrDefault(definition => definition.Id == signal.Id)).ToList();
                    break;

                case MessageType.SignalStreamSByteValues:
                case MessageType.SignalStreamShortValues:
                case MessageType.SignalStreamIntValues:
                case MessageType.SignalStreamValues:
                    SignalsReceived.Fire((message as SignalStreamBaseValuesMessage).Signals);
                    break;

                case MessageType.SignalRecordStatus:
                    var status = message as SignalRecordStatusMessage;
                    SignalRecordProgress = status.Progress / 100f;
                    SignalRecordStatus = (SignalRecordStatus)status.Status;

                    switch (SignalRecordStatus)
                    {
                        case SignalRecordStatus.Recorded:
                            if (SignalRecordInformation == null)
                                Forget(SendAsync(Query(QueryCode.SignalRecordInformation)));
                            break;

                        case SignalRecordStatus.Playing:
                            break;

                        default:
                            SignalRecordInformation = null;
                            break;
                    }
                    break;

                case MessageType.SignalRecordInformation:
                    // Information that comes after the recording was erased again is stale.
                    if (SignalRecordStatus == SignalRecordStatus.Recorded || SignalRecordStatus == SignalRecordStatus.Playing)
                        SignalRecordInformation = message as SignalRecordInformationMessage;
                    break;
            }
        }

        /// <summary>
        /// The host never streams signal values to the product.
        /// </summary>
        void ISignalValuesCodec.EncodeSignalsTo(IDataStream stream, IList<int> signals)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// One value for each streamed signal, as many bytes as its definition gives and signed
        /// unless the definition is unsigned.
        /// </summary>
        IList<int> ISignalValuesCodec.DecodeSignalsFrom(IDataStream stream)
        {
            var values = new List<int>();
            foreach (var definition in streamedSignals)
            {
                switch (definition.Length)
                {
                    case 1: values.Add(definition.IsUnsigned ? (int)stream.ReadByte() : stream.ReadSByte()); break;
                    case 2: values.Add(definition.IsUnsigned ? (int)stream.ReadUShort() : stream.ReadShort()); break;
                    default: throw new NotSupportedException("Signal {0} is {1} bytes long".Using(definition.Id, definition.Length));
                }
            }

            return values;
        }

        private volatile List<SignalDefinition> streamedSignals = new List<SignalDefinition>();
        private SignalRecordStatus signalRecordStatus;
        private Single signalRecordProgress;
        private ISignalRecordInformation signalRecordInformation;
    }
}
