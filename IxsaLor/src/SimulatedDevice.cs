using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using FrameworkExtensions;
using IxsaLor.Session;

namespace IxsaLor
{
  public abstract class SimulatedDevice : DisposableObservable<IList<byte>>,IStreamDevice,IDeviceSimulator,ISignalValuesCodec,ILogSource,IProblemSource
  {
    #region Data Types

    // VariableInfo keeps track of the device variables (HERMES only currently)
    internal class VariableInfo
    {
      public VariableDefinition Definition;
      public Variable Variable;

      public TimeSpan Period;
      public DateTime LastUpdate;

      public bool IsSubscribed
      {
        get { return Period > TimeSpan.Zero; }
        set { if (!value) Period = TimeSpan.Zero; }
      }

      public void Updated()
      {
        Variable.ValueWasChanged = false;
        LastUpdate = DateTime.UtcNow;
      }

      public override string ToString()
      {
        if (Definition != null) return Definition.ToString();
        return base.ToString();
      }
    }

    // SignalInstance describes a true device signal (HERMES only currently)
    public class SignalInstance
    {
      public byte Id;
      public int Value;
    }

    // SignalTracker helps the device model keep track of all of the signals and their subscriptions (HERMES only currently)
    internal class SignalTracker
    {
      public SignalDefinition Definition;      
      public SignalInstance Signal;
      public bool IsSubscribed;
    }
    #endregion

    #region Live Data

    private string name = "Simulation";
    public  TimeSpan SimulatedConnectTime = TimeSpan.FromSeconds(1.0);
    public  TimeSpan SimulatedDisconnectTime = TimeSpan.FromSeconds(0.2);

    protected DateTime lastSignal = DateTime.MinValue;

    protected Dictionary<byte,VariableDefinition> VariableDefinitions = new Dictionary<byte,VariableDefinition>();    
    internal Dictionary<byte,VariableInfo> Variables = new Dictionary<byte,VariableInfo>();
    protected Dictionary<byte,SignalDefinition> SignalDefinitions = new Dictionary<byte,SignalDefinition>();
    internal Dictionary<byte,SignalTracker> Signals = new Dictionary<byte,SignalTracker>();
    #endregion

    #region Events

    public event Action<ConnectionError> ConnectionErrors;
    public event Action<IProblem> Problems;
    public event Action<string> LogMessage;
    public event Action<IList<byte>> SendSpy;
    #endregion

    #region Construction

    // initialization
    public SimulatedDevice(ProductCode product, StreamEncodingCode streamEncoding, MessageProtocolCode messageProtocol, SignalEncodingCode signalEncoding)
    { CreateProperties();
      DisconnectCommand = new UiCommand(OnDisconnectCommand, IsConnectedProperty);

      // save and create specified stream codec
      Product = product;
      StreamEncoding = streamEncoding;
      MessageProtocol = messageProtocol;
      SignalEncoding = signalEncoding;

      // create message codex used for encoding and decoding messages to a stream
      codec = new MessageCodec
      { Product = Product,
        MessageProtocol = MessageProtocol,
        SignalValuesCodec = this
      };

      // create the single point for all input/output queing, piping and messaging
      inputStreamQueue = new Queue<IList<byte>>();
      outputStreamQueue = new Queue<IList<byte>>();
      messageQueue = new Queue<Message>();
      streamToMessages = new Pipe<IList<byte>>();
      messagesToStream = new Pipe<IList<byte>>();

      // initialize signal and variable stuff and load the variables
      InitSignals();
      InitVariables();
      LoadVariables();

      // create starting green room state 
      ResetState();
      
      // load application storage
      if (LocalStorage.Has(StorageType.System, AppStoreName))
      { OnLog("Loading app storage");
        ApplicationStorage = LocalStorage.Get(StorageType.System, AppStoreName, false).Obfuscated(0);
      }
      
      // wire up encoding, codec and handler for message parsing 
      switch(StreamEncoding)
      { case StreamEncodingCode.Stream1 : Speak(new CheckedFrameCodec()); break;
        case StreamEncodingCode.HermesGen3: Speak(new HermesFrameCodec()); break;
        default: 
          Diagnostics.Log("No codec is in place");
          break;
      }

      // create input work thread
      Threads.Start("StreamQueues", ProcessStreamQueues);

      // start work thread for ticks such as signal updating      
      Threads.Start("WorkLoop", RunWorkLoop);
    }

    // the disconnect command reports a user disconnect and then disconnects
    private void OnDisconnectCommand()
    { OnProblem(new ConnectionProblem { Error = ConnectionError.UserDisconnect });
      OnConnectionError(ConnectionError.UserDisconnect);
      DisconnectAsync();
    }

    // moves incoming bytes into the message pipeline and outgoing bytes to the observers
    private void ProcessStreamQueues()
    { while (!IsDisposed)
      { while (inputStreamQueue.Count > 0)
        { IList<byte> bytes = null;
          // The Count check outside the lock is only a hint; the recheck under the lock keeps a
          // concurrent ResetState from making Dequeue throw on an empty queue, and bytes stays
          // null when that happens.
          lock (inputStreamQueueLock) if (inputStreamQueue.Count > 0) bytes = inputStreamQueue.Dequeue();
          if (bytes.HasElements()) streamToMessages.OnNext(bytes);
        }

        while (outputStreamQueue.Count > 0)
        { IList<byte> bytes = null;
          lock (outputStreamQueueLock) if (outputStreamQueue.Count > 0) bytes = outputStreamQueue.Dequeue();
          if (bytes.HasElements()) NotifyNext(bytes);
        }

        // Every Send and Output releases this semaphore once, so the thread wakes once per queued
        // block and drains both queues; DisposeManaged releases it so the loop can see IsDisposed
        // and end.
        try { streamSemaphore.Wait(); } catch (Exception e) { OnProblem(e, "Semaphore problem"); }
      }
    }

    // calls Work() once per work cycle until disposed
    private void RunWorkLoop()
    { long ticks = 0;
      while (!IsDisposed)
      { try { Work(ticks++, DateTime.UtcNow); } catch (Exception e) { OnProblem(e); }
        // The wait doubles as the work cycle sleep: with nothing releasing workSemaphore except
        // disposal, Work runs about every WorkCyclePeriod (10 ms), and a release during disposal
        // cuts the last wait short.
        try { workSemaphore.Wait(WorkCyclePeriod); } catch (Exception e) { OnProblem(e); }
      }
    }

    #endregion

    #region Configurables

    public string Name
    {
      get => name;
      set => Property.Set(ref name, value, OnPropertyChanged, "Name");
    }

    // specifies the product this is simulating
    public ProductCode Product { get; private set; }

    // specifies which stream encodng to use (this can be set later on to change protocol)
    public StreamEncodingCode StreamEncoding { get; private set; }
      
    // specifies which protocol to use for the messages
    public MessageProtocolCode MessageProtocol { get; private set; }

    // specifies how signals will be encoded during a stream in and out of the device
    protected SignalEncodingCode SignalEncoding { get; private set; }

    #endregion

    #region State Control

      public ConnectionState ConnectionState { get => connectionState; private set => Property.Set(ref connectionState, value, OnPropertyChanged, ConnectionStateProperty, IsConnectedProperty); }
      public bool IsConnected => ConnectionState == ConnectionState.Connected;

    public ICommand DisconnectCommand { get; private set; }

    public bool IsLogging { get => isLogging; set => Property.Set(ref isLogging, value, OnPropertyChanged, IsLoggingProperty); }
    public bool RejectNextTransferRequest { get => rejectNextTransferRequest; set => Property.Set(ref rejectNextTransferRequest, value, OnPropertyChanged, RejectNextTransferRequestProperty); }
      public ulong ProductStatusFlags { get => productStatusFlags; set => Property.Set(ref productStatusFlags, value, OnProductStatusFlagsChanged, OnPropertyChanged, "ProductStatusFlags"); }      

    public void SimulateBadChecksum()
    { if (ConnectionState == ConnectionState.Connected)
      { Output(new ExceptionMessage {ExceptionCode = ExceptionCode.BadChecksum, Description = "Simulated exception"});
      }
    }

    public async void SimulateForceOff()
    { // give a chance for udi logging
      if (ConnectionState== ConnectionState.Connected)
      { var message = new ExceptionMessage();
        message.ExceptionCode = ExceptionCode.Disconnecting;
        message.DisconnectReasonCode = DisconnectReasonCode.EnteringClinicianMode;
        Output(message); 
        await Task.Delay(500);
        await DisconnectAsync();
      }
    }

    public async void SimulateBatteryOff()
    { // give a chance for udi logging
      if (ConnectionState == ConnectionState.Connected)
      { var message = new ExceptionMessage();
        message.ExceptionCode = ExceptionCode.Disconnecting;
        message.DisconnectReasonCode = DisconnectReasonCode.EnteringStorageMode;
        Output(message);
        await Task.Delay(500);
        await DisconnectAsync();
      }
    }
    #endregion

    #region Lifecycle

    public void OnLifecycleEvent(LifecycleEvent lifecycleEvent)
    { switch(lifecycleEvent)
      { case LifecycleEvent.Suspending: 
          SaveVariables();
          break;
      }
    }

    protected override void DisposeManaged()
    { // save the variables at the end of the session
      try
      { SaveVariables();
      } catch (Exception e) { OnProblem(e); }

      // release any waiting work thread
      try { streamSemaphore.Release(); } catch (Exception e) { OnProblem(e); }
      try { workSemaphore.Release(); } catch (Exception e) { OnProblem(e); }
    }

    protected override void DisposeNative()
    {
    }

    #endregion

    #region Device Info

      public string Details => "Simulation of {0}".Using(Product);
      public string Address => "n/a";

      public string SerialNumber => null;

    #endregion

    #region IDevice Queries

    // flag to tell the simulation to simulate sending an exception message
    private void OnProductStatusFlagsChanged()
    { if (ConnectionState == ConnectionState.Connected)
      { Output(new ExceptionMessage {ExceptionCode = ExceptionCode.HardwareError, Parameter = (ushort)ProductStatusFlags});
      }
    }

    #endregion

    #region Task Interface

    // connects to the simulated device
    public Task<IConnectionResult> ConnectAsync() => Task.Factory.StartNew(Connect);

    // disconnects from the simulated device
    public Task<IConnectionResult> DisconnectAsync() => Task.Factory.StartNew(Disconnect);
      
    // the device will write bytes to the device
    //
    // NOTE: for the simulator, we need to treat "sent" as "simulater sending to the proxy". So the device "received" these bytes
    public Task<bool> SendAsync(IList<byte> bytes) => Task.Factory.StartNew(() => { return Send(bytes); });

    #endregion

    #region Service Logic

    // Connect
    // simulates the connect time and enters the connected state
    public IConnectionResult Connect()
    { lock (connectionStateLock)
      { switch (ConnectionState)
        { case ConnectionState.Connected: return new ConnectionResult();
          case ConnectionState.Disconnected:
            ConnectionState = ConnectionState.Connecting;
            // The lock is held through the simulated delay, so Send and Disconnect block for up to
            // SimulatedConnectTime (1 s) rather than seeing the Connecting state.
            Threads.Delay(SimulatedConnectTime);
            ConnectionState = ConnectionState.Connected;
            return new ConnectionResult();
          // Calls made while Connecting or Disconnecting get a failed result instead of waiting;
          // in practice the lock makes those states visible only to readers that do not take it.
          default: return new ConnectionResult{Problem=new Problem {Message = "Invalid state"}};
        }
      }
    }

    // Disconnect
    // simulates the disconnect time, resets the state and enters the disconnected state
    public IConnectionResult Disconnect()
    { lock (connectionStateLock)
      { switch (connectionState)
        { case ConnectionState.Connected:
            ConnectionState = ConnectionState.Disconnecting;
            Threads.Delay(SimulatedDisconnectTime);
            // Queues are cleared and variable subscriptions dropped before the state becomes
            // Disconnected, so a later Connect starts with no stale traffic or subscriptions.
            ResetState();
            ConnectionState = ConnectionState.Disconnected;
            return new ConnectionResult();
          case ConnectionState.Disconnected: return new ConnectionResult();
          default: return new ConnectionResult { Problem = new Problem { Message = "Invalid state" } };
        }
      }
    }

    // ResetState
    // clears the queues and the variable subscriptions
    protected virtual void ResetState()
    { lock (inputStreamQueueLock) while (inputStreamQueue.Count > 0) inputStreamQueue.Dequeue();
      lock (outputStreamQueueLock) while (outputStreamQueue.Count > 0) outputStreamQueue.Dequeue();
      lock (messageQueueLock) while (messageQueue.Count > 0) messageQueue.Dequeue();
      // Only variable subscriptions are cleared here; signal subscriptions, signalPeriod,
      // recording and transfer state survive a reconnect.
      foreach(var variable in Variables.Values) variable.IsSubscribed = false;
    }

    #endregion

    // OnPropertyChanged
    //
    // the simulation has to send the product name when we connect
    protected override void OnPropertyChanged(string propertyName)
    { base.OnPropertyChanged(propertyName);
      // Entering Connected sends the greeting as raw bytes, bypassing the message codec; the
      // doubled braces give a literal pair of braces around the stream encoding number, e.g.
      // "Freedom X {2}"; HermesGen3 firmware tags its greeting {a} instead.
      if (propertyName == "ConnectionState")
      { if (ConnectionState == ConnectionState.Connected)
        { string message;
          switch(StreamEncoding)
          { case StreamEncodingCode.Plie : message = "Invalid Command"; break;
            case StreamEncodingCode.HermesGen3 : message = "Freedom {0} {{a}}\r\n".Using(Product); break;
            default: message = "Freedom {0} {{{1}}}\r\n".Using(Product,(int)StreamEncoding); break;
          }
          
          Output(message.ToBytes());
        }
      }
    }

    // Send
    //
    // for the simulator, this Send() method is callable by any thread (normally only the source thread calls for each object)
    // for the simulator, Send() is used to simulate receiving and processing a response

    public bool Send(IList<byte> bytes)
    { lock (connectionStateLock)
      { // for sending spy clients
        // Spies see every block, even when the device is not connected and the block is rejected
        // below.
        SendSpy.Fire(bytes);

        switch(ConnectionState)
        { case ConnectionState.Connected: break;
          default:
            NotifyProblem(new Problem { Message = "Input attempted while not connected" });
            return false;
        }

        // buffer and post at most 1 description
        lock (inputStreamQueueLock) inputStreamQueue.Enqueue(bytes);
        try { streamSemaphore.Release(); } catch (Exception e) { OnProblem(e); }
      }
      return true;
    }

    #region Sub Classes Overrides (Device Specific)

    private void ProcessIncoming(Message message)
    { try
      { switch (message.MessageType)
        { case MessageType.Heartbeat: OnHeartbeat(message as HeartbeatMessage); break;
          case MessageType.Ping: OnPing(message as PingMessage); break;
          case MessageType.Console: OnConsole(message as ConsoleMessage); break;
          case MessageType.Query: OnQuery(message as QueryMessage); break;
          case MessageType.Disconnect: OnDisconnect(message as DisconnectMessage); break;
          case MessageType.VariableValuesRequest: OnVariableValuesRequest(message as VariableValuesRequestMessage); break;
          case MessageType.VariableSubscribeRequest: OnVaribleSubscribeRequest(message as VariableSubscribeRequestMessage); break;
          case MessageType.VariableValues: OnVariableValues(message as VariableValuesMessage); break;
          case MessageType.SignalStreamRequest: OnSignalStreamRequest(message as SignalStreamRequestMessage); break;
          case MessageType.DataTransferStartRequest: OnDataTransferStartRequest(message as DataTransferStartRequestMessage); break;
          case MessageType.DataTransferChunk: OnDataTransferChunk(message as DataTransferChunkMessage); break;
          case MessageType.SignalRecordSettingsRequest: OnSignalRecordSettingsRequest(message as SignalRecordSettingsRequestMessage); break;
          case MessageType.SignalRecordRequest: OnSignalRecordRequest(message as SignalRecordRequestMessage); break;
          case MessageType.SignalRecordInformation: OnSignalRecordInformation(message as SignalRecordInformationMessage); break;
          case MessageType.FirmwareUpdateStart: OnFirmwareUpdateStart(message as FirmwareUpdateStartMessage); break;
          default: OnLog("Unsupported message type: " + message.MessageType); break;
        }
      } catch (Exception e) { OnProblem(e); }
    }

    // sets the live signal values
    protected virtual void UpdateSignals(long ticks)
    {
    }

    // sets the signal values from a recording during playback
    protected virtual void UpdateSignals(SignalRecording recording, int playCursor)
    {
    }

    // updates the simulation variables
    protected virtual void UpdateVariables(long ticks, DateTime now)
    {
    }

    // Work (specific to each device, for example, update signals, etc)
    public virtual void Work(long ticks, DateTime now)
    { // process all incoming messages
      // The message queue lock is held while every handler runs, so the decode pipeline blocks on
      // enqueueing until this batch is processed.
      lock (messageQueueLock) while (messageQueue.Count > 0)
        { Message message = messageQueue.Dequeue();
          ProcessIncoming(message);
        }

      // update value signals
      UpdateSignals(ticks,now);
      
      // update simulation variables
      UpdateVariables(ticks,now);

      // service variable subscriptions
      ServiceSubscriptions(ticks,now);

      // service MS to host or Stream out for plots
      ServiceStream(ticks,now);

      // service any recording
      ServiceRecording(ticks,now);

      // service any data transfer
      ServiceTransfer(ticks,now);

      // service firmware update
      ServiceFirmware(ticks,now);
    }

    // UpdateSignals (override can set single values, but should also call this)
    //
    // here is where signals are set, typically at a 1 or 2 millisecond rate
    // for simulating data recording or streaming
    // these values also populate the Value fields in the signal table

    public void UpdateSignals(long ticks, DateTime now)
    { try
      { if (RecordStatus == RecordStatusCode.Playing)
        { UpdateSignals(Recording,playCursor++);
          // The cursor was already advanced past the sample just played, so playback ends right
          // after the last sample (cursor == Samples) and never reads beyond it.
          if (playCursor >= Recording.Samples)
          { // playback is complete
            RecordStatus = RecordStatusCode.Recorded;
          }            
          else
          { // send progress
            // Progress goes out only on every TicksPerProgressUpdate-th cycle; with 10 ticks of
            // about 10 ms that is roughly one message per 100 ms.
            if (ticks % TicksPerProgressUpdate == 0)
            { float percent = Recording.Samples == 0 ? 0 : ((float)playCursor / Recording.Samples) * 100;
              SetRecordState(RecordStatusCode.Playing,(byte)percent);
            }
          }
        }
        else
        { UpdateSignals(ticks);
        }
      }
      catch(Exception e) { OnProblem(e,"Error updating signals"); }
    }

    #endregion
    #region Subscription Servicing

    // ServiceSubscriptions
    //
    public void ServiceSubscriptions(long ticks, DateTime now)
    { // when the time is right
      foreach(var info in Variables.Values)
      { if (info.IsSubscribed && info.Variable.ValueWasChanged)
        { TimeSpan age = now-info.LastUpdate;
          // Updated resets LastUpdate, so a value changing every cycle is still sent at most once
          // per Period; an unchanged value is never resent, whatever its age.
          // The flag is cleared before the value is encoded, so a change made meanwhile is sent
          // next time rather than lost.
          if (age >= info.Period)
          { info.Updated();
            Output(new VariableValuesMessage { Variables = new Variable[] { info.Variable } });
          }
        }
      }
    }

    public void ServiceStream(long ticks, DateTime now)
    { if (signalPeriod!=0)
      { TimeSpan elapsed = now-lastSignal;

        // signalPeriod is in milliseconds from the stream request; zero turns the stream off.
        if (elapsed >= TimeSpan.FromMilliseconds(signalPeriod))
        { List<int> values = new List<int>();

          // use current signal Values to populate the signal frame
          foreach (var key in Signals.Keys)
          { var tracker = Signals[key];
            if (tracker.IsSubscribed)
            { int value = Signals[key].Signal.Value;
              // For the SByteKeys encoding the shift is 4, e.g. a raw 0x7F0 becomes 0x7F so it
              // fits a signed byte; the same shift is reported to the host in the stream response.
              if (signalShift>0) value >>= signalShift;
              values.Add(value);
            }
          }
                        
          if (values.Count>0)
          { switch(SignalEncoding)
            { case SignalEncodingCode.SByteKeys: Output(new SignalStreamSByteValuesMessage{Signals = values}); break;
              case SignalEncodingCode.ShortKeys: Output(new SignalStreamShortValuesMessage {Signals = values}); break;
              case SignalEncodingCode.IntKeys: Output(new SignalStreamIntValuesMessage {Signals = values}); break;
              case SignalEncodingCode.Values: Output(new SignalStreamValuesMessage {Signals = values}); break;
            }
          }

          // lastSignal moves to now, not by one period, so a late cycle does not cause a burst of
          // catch-up frames.
          lastSignal = now;
        }
      }      
    }

    public void EncodeSignalsTo(IDataStream stream, IList<int> signals)
    { // signals are encoded as bytes
      int index = 0;
      
      foreach(var key in Signals.Keys)
      { var tracker = Signals[key];
        if (tracker.IsSubscribed)
        { int value = signals[index++];
          var definition = SignalDefinitions[key];
          
          switch(definition.Length)
          { case 1 :
              if (definition.IsUnsigned) stream.WriteByte(value);
              else stream.WriteSByte(value);
              break;

            case 2:
              if (definition.IsUnsigned) stream.WriteUShort(value);
              else stream.WriteShort(value);
              break;

            default:
              // Only 1- and 2-byte signal definitions can be streamed; any other length aborts
              // encoding of the whole frame.
              throw new Exception("Unsupported signal length");
          }
        }          
      }
    }

    // the simulation never decodes signals
    public IList<int> DecodeSignalsFrom(IDataStream stream)
    { throw new NotSupportedException();
    }

    #endregion
    #region Recording

    public void ServiceRecording(long ticks, DateTime now)
    { switch(RecordStatus)
      { case RecordStatusCode.Recording:
          // get current signal values in same order as the list
          // collect any SimulatedSignals in order
          int[] trackerValues = new int[recordInformation.SignalIds.Count];
          int index = 0;
          // Samples are taken in recordInformation.SignalIds order, the same order the recording's
          // signals were added in; Record refuses ids that are not in Signals.
          foreach (byte id in recordInformation.SignalIds)
          { trackerValues[index++] = Signals[id].Signal.Value;
          }

          Recording.AddSample(trackerValues);

          // check for end of memory
          recordInformation.SampleCount++;
          // Recording stops once the recorded size passes RecordBufferSize (1 MiB).
          if (recordInformation.TotalBytes > RecordBufferSize)
          { RecordStatus = RecordStatusCode.Recorded;
          }
          else
          { // send progress message based on sample count (in a kind of fake way)
            // Sectors are counted as 64 bytes each plus one, e.g. 200 bytes gives 4 sectors;
            // Erasing then counts down one sector per work cycle.
            RecordedSectors = recordInformation.TotalBytes / 64 + 1;
            if (ticks % TicksPerProgressUpdate == 0)
            { int percent = 100;
              SetRecordState(RecordStatusCode.Recording,(byte)percent);
            }
          }
          break;

        case RecordStatusCode.Erasing:
          ErasedSectors++;
          // RecordedSectors is never zero when erasing from Recording (at least 1), but the Erase
          // request sets it to Samples/16, which is zero under 16 samples; then the first cycle
          // finishes the erase.
          if (ErasedSectors >= RecordedSectors)
          { ErasedSectors = 0;
            RecordStatus = RecordStatusCode.Erased;
          }
          else
          { if (ticks % TicksPerProgressUpdate == 0)
            { float percent = ((float)ErasedSectors / RecordedSectors) * 100;
              SetRecordState(RecordStatusCode.Erasing,(byte)percent);
            }
          }
          break;
      }
    }

    void SetRecordState(RecordStatusCode state, byte progress)
    { recordStatus = state;
      Output(new SignalRecordStatusMessage { Status = state, Progress = progress });
    }
    
    void OnRecordStateChanged()
    { Output(new SignalRecordStatusMessage { Status = recordStatus });
    }
    #endregion

    #region Transfer

    public void ServiceTransfer(long ticks, DateTime now)
    { // currently only transfers DOWN
      // Only downloads are pushed from here; uploads arrive through OnDataTransferChunk.
      if (PendingTransfer != null && PendingTransfer.IsDownload)
      { if (TransferBuffer.IsNullOrEmpty())
        { Output(new DataTransferChunkMessage()); // send end message
          TransferBuffer.Clear();
          PendingTransfer = null;
        }
        else
        { int length = Math.Min(128, TransferBuffer.Count);
          var chunk = TransferBuffer.Slice(0,length,false);
          TransferBuffer.RemoveRange(0,length);
          Output(new DataTransferChunkMessage { Chunk = chunk.ToList() });
        }
      }
    }
    #endregion

    #region Firmware Update

    public void ServiceFirmware(long ticks, DateTime now)
    { // firmware does a quick simulation of updating the firmware
      if (firmwareStatus != null)
      { firmwareStatus.Progress++;
        if (firmwareStatus.Progress > 100)
        { firmwareStatus.Progress = 0;
          firmwareStatus.State++;
        }
        
        // The Completed status is sent once before the status is dropped, so the host sees the
        // final state.
        Output(firmwareStatus);

        // when the simulation is done, set back to null
        if (firmwareStatus.State == FirmwareStateCode.Completed)
        { firmwareStatus = null; 
        }
      }
    }
    #endregion

    #region Simulated Queries

    protected MessageType MessageTypeOf(byte id) => codec.ToMessageType(id);
    protected byte MessageCodeOf(MessageType type) => codec.ToMessageCode(type);

    protected abstract IEnumerable<VariableDefinition> GetVariableDefinitions();
    protected abstract IEnumerable<Variable> GetVariables();

    protected abstract IEnumerable<SignalDefinition> GetSignalDefinitions();
    protected abstract IEnumerable<SignalInstance> GetSignals();

    protected abstract IEnumerable<NameValuePair> GetProperties();

    #endregion

    #region Variable and Signal Initializers

    // createVariables
    //
    // create a default set of variables based upon the variable and variablesDefinitions dictionary
    private void InitVariables()
    {
      // clear the dictionaries
      VariableDefinitions.Clear();
      Variables.Clear();

      // create definitions
      var variableDefinitions = GetVariableDefinitions();
      var variables = GetVariables();

      // With either list missing no variables exist, but codec definitions are left as they were.
      if (variableDefinitions == null || variables == null)
      { OnLog("No variables");
        return;
      }

      // encapsulate the variable and its definition
      foreach (var definition in variableDefinitions)
        codec.AddVariableDefinition(definition);

      foreach (var definition in variableDefinitions)
      { VariableDefinitions.Add(definition.Id,definition);
      }
        
      VariableDefinition definitionCheck;
      VariableInfo info;

      foreach (var variable in variables)
      { if (!VariableDefinitions.ContainsKey(variable.Id)) throw new Exception("Undefined variable");
        definitionCheck = VariableDefinitions[variable.Id];
        if (variable.Type != definitionCheck.Type || variable.Length != definitionCheck.Length) throw new Exception("Variable and definition do not match");

        // now encapsulate the variable and its definition
        info = new VariableInfo
               { Definition = definitionCheck,
                 Variable = variable
               };
        Variables.Add(variable.Id,info);
      }
    }

    // createSignals
    //
    // create an empty signal vector based upon the definition and codec
    private void InitSignals()
    { // clear the dictionaries
      SignalDefinitions.Clear();

      var signalDefinitions = GetSignalDefinitions();
      var signals = GetSignals();

      // establish some initialization (actually, we could load the definitions and send true if we have no problems)
      if (signalDefinitions == null || signals== null)
      { OnLog("No signals");
        return;
      }

      // export definitions
      foreach (var definition in signalDefinitions)
        SignalDefinitions.Add(definition.Id,definition);

      SignalDefinition definitionCheck;
      SignalTracker tracker;

      // encapsulate the variable and its definition
      foreach(var instance in signals)
      { if (!SignalDefinitions.ContainsKey(instance.Id)) throw new Exception("Undefined signal");
        definitionCheck = SignalDefinitions[instance.Id];

        // create a convenient simulated signal object that encandulates the definition, signal, and state of the signal
        tracker = new SignalTracker
                  { Definition = definitionCheck,
                    Signal = instance
                  };

        Signals.Add(instance.Id,tracker);
      }      
    }
    #endregion

    #region Status Querries

    protected virtual byte[] GetSummaryInfo()
    { return null;
    }

    public abstract byte SimulatedBatteryCharge { get; set; }

    #endregion
    #region Incoming Message Handlers

    // OnHeartbeat
    //
    // simple simulator-  echo it back
    internal virtual void OnHeartbeat(HeartbeatMessage message)
    { Output(message);
    }

    // OnPing
    //
    // simple simulator-  echo it back
    internal virtual void OnPing(PingMessage message)
    { Output(message);
    }

    // OnConsole
    //
    // control requests and stuff just for testing with the AT tool options
    internal virtual void OnConsole(ConsoleMessage message)
    { var split = message.Content.ToLower().Split();
      // Split with no arguments on empty content yields one empty string, so an empty console line
      // falls to "Unrecognized command" rather than returning here.
      if (split.Length == 0) return;

      var command = split[0];
      var args = split.Length>1 ? split[1] : string.Empty;

      switch(command)
      { case "?": 
          Output("dump echo ex! error inject bad disc"); 
          break;

          case "dump":
            Output("not supported yet");
            break;

          case "echo":
            Output(args); 
            break;

          case "ex!":
            Output("Sending an exception...");
            Output(new ExceptionMessage {Description = args});
            break;

          case "error":
            Output("Sending an exception...");
            Output(new ExceptionMessage { ExceptionCode = ExceptionCode.LogicError});
            break;

          case "inject":
            Output("Injecting bytes into output stream...");
            Output(args.ToBytes());
            break;

          case "bad":
            Output("Sending a mal-encoded message...");
            Output(new ConsoleMessage { Content = "This is bad", SimulateBadEncode = true});
            break;

          case "disc":
            DisconnectCommand.Execute(null);
            break;

          default:
            Output("Unrecognized command");
            break;
        }
    }

    // OnQuery
    //
    // answers each of the queried items
    internal virtual void OnQuery(QueryMessage message)
    { foreach(QueryCode code in message.QueryCodes)
      { switch(code)
        { case QueryCode.ProductSummary: Output(GetSummary()); break;
          // The property and definition listings are handed to Threads.Invoke, each ending with an
          // end marker so the host knows the list is complete.
          case QueryCode.Properties: Threads.Invoke(()=>{ foreach(var property in GetProperties()) Output(new PropertyMessage { Name = property.Name,Value = property.Value}); Output(new PropertiesEndMessage());}); break;
          case QueryCode.VariableDefinitions: Threads.Invoke(()=>{ foreach (var variableDefinition in GetVariableDefinitions()) Output(new VariableDefinitionMessage { Definition = variableDefinition}); Output(new VariableDefinitionsEndMessage());}); break;
          case QueryCode.SignalDefinitions: Threads.Invoke(()=>{ foreach (var signalDefinition in GetSignalDefinitions()) Output(new SignalDefinitionMessage { Definition = signalDefinition}); Output(new SignalDefinitionsEndMessage());}); break;
          case QueryCode.SignalRecordStatus: Output(new SignalRecordStatusMessage {Status = RecordStatus}); break;
          // Before any recording or loaded playback, the query is answered with an exception
          // message.
          case QueryCode.SignalRecordInformation: if (recordInformation == null) Output(new Exception("Nothing is recorded")); else Output(recordInformation); break;
        }
      }
    }

    // OnDisconnect
    //
    // the host asked us to disconnect
    internal virtual void OnDisconnect(DisconnectMessage message)
    { DisconnectAsync();
    }

    private ProductSummaryMessage GetSummary()
    { return new ProductSummaryMessage
      { Product = Product,
        Protocol = MessageProtocol,
        Info = GetSummaryInfo()
      };
    }

    // OnVariableValuesRequest
    private void OnVariableValuesRequest(VariableValuesRequestMessage message)
    { List<Variable> variables = new List<Variable>();
      foreach (var id in message.VariableIds)
      { if (Variables.ContainsKey(id))
        { if (Variables[id].Definition.IsWriteOnly)
          { // write only variables cannot be read, so report the request
            Output(new Exception("Value of writeonly variable was requested"));
          }
          else variables.Add(Variables[id].Variable);
        }
        else OnProblem("Invalid variable id {0}".Using(id));
      }

      // No reply is sent when none of the ids gave a readable value.
      if (variables.Count > 0) Output(variables.ToArray());
    }

    // OnVariableSubscribeRequest
    //
    // request
    //      (1-byte Id,2-byte period) requests
    //
    // response
    //  (byte/byte Id/Error,2-byte period,variable) responses
    private void OnVaribleSubscribeRequest(VariableSubscribeRequestMessage message)
    { var response = new VariableSubscribeResponseMessage();
        
      foreach (var request in message.Requests)
      { // return default message and our standard invalid message problem
        // The first unknown or non-subscribable id stops the whole request: no response is sent,
        // though periods already set for earlier ids stay set.
        if (!Variables.ContainsKey(request.Id))
        { OnProblem("Invalid message id {0}".Using(request.Id));
          Output(new ExceptionMessage { ExceptionCode = ExceptionCode.InvalidMessageContent});
          return;
        }
          
        // get variable information
        var info = Variables[request.Id];

        // return default message and our standard invalid message problem
        if (!info.Definition.IsSubcribable)
        { OnProblem("Variable is not subscribable {0}".Using(info));
          Output(new ExceptionMessage { ExceptionCode = ExceptionCode.InvalidMessageContent});
          return;
        }
          
        // save request
        var period = TimeSpan.FromMilliseconds(request.Period);
        info.Period = period;
        
        // setup outgoing for subscribe
        response.Responses.Add(new SubscribeResponse { Id = request.Id,Period = request.Period,Value = info.Variable});

        // force immediate delivery on subscribe
        if (info.Period > TimeSpan.Zero) 
          info.Updated(); // force subscription update
      }

      // send the responses
      Output(response);
    }

    // OnVariableValues
    //
    // non-conventional streaming version with no response expected
    private void OnVariableValues(VariableValuesMessage message)
    { VariableInfo info;

      foreach (var variable in message.Variables)
      { if (!Variables.ContainsKey(variable.Id)) 
        { OnProblem("Invalid variable id {0}".Using(variable.Id));
          continue;
        }

        // get variable info
        info = Variables[variable.Id];
        // Read-only variables are reported and skipped, so the rest of the message is still
        // applied.
        if (info.Definition.IsReadOnly)
        { OnProblem("Variable is read only! {0}".Using(info));
        }
        else
        { // copy the stream variable into our local device variable
          info.Variable.CopyValueFrom(variable);

          // log the transaction
          OnLog("{0}={1}".Using(info.Definition.Name,variable));
          // Each accepted write is acknowledged with its own response carrying just that id.
          Output(new VariableValuesResponseMessage { VariableIds = new byte[]{variable.Id} });
        }
      }
    }

    // OnSignalStreamRequest
    //
    // enables signal streaming
    private void OnSignalStreamRequest(SignalStreamRequestMessage message)
    { // reset all subscriptions
      // A new request replaces the previous subscription set, so only the listed signals are
      // streamed.
      foreach(var tracker in Signals.Values)
        tracker.IsSubscribed = false;
        
      // setup subscriptions
      List<SignalInfo> signals = new List<SignalInfo>();
      signalPeriod = message.FramePeriod;
      // Signals shrink by 4 bits for signed-byte frames and are left whole otherwise;
      // ServiceStream applies the same shift.
      signalShift = SignalEncoding == SignalEncodingCode.SByteKeys ? (byte)4 : (byte)0;

      // send streaming prep query response and fill out SS
      foreach(var id in message.SignalIds)
      { if (!Signals.ContainsKey(id))
        { OnProblem("Invalid signal id {0}".Using(id));
          continue;
        }

        var tracker = Signals[id];
        tracker.IsSubscribed=true;

        signals.Add(new SignalInfo {Id = id, Shift = signalShift});
      }
      
      // cue signal streaming which will occur in the larger WORK function
      Output(new SignalStreamResponseMessage { FramePeriod = message.FramePeriod, Signals = signals });
    }
    #endregion

    #region Transfer

      private void OnDataTransferStartRequest(DataTransferStartRequestMessage message)
    { if (PendingTransfer !=null)
      { if (message.TransferBuffer==DataTransferBufferCode.None)
        { Output(new DataTransferStartResponseMessage { TransferId = message.TransferId});

          if (RecordStatus == RecordStatusCode.Loading)
          { // just reset the state of everything
            playbackInformation = null;
            recordInformation = null;
            Recording = null;
            RecordStatus = RecordStatusCode.Erasing;
          }

          PendingTransfer = null;
          TransferBuffer.Clear();

          return;
        }

        Output(new Exception("Already transferring"));
        return;
      }
        
      // Rejection is one-shot: the flag clears itself so only the next request is refused.
      if (RejectNextTransferRequest)
      { RejectNextTransferRequest = false;
        OnLog("Rejecting transfer");
        Output(new DataTransferStartResponseMessage { TransferId = message.TransferId, IsNotReadyToTransfer = true});
      }
      else
      { PendingTransfer = message;

        // make up a range of 1000 if 0 was given
        if (PendingTransfer.IsDownload && message.Count == 0)
        { message.Count = 1000;
        }

        // compute count
        uint count;
        if (PendingTransfer.IsDownload)
        { switch(PendingTransfer.TransferBuffer)
          { case DataTransferBufferCode.Accumulator: count = message.Count * GetRecordLength(DataTransferBuffer.Accumulator); break;
            case DataTransferBufferCode.TroubleLog: count = message.Count * GetRecordLength(DataTransferBuffer.TroubleLog); break;
            case DataTransferBufferCode.Cadence: count = message.Count * GetRecordLength(DataTransferBuffer.Cadence); break;
            default: count = message.Count; break;
          }
        }
        else count = message.Count;

        // initialize for download transfer
        Output(new DataTransferStartResponseMessage { TransferId = PendingTransfer.TransferId, Length = (int)count });

        // bail out if we are metered and just wait for ready
        if (PendingTransfer.IsMetered)
        { Output(new DataTransferReadyMessage());
        }
        else
        { // we load the transfer buffer all at once
          switch(PendingTransfer.TransferBuffer)
          { case DataTransferBufferCode.TroubleLog: TransferBuffer.Clear(); TransferBuffer.AddRange(GetTroubleLogData(message.Start,message.Count)); break;
            case DataTransferBufferCode.Accumulator: TransferBuffer.Clear(); TransferBuffer.AddRange(GetAccumulatorData(message.Start,message.Count)); break;
            case DataTransferBufferCode.Cadence: TransferBuffer.Clear(); TransferBuffer.AddRange(GetCadenceData(message.Start,message.Count)); break;
            // Application storage may be null until the host uploads some, which gives an empty
            // download.
            case DataTransferBufferCode.ApplicationStorage: TransferBuffer.Clear(); if (ApplicationStorage!=null) TransferBuffer.AddRange(ApplicationStorage); break;
            // Recording is null before anything is recorded or loaded; the host is then told so
            // and gets an empty download.
            case DataTransferBufferCode.Recording : TransferBuffer.Clear();  if (Recording!=null) TransferBuffer.AddRange(Recording.ToRaw()); else Output(new Exception("No recording")); break;

            default:
              TransferBuffer.Clear();
              // Unknown buffers get a test pattern of the low byte of the index, e.g. 300 bytes
              // run 0..255 then 0..43.
              for(uint ub=0; ub < message.Count; ub++)
              { TransferBuffer.Add((byte)ub);
              }
              break;
          }
        }
      }
    }

    private void OnDataTransferChunk(DataTransferChunkMessage message)
    { if (message.Chunk.IsNullOrEmpty())
      { var transferComplete = new DataTransferCompleteMessage();

        // An end chunk with no pending transfer throws here, which ProcessIncoming reports.
        switch(PendingTransfer.TransferBuffer)
        { case DataTransferBufferCode.ApplicationStorage : 
            ApplicationStorage = TransferBuffer.ToList();
            var bytes = new ByteStream();
            // The completion carries a 2-byte hash of the new storage; the 32-bit CRC is cut to
            // its low 16 bits.
            bytes.WriteUShort(GetHash(ApplicationStorage));
            transferComplete.BufferInfo = bytes.ToArray();
            OnLog("Saving app storage");
            LocalStorage.Set(StorageType.System,AppStoreName,ApplicationStorage.Obfuscated(0),false);
            break;

          case DataTransferBufferCode.Recording:            
            // Loading a recording needs the record information sent first, which puts the device
            // in Loading; without it the transfer stays pending and no completion is sent.
            if (playbackInformation == null)
            { Output(new Exception("No playback settings have been set"));
              return;
            }

            try 
            { Recording = new SignalRecording();
              Recording.StartTimeUtc = playbackInformation.StartTime;
              Recording.Period = playbackInformation.Period;
              // Raw data is decoded with the announced sample count and signal ids; on failure the
              // recording is dropped while the status stays Loading.
              Recording.FromRaw(TransferBuffer,playbackInformation.SampleCount,null,playbackInformation.SignalIds,null);
              RecordStatus = RecordStatusCode.Recorded;
              recordInformation = playbackInformation;
              playbackInformation = null;
            }
            catch (Exception e) { Recording = null; OnProblem(e); }
            break;
        }

        PendingTransfer = null;
        TransferBuffer.Clear();
        Output(transferComplete);
      }
      else
      { TransferBuffer.AddRange(message.Chunk);
        // slow things down like they would be in a real metered transfer
        Threads.Delay(TimeSpan.FromMilliseconds(5));
        Output(new DataTransferReadyMessage());
      }
    }

    // OnSignalRecordSettingsRequest
    private void OnSignalRecordSettingsRequest(SignalRecordSettingsRequestMessage message)
    { recordSettings = message;
      Output(new SignalRecordSettingsResponseMessage { Period = message.Period, SignalIds = message.SignalIds});
    }

    // OnSignalRecordRequest
    private void OnSignalRecordRequest(SignalRecordRequestMessage message)
    { if (RecordStatus == RecordStatusCode.Erasing)
      { OnProblem("Please wait for erase to complete");
        Output(new SignalRecordResponseMessage { Response = RecordResponseCode.Ignored});
        return;
      }

      switch(message.Request)
      { case RecordRequestCode.Record:
          if (RecordStatus != RecordStatusCode.Ready)
          { OnProblem("Record state is not ready");
            Output(new SignalRecordResponseMessage { Response = RecordResponseCode.Ignored});
            return;
          }

          // Settings must be received before recording; a later settings request changes only
          // future recordings.
          if (recordSettings==null)
          { OnProblem("Recording is not set up");
            Output(new SignalRecordResponseMessage { Response = RecordResponseCode.Ignored});
            return;
          }

          // ServiceRecording samples each signal every cycle, so every id must be simulated.
          if (recordSettings.SignalIds.Any(id => !Signals.ContainsKey(id)))
          { OnProblem("Recording names an unknown signal");
            Output(new SignalRecordResponseMessage { Response = RecordResponseCode.Ignored});
            return;
          }

          recordInformation = new SignalRecordInformationMessage
          { Period = recordSettings.Period,
            SignalIds = recordSettings.SignalIds,
            StartTime = DateTime.UtcNow
          };
          
          Recording = new SignalRecording();
          foreach(var id in recordSettings.SignalIds)
            Recording.AddSignal(id);

          // Starting at 1 sector ensures an erase right after recording always takes at least one
          // cycle.
          RecordedSectors = 1;
          RecordStatus = RecordStatusCode.Recording;
          break;
      
        case RecordRequestCode.Stop:
          switch(RecordStatus)
          { case RecordStatusCode.Recording:
            case RecordStatusCode.Playing:
              RecordStatus = RecordStatusCode.Recorded;
              break;

            default:
              OnProblem("Stop is not valid in this state");
              Output(new SignalRecordResponseMessage { Response = RecordResponseCode.Ignored});
              return;
          }
          break;      
        
        case RecordRequestCode.Erase:
          switch(RecordStatus)
          { case RecordStatusCode.Recorded : 
              // convert the number of samples to the number of sectors in the erase map
              RecordedSectors = (uint)Recording.Samples/16;

              playbackInformation = null;
              recordInformation = null;
              Recording = null;
              RecordStatus = RecordStatusCode.Erasing;
              break;

            default:
              OnProblem("Erase is not valid in this state");
              Output(new SignalRecordResponseMessage { Response = RecordResponseCode.Ignored});
              return;
          }                      
          break;

        case RecordRequestCode.Play:
          if (RecordStatus != RecordStatusCode.Recorded)
          { OnProblem(new Exception("No playback data"));
            Output(new SignalRecordResponseMessage { Response = RecordResponseCode.Ignored});
            return;
          }
          Diagnostics.Assert(Recording != null);

          playCursor = 0;
          RecordStatus = RecordStatusCode.Playing;
          break;
      }
        
      // Only reached on success; every refusal above returns after sending Ignored.
      Output(new SignalRecordResponseMessage { Response = RecordResponseCode.Accepted});
    }

    private void OnSignalRecordInformation(SignalRecordInformationMessage message)
    { if (RecordStatus != RecordStatusCode.Ready)
      { Output(new Exception("Invalid record state"));
        return;
      }

      playbackInformation = message;
      RecordStatus = RecordStatusCode.Loading;
    }
    #endregion

    #region Optional Device Specific Helpers

    protected virtual IList<byte> GetTroubleLogData(uint start, uint count)
    { return null;
    }

    protected virtual IList<byte> GetAccumulatorData(uint start, uint count)
    { return null;
    }

    protected virtual IList<byte> GetCadenceData(uint start, uint count)
    { return null;
    }

    protected virtual uint GetRecordLength(DataTransferBuffer buffer)
    { return 0;
    }

    #endregion

    #region firmware update

    private void OnFirmwareUpdateStart(FirmwareUpdateStartMessage message)
    { // if we're already busy, ignore this request
      // A second start request during an update is refused; the first update carries on.
      if (firmwareStatus != null)
      { Output(new Exception("Update already in progress"));
        return;
      }

      // start fake firmware update
      firmwareStatus = new FirmwareUpdateStatusMessage { State = FirmwareStateCode.Erasing};
    }

    #endregion

    #region Utilities

    protected uint GetHash(IList<byte> buffer)
    { return buffer.Crc();
    }

    protected uint GetHash<T>(IEnumerable<T> list) where T : IEncodable
    { if (list == null) return 0;

      var stream = new ByteStream();
      foreach (var item in list) item.Encode(stream);
      return stream.ToArray().Crc();
    }

    // queues encoded bytes for the observers
    private void Output(IList<byte> stream)
    { lock (outputStreamQueueLock) outputStreamQueue.Enqueue(stream);
      try { streamSemaphore.Release(); } catch (Exception e) { OnProblem(e); }
    }

    protected void Output(Message message)
    { var block = codec.EncodeMessage(message);
      messagesToStream.OnNext(block);
    }

    protected void Output(string message)
    { Output(new ConsoleMessage { Content = message });
    }

    protected void Output(Exception exception)
    { Output(new ExceptionMessage { Description = exception.Message });
    }

    protected void Output(params Variable[] variables)
    { Output(new VariableValuesMessage { Variables = variables });
    }

    protected void Press(ButtonType type, ButtonPress press)
    { Output(new ButtonStateMessage { ButtonType = type, ButtonPress = press });
    }

    private void Speak(IFrameCodec codec)
    { // define the pipeline that splits incoming bytes into frames and decodes them into messages
      // The incoming pipeline spreads byte blocks into single bytes and splits them on the frame
      // codec's delimiter, so a frame may span several Send calls and one Send may carry several
      // frames.
      streamToMessages
        .Spread()
        .Split(codec.Delimiter, false, false, false, 0)
        .SubscribeEx(frame =>
        { // we've got 1 frame at least, so lets decode it
          var decoded = codec.Decode(frame, true);
          if (decoded == null)
          { OnProblem("Message decode block is null.  Disconnecting.");
            // Any frame that fails to decode ends the session; Wait blocks this pipeline until
            // Disconnect returns, so no later frame is queued against a connection being torn
            // down.
            DisconnectAsync().Wait();
            return;
          }

          var result = this.codec.DecodeMessage(decoded);

          if (result.Success)
          { // we have decode, so buffer the incoming message and call the host coordinator thread
            // Decoded messages are only queued here; they are handled on the work thread by Work,
            // so all handlers run on one thread and see device state between work cycles.
            lock (messageQueueLock) messageQueue.Enqueue(result.Message);            
          }
          else
          { OnProblem("Message decode failed.  Disconnecting.");
            DisconnectAsync().Wait();
          }
        });

      // define the pipeline that turns outgoing messages into encoded frames and then into output bytes
      messagesToStream.SubscribeEx(block =>
        { // encode the message into a valid stream packet
          // Outgoing messages go through the same frame codec as incoming ones and end in the
          // output queue, which ProcessStreamQueues hands to the observers.
          var encodedMessage = codec.Encode(block, true, true);          
          Output(encodedMessage);
        });
    }

    // SaveVariables
    //
    // we save all of the variables that are not write only.
    protected void SaveVariables()
    { // save in case we crash
      // The background task token keeps the app alive long enough to finish writing, whether or
      // not the save fails.
      int token = Backgrounding.StartBackgroundTask();
      try
      { OnLog("Saving variables");
        var stream = new ByteStream();
          
        stream.WriteByte(VariableStoreVersion);

        foreach(var info in Variables.Values)
        { if (info.Definition.IsWriteOnly) continue;
          stream.WriteByte(info.Variable.Id);
          stream.WriteByte((byte)info.Variable.Type);
          info.Variable.EncodeValueTo(stream);
        }

        var store = stream.ToArray();

        store.Obfuscate(VariableStoreSeed);
        LocalStorage.Set(StorageType.System,VariableStoreName,store,true);
      }
      catch (Exception e) { OnProblem(e.ToProblem()); }
      finally { Backgrounding.EndBackgroundTask(token); }
    }

    // LoadVariables
    //
    // load the variables that are not write only.
    protected void LoadVariables()
    { try
      { var store = LocalStorage.Get(StorageType.System,VariableStoreName,true);
        // The same call that hides the data on save restores it on load, so the seed must match
        // between the two.
        store.Obfuscate(VariableStoreSeed);
        if (!store.HasElements())
        { OnLog("No persisted variables");
          return;
        }
        var stream = new ByteStream(store);

        var storeVersion = stream.ReadByte();
        // A version mismatch skips the whole store and keeps the defaults.
        if (storeVersion != VariableStoreVersion)
        { OnProblem("Persisted variable file is the wrong version");
        }
        else
        { while(stream.RemainingBytes > 0)
          { byte id = stream.ReadByte();
            var type = (VariableTypeCode)stream.ReadByte();
            // The store holds no value lengths, so an entry for an unknown id or of another type
            // cannot be stepped over; loading stops there and the variables after it keep their
            // defaults rather than values read from the wrong place.
            if (Variables.ContainsKey(id))
            { var variable = Variables[id].Variable;
              if (variable.Type == type)
              { var problem = variable.DecodeValueFrom(stream);
                if (problem!=null) OnProblem(problem);
              }
              else
              { OnLog("Variable {0} type does not match".Using(variable.Name));
                return;
              }
            }
            else return;
          }

          Diagnostics.Assert(stream.RemainingBytes == 0,"Extra bytes in variables data file");
        }
      }
      catch (Exception e) { OnProblem(e.ToProblem()); }
    }
    #endregion

    #region Event Firing

    protected void OnConnectionError(ConnectionError error) => ConnectionErrors.Fire(error);
    protected void OnLog(string message) { if (IsLogging) LogMessage.Fire(message); }

    private void OnProblem(IProblem problem) => Problems.Fire(problem);
      
    private void OnProblem(string message) => OnProblem(new Problem { Message = message });
      
    private void OnProblem(Exception e, string message = null, object subject = null) => OnProblem(e.ToProblem(message,subject));
      

    #endregion

    // RecordStatus
    protected RecordStatusCode RecordStatus { get => recordStatus; set => Property.Set(ref recordStatus, value, OnRecordStateChanged, OnPropertyChanged, "RecordStatus"); }
    
    protected IList<byte> ApplicationStorage { get; set; }

    private DataTransferStartRequestMessage PendingTransfer { get; set; }

    public Property<ConnectionState> ConnectionStateProperty { get; private set; }
    public Property<bool> IsConnectedProperty { get; private set; }
    public Property<bool> IsLoggingProperty { get; private set; }
    public Property<bool> RejectNextTransferRequestProperty { get; private set; }

    public static bool IsLoggingPropertyChanges;

    private void CreateProperties()
    { ConnectionStateProperty = Property.Capture(this,() => ConnectionState,IsLoggingPropertyChanges);
      IsConnectedProperty = Property.Capture(this,() => IsConnected,IsLoggingPropertyChanges);
      IsLoggingProperty = Property.Capture(this,() => IsLogging,IsLoggingPropertyChanges);
      RejectNextTransferRequestProperty = Property.Capture(this,()=>RejectNextTransferRequest,IsLoggingPropertyChanges);
    }

    // hard coded store names
    private string VariableStoreName => "SIMVARS{0}".Using(Product.ToString()[0]);
      
    // hard coded store names
    private string AppStoreName => "SMAPST{0}".Using(Product.ToString()[0]);

    private static readonly byte VariableStoreVersion = 0x00;

    // hard coded seed for variables file
    private static readonly uint VariableStoreSeed = 0x00;

    private object connectionStateLock = new object();

    private ConnectionState connectionState;
    private bool isLogging;
    private bool rejectNextTransferRequest;
    private ulong productStatusFlags;
    
    protected ushort signalPeriod;
    protected byte signalShift;


    private RecordStatusCode recordStatus;
    /// <summary>
    /// Recording stops past this many bytes (1 MiB).
    /// </summary>
    private uint RecordBufferSize = 1048576; // 1M
    
    private MessageCodec codec;

    // queues
    private object
      inputStreamQueueLock = new object(),
      outputStreamQueueLock = new object(),
      messageQueueLock = new object();

    private Queue<IList<byte>> inputStreamQueue;
    private Queue<IList<byte>> outputStreamQueue;
    private Queue<Message> messageQueue;

    private SemaphoreSlim streamSemaphore = new SemaphoreSlim(0);
    private SemaphoreSlim workSemaphore = new SemaphoreSlim(0);

    // static messagees
    private SignalRecordSettingsRequestMessage recordSettings;
    private SignalRecordInformationMessage recordInformation;
    private SignalRecordInformationMessage playbackInformation; // used for offload
    private SignalRecording Recording;
    private int playCursor = 0;
    private uint RecordedSectors;
    private uint ErasedSectors;
    private FirmwareUpdateStatusMessage firmwareStatus;

    List<byte> TransferBuffer = new List<byte>();
    private int TicksPerProgressUpdate = 10;
    /// <summary>
    /// The work loop's nominal cycle; signal, stream, progress and transfer rates all count in
    /// these cycles.
    /// </summary>
    private TimeSpan WorkCyclePeriod = TimeSpan.FromMilliseconds(10);

    // message passing
    private Pipe<IList<byte>> streamToMessages;
    private Pipe<IList<byte>> messagesToStream;
  }
}
