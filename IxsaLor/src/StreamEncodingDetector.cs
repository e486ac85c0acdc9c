/*
 * Works out which message encoding a device speaks by listening for a greeting and, if none comes,
 * probing with legacy requests. Connection-state changes drive it: Opening subscribes to device
 * data with a fresh buffer in the preamble stage, Open starts the stage timer, and Closing or
 * Closed drops the subscription. Incoming bytes pile up in received and are matched against the
 * current stage, and each timer expiry moves on to the next probe or ends with Unknown.
 * OnIdentified unsubscribes before Detected fires, and the buffer, stage, timer and subscription
 * are changed only under threadLock.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading;
using FrameworkExtensions;

#endregion

namespace IxsaLor
{
    // *************************************************************************************************************************
    /// <summary>
    /// Tries to determine the encoding format of a device's message protocol.
    /// </summary>
    // *************************************************************************************************************************
    public class StreamEncodingDetector : IDisposable, ILogSource
        {
        /// <summary>
        /// Detection stages in the order they are tried: greeting, then the Gen3 ping probe, then
        /// the text-command probe.
        /// </summary>
        private enum Target
            {
            Preamble,
            Gen3,
            Plie
            }

        /// <summary>
        /// Sent when entering the Gen3 stage; that stage then waits to receive these same bytes
        /// back.
        /// </summary>
        private static byte[] HermesGen3Ping = { 0x7E, 0x00, 0x00, 0x08, 0xD1, 0x73, 0x1E, 0x6D, 0xAD, 0x16, 0x1E, 0x76, 0x7E };

        private Action<StreamEncodingCode> detected;
        private object threadLock = new object();
        private bool isDisposed;
        private Target detecting;
        private IStreamDevice device;
        private TimeSpan timeout;
        private bool isSerialPort;
        /// <summary>
        /// When false, a preamble timeout ends detection as Unknown without sending any probe.
        /// </summary>
        private bool isDetectingLegacy;
        /// <summary>
        /// Bytes gathered since the current stage began; cleared at each stage change and null
        /// while unsubscribed.
        /// </summary>
        private List<byte> received;
        private ITimer timer;
        /// <summary>
        /// Non-null only while detection is active; IsSubscribed reads it, and the data and timer
        /// callbacks check it first, so data or ticks arriving after unsubscribing are ignored.
        /// </summary>
        private IDisposable subscription;
        private Action<string> logMessage;

        // =========================================================================================================================
        /// <summary>
        /// Fires when the stream has been identified as having a specific encoding format.
        /// </summary>
        // =========================================================================================================================
        public event Action<StreamEncodingCode> Detected { add { detected += value;} remove { detected -= value; } }

        public event Action<string> LogMessage { add { logMessage += value; } remove { logMessage -= value; } }

        // ====================================================================================================================
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="device">
        /// The device to detect with.
        /// Does not have to be connected yet.
        /// </param>
        /// <param name="timeout">
        /// The maximum amount of time to wait for each detection attempt.
        /// </param>
        /// <param name="isSerialPort">
        /// Whether the device is connected through a serial port.
        /// </param>
        /// <param name="isDetectingLegacy">
        /// Whether legacy encodings are tried when no preamble is received.
        /// </param>
        // ====================================================================================================================
        public StreamEncodingDetector(IStreamDevice device, TimeSpan timeout,bool isSerialPort, bool isDetectingLegacy)
            {
            if (device == null)
                {
                throw new ArgumentNullException("device");
                }
            this.device = device;
            this.timeout          = timeout;
            this.isSerialPort     = isSerialPort;
            this.isDetectingLegacy = isDetectingLegacy;

            device.ConnectionStateProperty.HasChangedTo += OnDeviceConnectionStateChanged;

            if ( device.ConnectionState == ConnectionState.Open )
                {
                Diagnostics.Fail( "Device is already connected." );
                Subscribe();
                }
            }


        // ====================================================================================================================
        /// <summary>
        /// Called when the device's connection state has changed.
        /// </summary>
        /// <param name="state"></param>
        // ====================================================================================================================
        private void OnDeviceConnectionStateChanged( ConnectionState state )
            {
            switch ( state )
                {
                case ConnectionState.Opening:
                    // Subscribing here, before the Open state, lets bytes sent right after opening
                    // reach the buffer.
                    Subscribe();
                    break;

                case ConnectionState.Open:
                    // The preamble stage's timeout counts from the moment the connection opens; if
                    // Subscribe has not run, StartTimer returns without creating a timer.
                    StartTimer();
                    if ( isSerialPort )
                        {
                        //send 221 to break out of plie communications session
                        device.SendAsync(new Byte[] {0xDD, 0xDD});  
                        }
                    // Reopening goes through Opening again, where Subscribe makes a fresh buffer
                    // and subscription, because Closing or Closed dropped them, and starts again
                    // from the greeting stage.
                    break;

                case ConnectionState.Closed:
                case ConnectionState.Closing:
                    // Closing during detection discards the buffer, timer and subscription without
                    // firing Detected.
                    Unsubscribe();
                    break;

                default:
                    Diagnostics.Fail( "Unsupported state" );
                    break;
                }
            }


        // ====================================================================================================================
        // ====================================================================================================================
        private void Subscribe()
            {
            lock (threadLock)
                {
                // A repeated Opening notification, or the constructor's already-open path, does
                // not reset a detection that is running.
                if (IsSubscribed)
                    {
                    return;
                    }
                received     = new List<byte>();
                detecting    = Target.Preamble;
                // Assigned last inside the lock, so any callback taking threadLock finds the
                // buffer and stage already reset.
                subscription = device.SubscribeEx( OnReceivedFromDevice );
                }
            }


        // ====================================================================================================================
        // ====================================================================================================================
        private void Unsubscribe()
            {
            lock ( threadLock )
                {
                if ( !IsSubscribed )
                    {
                    return;
                    }
                // Stopping the timer here means no further timeout is scheduled for this
                // detection.
                if ( timer != null )
                    {
                    timer.Dispose();
                    timer = null;
                    }
                if ( subscription != null )
                    {
                    subscription.Dispose();
                    subscription = null;
                    }
                // A later Subscribe then starts again from an empty buffer.
                received  = null;
                }
            }



        // ====================================================================================================================
        /// <summary>
        /// Gets whether this instance has subscribed to the device.
        /// </summary>
        // ====================================================================================================================
        private bool IsSubscribed
            {
            get
                {
                return subscription != null;
                }
            }


        // ====================================================================================================================
        // ====================================================================================================================
        private void StartTimer()
            {
            lock ( threadLock )
                {
                if (!IsSubscribed)
                    {
                    return;
                    }
                // Each stage makes a new timer, and the one it replaces is disposed.
                if ( timer != null )
                    {
                    timer.Dispose();
                    }
                timer         = Threads.CreateTimer();
                timer.Elapsed = OnTimedOut;
                // Each stage gets the full timeout afresh: with a 2 s timeout and legacy probing
                // on, a silent device is given up after about 6 s, one period each for the
                // preamble, Gen3 and text stages.
                timer.DueTime = timeout;
                timer.IsEnabled = true;
                }
            }


        // ====================================================================================================================
        // ====================================================================================================================
        private void OnReceivedFromDevice( IList<byte> bytes )
            {
            lock (threadLock)
                {
                if (!IsSubscribed)
                    {
                    return;
                    }

                this.received.AddRange( bytes );
                // Caps each stage's buffer: once more than 100 bytes have gathered, detection ends
                // as Unknown before any matching, even if those bytes contain a match.
                if ( received.Count > 100 )
                    {
                    OnIdentified( StreamEncodingCode.Unknown );
                    return;
                    }

                switch ( detecting )
                    {
                    case Target.Preamble:
                        // The whole buffer is tested, so a greeting split over several reads
                        // matches only once its final \r\n arrives, and any bytes before "Freedom"
                        // stop it from matching in this stage.
                        string message = received.ToCharString();
                        if (message.StartsWith("Freedom") && message.EndsWith("\r\n"))
                            {
                            // "{a}" is checked before "{1}", so a greeting with both reports
                            // HermesGen3, and one with neither reports FUTURE; for example
                            // "Freedom {1}\r\n" gives Stream1.
                            if (message.Contains("{a}"))
                                OnIdentified(StreamEncodingCode.HermesGen3);
                            else if (message.Contains("{1}"))
                                OnIdentified(StreamEncodingCode.Stream1);
                            else
                                OnIdentified(StreamEncodingCode.FUTURE);
                            }
                        break;

                    case Target.Gen3:
                        // The whole buffer is compared with the ping just sent, so this stage
                        // matches only when the device sends those bytes back.
                        if ( received.HasSameValueAs(HermesGen3Ping) )
                            {
                            OnIdentified(StreamEncodingCode.HermesGen3);
                            }
                        break;

                    case Target.Plie:
                        string text = received.ToCharString();
                        // A reply to the "x\r\n" probe containing "Invalid Command" identifies the
                        // text protocol; it may arrive in pieces because the buffer keeps growing.
                        if ( text .Contains( "Invalid Command")  )
                            {
                            OnIdentified(StreamEncodingCode.Plie);
                            }
                        break;
                    }
                }
            }


        // ====================================================================================================================
        // ====================================================================================================================
        private void OnTimedOut()
            {
            lock ( threadLock )
                {
                if ( !IsSubscribed )
                    {
                    return;
                    }
                // Each timeout moves one stage on: Preamble goes to Gen3 (or straight to Unknown
                // without legacy probing), Gen3 goes to Plie, and a timeout in Plie falls to the
                // default case and ends as Unknown.
                switch ( detecting )
                    {
                    case Target.Preamble:
                        logMessage.Fire( "No preamble detected" );
                        if ( isDetectingLegacy )
                            {
                            detecting = Target.Gen3;
                            // The buffer is emptied before the probe is sent so that only the
                            // reply is compared, and StartTimer then gives the new stage its own
                            // full timeout.
                            received.Clear();
                            device.SendAsync( HermesGen3Ping );
                            StartTimer();
                            }
                        else
                            {
                            OnIdentified( StreamEncodingCode.Unknown );
                            }
                        break;

                    case Target.Gen3:
                        detecting = Target.Plie;
                        received.Clear();
                        device.SendAsync( "x\r\n".ToBytes() );
                        StartTimer();
                        break;

                    default:
                        OnIdentified( StreamEncodingCode.Unknown );
                        break;
                    }
                }
            }


        // ====================================================================================================================
        // ====================================================================================================================
        private void OnIdentified( StreamEncodingCode encoding )
            {
            // Unsubscribing first stops the timer and drops later data, so Detected fires once per
            // detection; its handlers run while the caller still holds threadLock.
            Unsubscribe();
            detected.Fire( encoding );
            }



        #region IDisposable Members 

        // ====================================================================================================================
        // ====================================================================================================================
        public void Dispose()
            {
            lock (threadLock)
                {
                if (isDisposed)
                    {
                    return;
                    }
                // Unhooking the state handler first keeps a later Opening from subscribing again
                // after disposal; repeated Dispose calls return early.
                device.ConnectionStateProperty.HasChangedTo -= OnDeviceConnectionStateChanged;
                Unsubscribe();
                isDisposed = true;
                }
            }

        #endregion IDisposable Members 

        #region ILogSource

        /// <summary>
        /// Gets or sets whether or not this object should log information.
        /// </summary>
        public bool IsLogging { get; set; }

        #endregion ILogSource

        } // class
    } // namespace
