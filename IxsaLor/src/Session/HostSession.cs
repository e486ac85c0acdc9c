using FrameworkExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxsaLor.Session
{
    /// <summary>
    /// The host side of a session with one product over a block channel. Setting IsActive starts
    /// it: it waits for the channel, learns the product from its answers and becomes Operational;
    /// heartbeats keep the link while it runs. It ends on IsActive false, Detach, PowerOff, or when
    /// the product or the channel goes away.
    /// </summary>
    public partial class Session : Disposable, ISession, IConsole, IButtonSource, ILogSource, IProblemSource
    {
        #region Construction
        public Session(IBlockChannel channel, SessionSettings settings)
        {
            channel.ThrowIfArgNull("channel");
            settings.ThrowIfArgNull("settings");

            this.channel = channel;
            this.Settings = settings;
            this.codec = new MessageCodec();

            SessionStateProperty = Property.Capture(this, () => SessionState);
            ProductStatusFlagsProperty = Property.Capture(this, () => ProductStatusFlags);
            SignalRecordStatusProperty = Property.Capture(this, () => SignalRecordStatus);
            SignalRecordProgressProperty = Property.Capture(this, () => SignalRecordProgress);
            SignalRecordInformationProperty = Property.Capture(this, () => SignalRecordInformation);
            FirmwareUpdateStateProperty = Property.Capture(this, () => FirmwareUpdateState);
            FirmwareUpdateProgressProperty = Property.Capture(this, () => FirmwareUpdateProgress);

            this.channel.ChannelStateProperty.HasChangedTo += OnChannelStateChanged;
            channelSubscription = this.channel.SubscribeEx(OnBlockReceived);
        }

        protected override void DisposeManaged()
        {
            Stop(null);

            channel.ChannelStateProperty.HasChangedTo -= OnChannelStateChanged;
            channelSubscription.Dispose();

            lock (SharedVariables)
                foreach (var variable in SharedVariables)
                    variable.Dispose();

            SessionState = SessionState.Disposed;
        }

        protected override void DisposeNative()
        {
        }
        #endregion

        #region Events
        public event Action<DisconnectReason> Disconnecting;
        public event Action<String> ResponseReceived;
        public event Action<ButtonType, ButtonPress> ButtonEvent;
        public event Action<String> LogMessage;
        public event Action<IProblem> Problems;
        #endregion

        #region Properties
        public SessionSettings Settings { get; private set; }

        public Boolean IsActive
        {
            get { return isActive; }
            set
            {
                if (value)
                    Start();
                else
                    Stop(null);
            }
        }

        public SessionState SessionState
        {
            get { return sessionState; }
            private set { Property.Set(ref sessionState, value, OnPropertyChanged, SessionStateProperty); }
        }

        public Property<SessionState> SessionStateProperty { get; private set; }

        public UInt64 ProductStatusFlags
        {
            get { return productStatusFlags; }
            private set { Property.Set(ref productStatusFlags, value, OnPropertyChanged, ProductStatusFlagsProperty); }
        }

        public Property<UInt64> ProductStatusFlagsProperty { get; private set; }

        public ProductCode Product
        {
            get { return product; }
            private set { Property.Set(ref product, value, OnPropertyChanged, "Product"); }
        }

        public Boolean IsLogging { get; set; }

        public IConsole Console { get { return this; } }

        public IButtonSource ButtonSource { get { return this; } }

        public ISharedVariableSource SharedVariableSource { get { return this; } }

        public ISignalSource SignalSource { get { return this; } }

        public IDataTransfer DataTransfer { get { return this; } }

        public IFirmwareUpdate FirmwareUpdate { get { return this; } }

        /// <summary>
        /// Without a handler every connection error ends the session.
        /// </summary>
        public Func<ConnectionError, ConnectionErrorResponse> ConnectionErrorHandler { private get; set; }

        /// <summary>
        /// The product properties by the names the product gave them; Product and Serial fall back
        /// to the product summary.
        /// </summary>
        public String GetProductProperty(ProductPropertyName propertyName)
        {
            String value;
            lock (properties)
                return properties.TryGetValue(propertyName.ToString(), out value) ? value : null;
        }
        #endregion

        #region Actions
        /// <summary>
        /// Asks the product to end the connection and ends the session.
        /// </summary>
        public void Detach()
        {
            Stop(new DisconnectMessage());
        }

        /// <summary>
        /// Asks the product to end the connection and go to storage mode, that is to power off, and
        /// ends the session.
        /// </summary>
        public void PowerOff()
        {
            Stop(new DisconnectMessage { AndStorageMode = true });
        }

        /// <summary>
        /// Keeps the link: a heartbeat (a ping when Settings.IsPinging) every ping interval, and a
        /// connection error when nothing has come from the product for three intervals.
        /// </summary>
        public void Work()
        {
            lock (workLock)
            {
                if (SessionState != SessionState.Operational)
                    return;

                var now = DateTime.UtcNow;
                if (now - lastKeepAlive >= Settings.PingInterval)
                {
                    lastKeepAlive = now;
                    Forget(SendAsync(Settings.IsPinging ? (Message)new PingMessage() : new HeartbeatMessage()));
                }

                if (now - lastReceived > TimeSpan.FromTicks(Settings.PingInterval.Ticks * 3))
                {
                    lastReceived = now;
                    OnConnectionError(ConnectionError.Read);
                }
            }
        }

        public Boolean Send(String command)
        {
            if (!IsActive)
                return false;

            return SendAsync(new ConsoleMessage { Content = command }).Result;
        }
        #endregion

        #region Lifecycle
        private void Start()
        {
            int run;
            lock (stateLock)
            {
                if (isActive || IsDisposed)
                    return;

                isActive = true;
                hasChannel = false;
                run = ++this.run;
            }

            OnPropertyChanged("IsActive");
            ProductStatusFlags = 0;
            SessionState = SessionState.Initializing;

            Threads.Start("Session", () => Run(run));
        }

        /// <summary>
        /// Ends the session, first sending the given message if there is one and the channel can
        /// take it.
        /// </summary>
        private void Stop(Message farewell)
        {
            lock (stateLock)
            {
                if (!isActive)
                    return;

                isActive = false;
                run++;
            }

            if (farewell != null && channel.ChannelState == ChannelState.Operational)
                SendAsync(farewell).Wait(farewell.ResponseTimeout);

            Waiter[] abandoned;
            lock (waiters)
            {
                abandoned = waiters.ToArray();
                waiters.Clear();
            }
            foreach (var waiter in abandoned)
                waiter.Source.TrySetResult(null);

            SharedVariable[] variables;
            lock (SharedVariables)
                variables = SharedVariables.OfType<SharedVariable>().ToArray();
            foreach (var variable in variables)
                variable.OnSessionEnded();

            wake.Release();
            OnPropertyChanged("IsActive");
            SessionState = SessionState.Idle;
        }

        private Boolean IsRunning(int run)
        {
            return isActive && this.run == run;
        }

        private void Run(int run)
        {
            while (IsRunning(run))
            {
                try
                {
                    if (SessionState == SessionState.Initializing)
                        Initialize(run);
                    else
                        Work();
                }
                catch (Exception e)
                {
                    OnProblem(e, "Session failure");
                }

                wake.Wait(WorkPeriod);
            }
        }

        private void Initialize(int run)
        {
            while (IsRunning(run) && channel.ChannelState != ChannelState.Operational)
                wake.Wait(WorkPeriod);

            if (!IsRunning(run))
                return;

            hasChannel = true;
            lastReceived = lastKeepAlive = DateTime.UtcNow;

            var learned = LearnProductAsync().Result;

            // Under the lock, so a session stopped meanwhile stays stopped.
            lock (stateLock)
            {
                if (!IsRunning(run) || SessionState != SessionState.Initializing)
                    return;

                SessionState = learned ? SessionState.Operational : SessionState.Failed;
            }

            if (learned)
                OnLog("{0} {1} is operational".Using(Product, GetProductProperty(ProductPropertyName.Serial)));
            else
                OnProblem(new CommunicationsProblem { Message = "The product did not describe itself" });
        }

        /// <summary>
        /// Asks the product for its summary, then its properties, variable definitions and signal
        /// definitions, one list at a time, each list ending with its end message.
        /// </summary>
        private async Task<Boolean> LearnProductAsync()
        {
            // The summary tells the protocol; until then the codec speaks Universal, which every
            // product understands.
            codec = new MessageCodec { SignalValuesCodec = this };
            lock (properties)
                properties.Clear();

            // A channel drops what comes before its first frame delimiter, which can be the first
            // answer after a reconnect, so the summary is asked for up to three times.
            ProductSummaryMessage summary = null;
            for (int attempt = 0; summary == null && attempt < 3 && isActive; attempt++)
                summary = await RequestAsync(Query(QueryCode.ProductSummary), message => message is ProductSummaryMessage).ConfigureAwait(false) as ProductSummaryMessage;
            if (summary == null)
                return false;

            codec.Product = summary.Product;
            codec.MessageProtocol = summary.Protocol;
            Product = summary.Product;

            if (!await ListAsync<PropertyMessage, PropertiesEndMessage>(QueryCode.Properties, property =>
            {
                if (property.Name != null)
                    lock (properties)
                        properties[property.Name] = property.Value;
            }).ConfigureAwait(false))
                return false;

            lock (properties)
            {
                if (!properties.ContainsKey(ProductPropertyName.Product.ToString()))
                    properties[ProductPropertyName.Product.ToString()] = summary.Product.ToString();
                if (!properties.ContainsKey(ProductPropertyName.Serial.ToString()) && summary.ProductSerial != null)
                    properties[ProductPropertyName.Serial.ToString()] = summary.ProductSerial;
            }

            if (!await ListAsync<VariableDefinitionMessage, VariableDefinitionsEndMessage>(QueryCode.VariableDefinitions, definition => Define(definition.Definition)).ConfigureAwait(false))
                return false;

            var signals = new List<SignalDefinition>();
            if (!await ListAsync<SignalDefinitionMessage, SignalDefinitionsEndMessage>(QueryCode.SignalDefinitions, definition => signals.Add(definition.Definition)).ConfigureAwait(false))
                return false;

            lock (signalDefinitions)
            {
                signalDefinitions.Clear();
                signalDefinitions.AddRange(signals);
            }

            // The record status comes in its own time, and with a recording its information.
            Forget(SendAsync(Query(QueryCode.SignalRecordStatus)));

            return true;
        }

        private static QueryMessage Query(QueryCode code)
        {
            return new QueryMessage { QueryCode = (Byte)code };
        }

        /// <summary>
        /// Queries a list: each item is added as it comes, and the end message completes it.
        /// </summary>
        private async Task<Boolean> ListAsync<TItem, TEnd>(QueryCode code, Action<TItem> add) where TItem : Message where TEnd : Message
        {
            var end = await RequestAsync(Query(code), message =>
            {
                if (message is TItem)
                    add((TItem)message);
                return message is TEnd;
            }).ConfigureAwait(false);

            return end != null;
        }
        #endregion

        #region Messaging
        /// <summary>
        /// Sends the request and waits up to its response timeout for the message that isAnswer
        /// accepts; null when it is not sent, times out or the session ends. isAnswer sees every
        /// incoming message, so it may also collect the ones before the answer.
        /// </summary>
        internal async Task<Message> RequestAsync(Message request, Func<Message, Boolean> isAnswer)
        {
            var waiter = new Waiter { IsAnswer = isAnswer };
            lock (waiters)
                waiters.Add(waiter);

            try
            {
                if (!await SendAsync(request).ConfigureAwait(false))
                    return null;

                var done = await Task.WhenAny(waiter.Source.Task, Task.Delay(request.ResponseTimeout)).ConfigureAwait(false);
                return done == waiter.Source.Task ? waiter.Source.Task.Result : null;
            }
            finally
            {
                lock (waiters)
                    waiters.Remove(waiter);
            }
        }

        internal async Task<Boolean> SendAsync(Message message)
        {
            if (Settings.IsLoggingOutMessages && IsLoggable(message))
                OnLog(">> {0}".Using(message));

            var block = codec.EncodeMessage(message);
            if (Settings.IsLoggingOutStream)
                OnLog(">>> {0}".Using(String.Join(" ", block.DumpBuffer())));

            var sent = await channel.SendAsync(block).ConfigureAwait(false);

            // A send refused by a channel that is still up is a write error; a channel that went
            // down is reported through its state.
            if (!sent && isActive && channel.ChannelState == ChannelState.Operational)
                OnConnectionError(ConnectionError.Write);

            return sent;
        }

        private void OnBlockReceived(IList<Byte> block)
        {
            if (!isActive)
                return;

            lastReceived = DateTime.UtcNow;

            if (Settings.IsLoggingInStream)
                OnLog("<<< {0}".Using(String.Join(" ", block.DumpBuffer())));

            var result = codec.DecodeMessage(block);
            if (!result.Success)
            {
                OnProblem(result.Problem);
                return;
            }

            var message = result.Message;
            if (Settings.IsLoggingInMessages && IsLoggable(message))
                OnLog("<< {0}".Using(message));

            try
            {
                // The message is handled before any waiter is answered, so an answered request
                // finds its values in place.
                OnMessage(message);

                Waiter[] current;
                lock (waiters)
                    current = waiters.ToArray();
                foreach (var waiter in current)
                    if (waiter.IsAnswer(message))
                        waiter.Source.TrySetResult(message);
            }
            catch (Exception e)
            {
                OnProblem(e, "Failed to handle {0}".Using(message.MessageType), message);
            }
        }

        private void OnMessage(Message message)
        {
            switch (message.MessageType)
            {
                case MessageType.Console:
                    ResponseReceived.Fire((message as ConsoleMessage).Content);
                    break;

                case MessageType.Exception:
                    OnException(message as ExceptionMessage);
                    break;

                case MessageType.ButtonState:
                    var button = message as ButtonStateMessage;
                    ButtonEvent.Fire(button.ButtonType, button.ButtonPress);
                    break;

                case MessageType.SignalStreamResponse:
                case MessageType.SignalStreamSByteValues:
                case MessageType.SignalStreamShortValues:
                case MessageType.SignalStreamIntValues:
                case MessageType.SignalStreamValues:
                case MessageType.SignalRecordStatus:
                case MessageType.SignalRecordInformation:
                    OnSignalMessage(message);
                    break;

                case MessageType.DataTransferStartResponse:
                case MessageType.DataTransferReady:
                case MessageType.DataTransferChunk:
                case MessageType.DataTransferComplete:
                    OnTransferMessage(message);
                    break;

                case MessageType.FirmwareUpdateStatus:
                    OnFirmwareUpdateStatus(message as FirmwareUpdateStatusMessage);
                    break;

                case MessageType.VariableValues:
                    foreach (var variable in (message as VariableValuesMessage).Variables)
                        OnVariableValue(variable);
                    break;

                case MessageType.VariableValuesResponse:
                    foreach (var id in (message as VariableValuesResponseMessage).VariableIds)
                    {
                        var acked = FindSharedVariable(id);
                        if (acked != null)
                            acked.OnAckValueToProduct();
                    }
                    break;

                case MessageType.VariableSubscribeResponse:
                    foreach (var response in (message as VariableSubscribeResponseMessage).Responses)
                    {
                        var subscribed = FindSharedVariable(response.Id);
                        if (subscribed != null)
                            subscribed.OnSubscribed(response.Period > 0);
                        if (response.Value != null)
                            OnVariableValue(response.Value);
                    }
                    break;
            }
        }

        /// <summary>
        /// A Disconnecting exception ends the session with its reason, a hardware error carries the
        /// product status flags, and the rest are problems.
        /// </summary>
        private void OnException(ExceptionMessage exception)
        {
            switch (exception.ExceptionCode)
            {
                case ExceptionCode.Disconnecting:
                    OnLog("Product is disconnecting: {0}".Using(exception.DisconnectReasonCode));
                    Disconnecting.Fire(exception.DisconnectReasonCode == DisconnectReasonCode.EnteringClinicianMode ||
                                       exception.DisconnectReasonCode == DisconnectReasonCode.EnteringStorageMode
                                       ? DisconnectReason.ModeSwitch : DisconnectReason.InternalError);
                    Stop(null);
                    break;

                case ExceptionCode.HardwareError:
                    ProductStatusFlags = exception.Parameter;
                    break;

                default:
                    OnProblem(new Problem { Message = "Product exception {0}: {1}".Using(exception.ExceptionCode, exception.Description), Subject = exception });
                    break;
            }
        }

        private void OnChannelStateChanged(ChannelState state)
        {
            if (state == ChannelState.Operational)
            {
                wake.Release();
                return;
            }

            // Only a channel that the session has used can be lost.
            if (isActive && hasChannel)
            {
                hasChannel = false;
                OnConnectionError(ConnectionError.DeviceDisconnected);
            }
        }

        /// <summary>
        /// Asks ConnectionErrorHandler: Disconnect ends the session, Ignore carries on, and a lost
        /// channel is then waited for again.
        /// </summary>
        private void OnConnectionError(ConnectionError error)
        {
            OnProblem(new ConnectionProblem { Error = error });

            var handler = ConnectionErrorHandler;
            var response = handler == null ? ConnectionErrorResponse.Disconnect : handler(error);

            switch (response)
            {
                case ConnectionErrorResponse.Disconnect:
                    Disconnecting.Fire(DisconnectReason.CommunicationsError);
                    Stop(null);
                    break;

                case ConnectionErrorResponse.Ignore:
                    if (error == ConnectionError.DeviceDisconnected && isActive)
                    {
                        SessionState = SessionState.Initializing;
                        wake.Release();
                    }
                    break;
            }
        }

        private Boolean IsLoggable(Message message)
        {
            if (message.MessageType == MessageType.Ping || message.MessageType == MessageType.Heartbeat)
                return Settings.IsLoggingPings;

            return !message.IsHighFrequency || Settings.IsLoggingHighFrequency;
        }

        /// <summary>
        /// Lets the task run on and reports its failure as a problem about the subject.
        /// </summary>
        internal void Forget(Task task, Object subject = null)
        {
            task.ContinueWith(done => OnProblem(done.Exception, null, subject), TaskContinuationOptions.OnlyOnFaulted);
        }
        #endregion

        #region Logging
        private void OnLog(String message)
        {
            if (IsLogging)
                LogMessage.Fire(message);
        }

        private void OnProblem(IProblem problem)
        {
            Problems.Fire(problem);
        }

        private void OnProblem(Exception e, String message = null, Object subject = null)
        {
            OnProblem(e.ToProblem(message, subject));
        }
        #endregion

        #region Fields
        private class Waiter
        {
            public Func<Message, Boolean> IsAnswer;
            public readonly TaskCompletionSource<Message> Source = new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// How often the session's own thread runs Work.
        /// </summary>
        public static TimeSpan WorkPeriod = TimeSpan.FromMilliseconds(50);

        private readonly IBlockChannel channel;
        private readonly IDisposable channelSubscription;
        private volatile MessageCodec codec;

        private readonly Object stateLock = new Object();
        private readonly Object workLock = new Object();
        private readonly SemaphoreSlim wake = new SemaphoreSlim(0);
        private readonly List<Waiter> waiters = new List<Waiter>();
        private readonly Dictionary<String, String> properties = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
        // The signal definitions the product gave, which the signal source serves.
        private readonly List<SignalDefinition> signalDefinitions = new List<SignalDefinition>();

        private volatile Boolean isActive;
        private volatile Boolean hasChannel;
        private volatile int run;
        private SessionState sessionState;
        private UInt64 productStatusFlags;
        private ProductCode product;
        private DateTime lastReceived;
        private DateTime lastKeepAlive;
        #endregion
    }
}
