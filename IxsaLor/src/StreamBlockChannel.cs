/*
 * Wraps a stream device as a block channel: it waits for a StreamEncodingDetector to name the
 * stream encoding, then builds a frame codec and a pipe that cuts incoming bytes at the codec
 * delimiter, decodes each frame and passes the resulting blocks to observers. Outgoing blocks are
 * encoded by the same codec and written to the device. ChannelState moves to Operational once a
 * supported encoding is detected, back to Idle when the device disconnects or aborts, and to
 * Disposed at the end. One async lock serializes SendAsync, Dispose and disconnect teardown, so a
 * send never sees a half-built or half-torn-down codec.
 */
namespace IxsaLor
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Linq;
   using System.Threading.Tasks;
   using FrameworkExtensions;
   using IxsaLor.Session;

   /// <summary>
   /// Channel that works with IBlocks in a stream header and communicate using IDevice
   /// </summary>
   public class StreamBlockChannel : Observable<IList<byte>>, IBlockChannel, INotifyPropertyChanged, IDisposable, ILogSource
   {
      #region Constructors and Destructor

      /// <summary>
      /// Initializes a new instance of the <see cref="StreamBlockChannel" /> class.
      /// </summary>
      /// <param name="device">Underlying device used to receive/send data.</param>
      /// <param name="takeOwnershipOfDevice">Will dispose of it</param>
      /// <param name="isSerialPort">True if the underlying device is a serial port</param>
      /// <param name="isDetectingLegacy">True if legacy blocks should also be detected</param>
      public StreamBlockChannel(IStreamDevice device, bool takeOwnershipOfDevice, bool isSerialPort = false, bool isDetectingLegacy = false)
      {
         if (device == null) throw new ArgumentNullException("device");
         // Properties are captured before anything else so the ChannelState and StreamEncoding
         // setters have their Property objects when later events fire.
         CreateProperties();
         Device = device;
         ownsDevice = takeOwnershipOfDevice;

         // Diagnostics.Fail reports when the device is not disconnected at this point.
         if (Device.ConnectionState != ConnectionState.Disconnected)
            Diagnostics.Fail("Stream device is not disconnected");

         Device.ConnectionStateProperty.HasChangedTo += OnDeviceConnectionStateChanged;
         // Device bytes and device problems are subscribed for the channel's whole life, but bytes
         // are only forwarded into the pipe while Operational.
         deviceSubscription = Device.SubscribeEx(OnDeviceBytesReceived, OnDeviceError, OnDeviceCompleted, OnDeviceProblem);

         // PreambleTimeout is read here, so changing the static value only affects channels
         // constructed afterwards.
         Detector = new StreamEncodingDetector(Device, PreambleTimeout, isSerialPort, isDetectingLegacy);
         Detector.Detected += OnEncodingDetected;
         Detector.LogMessage += OnLog;
      }
      #endregion

      #region Dispose Pattern

      /// <summary>
      /// Because this is async void, the caller cannot wait for teardown to finish, and the lock
      /// makes it wait behind any send in progress.
      /// </summary>
      public async void Dispose()
      {
         using (await stateLock.LockAsync().ConfigureAwait(false))
         {
            if (IsDisposed == false)
            {
               Device.ConnectionStateProperty.HasChangedTo -= OnDeviceConnectionStateChanged;
               if (deviceSubscription != null)
               {
                  deviceSubscription.Dispose();
                  deviceSubscription = null;
               }

               // Detector is unhooked and disposed before ShutDown so no new detection can rebuild
               // the codec while the channel is being torn down.
               if (Detector != null)
               {
                  Detector.LogMessage -= OnLog;
                  Detector.Detected -= OnEncodingDetected;
                  Detector.Dispose();
                  Detector = null;
               }

               ShutDown();

               // Setting Disposed after ShutDown, which tears down only an Operational channel,
               // makes later SendAsync calls return false and repeated Dispose calls do nothing.
               ChannelState = ChannelState.Disposed;

               // The device is disposed only when ownership was taken in the constructor, but the
               // reference is dropped either way.
               if (Device != null)
               {
                  if (ownsDevice)
                     Device.Dispose();
                  Device = null;
               }
            }
         }
      }

      /// <summary>
      /// Both callers hold stateLock. An Idle channel is left untouched; an Operational one loses
      /// its codec, pipe and subscription, and its encoding goes back to Unknown.
      /// </summary>
      private void ShutDown()
      {
         if (IsOperational)
         {
            if (FrameCodec != null)
            {
               FrameCodec.Problems -= OnCodecProblem;
               FrameCodec = null;
            }

            // ReSharper disable once ConvertIfStatementToConditionalTernaryExpression
            if (PipeSubscription != null)
            {
               PipeSubscription.Dispose();
               PipeSubscription = null;
            }

            PipeFromDevice = null;

            StreamEncoding = StreamEncodingCode.Unknown;
            ChannelState = ChannelState.Idle;
         }
      }
      #endregion

      #region Public Properties

      public ChannelState ChannelState
      {
         get
         {
            return channelState;
         }
         set
         {
            Property.Set(ref channelState, value, OnPropertyChanged, ChannelStateProperty);
         }
      }

      public StreamEncodingCode StreamEncoding
      {
         get
         {
            return streamEncoding;
         }
         set
         {
            Property.Set(ref streamEncoding, value, OnPropertyChanged, StreamEncodingProperty);
         }
      }

      /// <summary>
      /// Gates every message passed to OnLog, including those from the detector.
      /// </summary>
      public bool IsLogging
      {
         get
         {
            return isLogging;
         }
         set
         {
            isLogging = value;
         }
      }

      /// <summary>
      /// When false, device errors, device completion and failures inside OnDeviceBytesReceived are
      /// silently dropped.
      /// </summary>
      public bool ForwardDeviceProblems
      {
         get; set;
      }

      /// <summary>
      /// When set, counts raw bytes on every receive, including bytes that arrive before the
      /// channel is operational, plus one message per successfully decoded block; null disables
      /// counting.
      /// </summary>
      public SessionCommunicationsStatus IncomingStatus
      {
         get; set;
      }

      /// <summary>
      /// When set, counts one message and the encoded byte count per send; blocks the codec fails
      /// to encode are not counted.
      /// </summary>
      public SessionCommunicationsStatus OutgoingStatus
      {
         get; set;
      }

      private bool IsOperational
      {
         get
         {
            return ChannelState == ChannelState.Operational;
         }
      }
      #endregion

      #region Public Methods

      /// <summary>
      /// Send a block of information using a IDevice.
      /// </summary>
      /// <param name="block">Information to send.</param>
      public async Task<bool> SendAsync(IList<byte> block)
      {
         // SendSpy fires before the lock and the state checks, so spies also see blocks that end
         // up not being sent.
         SendSpy.Fire(block);

         using (await stateLock.LockAsync().ConfigureAwait(false))
         {
            if (IsDisposed)
            {
               Diagnostics.Fail("Write attempt after disposal");
               return false;
            }

            if ( IsOperational == false )
            {
               NotifyProblem(new Problem { Message = "Send attempted while not operational" });
               return false;
            }

            // A null result from the codec makes SendAsync return false without touching the
            // device or the counters.
            IList<byte> encoded = FrameCodec.Encode(block, true, true);
            if ( encoded == null )
            {
               return false;
            }

            if (OutgoingStatus != null)
            {
               OutgoingStatus.Messages++;
               OutgoingStatus.Increment(encoded.Count);
            }

            // The device write is awaited while the lock is held, so concurrent sends go out one
            // at a time and a shutdown cannot happen mid-write.
            return await Device.SendAsync(encoded).ConfigureAwait(false);
         }
      }

      /// <summary>
      /// Notify subscribers here when a property changed
      /// </summary>
      protected void OnPropertyChanged(string propertyName)
      {
         PropertyChanged.Fire(this, propertyName);
      }
      #endregion

      #region Event Handlers

      /// <summary>
      /// Only Disconnected and Aborted shut the channel down; every other connection state is
      /// ignored here.
      /// </summary>
      private async void OnDeviceConnectionStateChanged(ConnectionState state)
      {
         switch (state)
         {
            case ConnectionState.Disconnected:
            case ConnectionState.Aborted:
               using (await stateLock.LockAsync().ConfigureAwait(false))
               {
                  if (IsOperational)
                  {
                     ShutDown();
                  }
               }
               break;
         }
      }

      /// <summary>
      /// This runs on the device's callback without taking stateLock.
      /// </summary>
      private void OnDeviceBytesReceived(IList<byte> bytes)
      {
         try
         {
            if ( IncomingStatus != null)
            {
               IncomingStatus.Increment(bytes.Count);
            }

            if (IsOperational)
            {
               // Decoding and NotifyNext run inside this call, so an exception from a decoder or
               // subscriber is caught below and becomes a device problem.
               PipeFromDevice.OnNext(bytes);
            }
         }
         catch (Exception e)
         {
            OnDeviceProblem(new Problem { Message = "OnDeviceBytesReceived failure" , Exception = e });
         }
      }

      private void OnDeviceProblem(IProblem problem)
      {
         if ( ForwardDeviceProblems)
         {
            NotifyProblem(problem);
         }
      }

      private void OnDeviceError(Exception error)
      {
         OnDeviceProblem(new Problem { Exception = error });
      }

      private void OnDeviceCompleted()
      {
         OnDeviceProblem(new Problem { Message = "Device completed" });
      }

      /// <summary>
      /// The asserts expect detection to fire at most once per Idle period, that is, before any
      /// codec or pipe exists.
      /// </summary>
      private void OnEncodingDetected(StreamEncodingCode encoding)
      {
         Diagnostics.Assert(FrameCodec == null);
         Diagnostics.Assert(PipeFromDevice == null);

         switch ( encoding )
         {
            // Unknown and Stream1 both use CheckedFrameCodec, so an undetermined encoding is still
            // treated as Stream1.
            case StreamEncodingCode.Unknown:
            case StreamEncodingCode.Stream1:
               FrameCodec = new CheckedFrameCodec();
               break;

            // For every unsupported encoding a problem is reported and the method returns, leaving
            // the channel not operational with no codec, so later sends fail.
            case StreamEncodingCode.FUTURE:
               NotifyProblem(new CommunicationsProblem { Message = "Product firmware is newer than this software" });
               return;

            case StreamEncodingCode.Plie:
               NotifyProblem(new CommunicationsProblem { Message = "Plie knee is not suppported" });
               return;

            case StreamEncodingCode.HermesGen3:
               NotifyProblem(new CommunicationsProblem { Message = "Hermes gen3 firmware is no longer supported" });
               return;

            default:
               NotifyProblem(new CommunicationsProblem { Message = "Unsupported stream encoding" });
               return;
         }

         // Codec problems are always reported, independent of ForwardDeviceProblems.
         FrameCodec.Problems += OnCodecProblem;

         PipeFromDevice = new Pipe<IList<byte>>();

         // The byte lists pushed by OnDeviceBytesReceived are spread and split at the codec
         // delimiter, and each frame is decoded; frames that decode to null are dropped without
         // counting.
         PipeSubscription = PipeFromDevice
            .Spread()
            .Split(FrameCodec.Delimiter)
            .SubscribeEx(
               frame =>
               {
                  var block = FrameCodec.Decode(frame, true);
                  if (block != null)
                  {
                     if (IncomingStatus != null) IncomingStatus.Messages++;
                     NotifyNext(block);
                  }
               }
            );

         // The state is set last so SendAsync and OnDeviceBytesReceived only see Operational once
         // the codec and pipe are in place.
         StreamEncoding = encoding;
         ChannelState = ChannelState.Operational;
      }

      protected void OnCodecProblem(IProblem problem)
      {
         NotifyProblem(problem);
      }

      /// <summary>
      /// Handles logging in log channel
      /// </summary>
      protected void OnLog(string message)
      {
         if (IsLogging)
         {
            LogMessage.Fire(message);
         }
      }

      /// <summary>
      /// Handles logging multiple debug messages
      /// </summary>
      protected void OnLog(IList<string> messages)
      {
         // Each message is passed on separately, so the IsLogging check applies to every one.
         foreach ( var message in messages)
         {
            OnLog(message);
         }
      }
      #endregion

      #region Properties

      public Property<ChannelState> ChannelStateProperty
      {
         get; private set;
      }

      public Property<StreamEncodingCode> StreamEncodingProperty
      {
         get; private set;
      }
      #endregion

      #region Helpers

      /// <summary>
      /// Creates a property view model for each property in the ViewModel
      /// </summary>
      protected void CreateProperties()
      {
         // IsLoggingPropertyChanges is static and read here, so it only affects channels
         // constructed after it is set.
         ChannelStateProperty = Property.Capture(this, () => ChannelState, IsLoggingPropertyChanges);

         StreamEncodingProperty = Property.Capture(this, () => StreamEncoding, IsLoggingPropertyChanges);
      }

      /// <summary>
      /// Disposal is recorded only through ChannelState, so setting ChannelState to Disposed from
      /// outside also makes sends fail.
      /// </summary>
      private bool IsDisposed
      {
         get
         {
            return ChannelState == ChannelState.Disposed;
         }
      }

      private IStreamDevice Device
      {
         get; set;
      }

      private StreamEncodingDetector Detector
      {
         get; set;
      }
      #endregion

      #region Fields

      /// <summary>
      /// Guards ChannelState changes, codec and pipe teardown, and device writes; LockAsync is
      /// awaited so callers do not block a thread while waiting.
      /// </summary>
      private readonly AsyncLock stateLock = new AsyncLock();
      public event PropertyChangedEventHandler PropertyChanged;
      public event Action<string> LogMessage;
      public event Action<IList<byte>> SendSpy;
      private ChannelState channelState;
      private StreamEncodingCode streamEncoding;
      private bool isLogging;
      /// <summary>
      /// Set once in the constructor and used in Dispose to decide whether the device is disposed.
      /// </summary>
      private bool ownsDevice;
      private IFrameCodec FrameCodec
      {
         get; set;
      }

      private Pipe<IList<byte>> PipeFromDevice;
      #endregion

      #region Properties
      public static bool IsLoggingPropertyChanges
      {
         get; set;
      }
      #endregion

      /// <summary>
      /// Subscription to device bytes.
      /// </summary>
      private IDisposable deviceSubscription;
      /// <summary>
      /// Subscription to the decoding pipeline built in OnEncodingDetected; disposed and cleared by
      /// ShutDown.
      /// </summary>
      private IDisposable PipeSubscription;

      /// <summary>
      /// The amount of time to allow the StreamEncodingDetector to wait to find the Stream Encoding after power-on.
      /// This value controls generating StreamEncodingPreambles.
      /// </summary>
      public static TimeSpan PreambleTimeout = TimeSpan.FromSeconds(2);
   }
}
