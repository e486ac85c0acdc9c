/*
 * Presents a System.IO.Ports.SerialPort as an observable stream of byte blocks with a
 * connect/disconnect life cycle. Connect and Disconnect move ConnectionState through Connecting or
 * Disconnecting under portLock and reject overlapping calls. Incoming bytes arrive either from the
 * port's DataReceived event or from a polling thread; both paths call Read, which pushes each
 * chunk to observers. Write sends directly on the caller's thread. Failures are wrapped as
 * SerialPortException problems and can optionally trigger Disconnect. Disconnect swaps in a fresh
 * SerialPort with copied settings, so configuration properties always act on whichever port
 * instance is current.
 */
using FrameworkExtensions;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace WindowsExtensions
{
    /// <summary>
    ///  Note that this class uses lock() frequently, which is of course not considered the most
    ///  perforant runnng in the main UI thread.  We think we're okay with that because all SerialPort code is
    ///  pretty slow anyway (we can only pass bytes so fast) and so overall we don't expect to have any UI contention with
    ///  the other lock statements.
    /// </summary>
    public class SerialPortDevice : DisposableObservable<IList<byte>>, IStreamDevice
  {
        /// <summary>
        /// TotalBytesSent grows only after a whole Write succeeds; TotalBytesReceived grows by each
        /// block Read delivers.
        /// </summary>
        public long TotalBytesSent { get; protected set; }
        public long TotalBytesReceived { get; protected set; }

        public event Action<ConnectionError> ConnectionErrors;
        /// <summary>
        /// Write raises this before any state check, so it also sees null, empty and disconnected
        /// sends.
        /// </summary>
        public event Action<IList<byte>> SendSpy;

        /// <summary>
        /// By default reading is event-driven with no polling; Connect refuses to start when both
        /// read methods are off.
        /// </summary>
        private bool readUponArrival = true;
        private TimeSpan readFrequency = TimeSpan.Zero;
        private TimeSpan writeDelay = TimeSpan.Zero;

        /// <summary>
        /// Replaced by Disconnect whenever it was open, so a reference to this object must not be
        /// cached.
        /// </summary>
        SerialPort port = new SerialPort();
        private readonly object portLock = new object();
        /// <summary>
        /// Starts at zero so each polling wait simply times out after ReadFrequency unless
        /// Disconnect releases it early.
        /// </summary>
        private readonly SemaphoreSlim portReadSemaphore = new SemaphoreSlim(0, int.MaxValue);

        public SerialPortDevice()
    {
      // Must run before ConnectionState is first set, because the setter passes
      // ConnectionStateProperty.
      this.CreateProperties();

      port.ErrorReceived += this.OnPortErrorReceived;
    }
    protected override void DisposeNative()
    {
      // Disconnect closes an open port on a background thread and resets the state.
      Disconnect();
    }
    protected override void DisposeManaged()
    {
      this.port.ErrorReceived -= this.OnPortErrorReceived;

      // Completes the observable stream so subscribers know no more blocks will come.
      NotifyCompleted();
    }

    private ConnectionState connectionState;
    public ConnectionState ConnectionState
    {
      get
      {
        return this.connectionState;
      }
      private set
      {
        // Property.Set receives OnPropertyChanged and the captured property metadata, so bindings
        // can follow state changes.
        Property.Set(ref this.connectionState, value, this.OnPropertyChanged, this.ConnectionStateProperty);
      }
    }


    public bool IsConnected
    {
      get
      {
        return this.ConnectionState == ConnectionState.Connected;
      }
    }

    // Better diagnostics
    public static bool IsLoggingPropertyChanges = false;
	
	public string Name
	{
		get { return PortName; }
	}
	
	public string Details
	{
		get
		{
			return "Serial Port '{0}' {1}/{2}/{3}/{4}".Using(PortName, BaudRate, DataBits, StopBits, Parity);
		}
	}
	
	public string Address
	{
		get{ return PortName; }
	}
	
	public string SerialNumber
	{
		get { return null; }
	}

    public string PortName
    {
      get
      {
        return this.port.PortName;
      }
      set
      {
        this.port.PortName = value;
      }
    }
    public int BaudRate
    {
      get
      {
        return this.port.BaudRate;
      }
      set
      {
        this.port.BaudRate = value;
      }
    }
    /// <summary>
    /// Write-only; the enum's numeric value is used directly as the baud rate.
    /// </summary>
    public SerialBaudRate Baud
    {
      set
      {
        this.BaudRate = (int)value;
      }
    }

    public int DataBits
    {
      get
      {
        return this.port.DataBits;
      }
      set
      {
        this.port.DataBits = value;
      }
    }

    public StopBits StopBits
    {
      get
      {
        return this.port.StopBits;
      }
      set
      {
        this.port.StopBits = value;
      }
    }

    public Parity Parity
    {
      get
      {
        return this.port.Parity;
      }
      set
      {
        this.port.Parity = value;
      }
    }
    public Handshake Handshake
    {
      get
      {
        return this.port.Handshake;
      }
      set
      {
        this.port.Handshake = value;
      }
    }

    public bool ReadUponArrival
    {
      get
      {
        return this.readUponArrival;
      }
      set
      {
        this.readUponArrival = value;
      }
    }
    public TimeSpan ReadFrequency
    {
      get
      {
        return this.readFrequency;
      }
      set
      {
        this.readFrequency = value;
      }
    }

    public TimeSpan WriteDelay
    {
      get
      {
        return this.writeDelay;
      }
      set
      {
        this.writeDelay = value;
      }
    }

    /// <summary>
    /// Both default to false; they are consulted in OnPortErrorReceived and in Read's failure
    /// handler.
    /// </summary>
    public bool DisconnectOnPortError
    {
      get;
      set;
    }
    public bool DisconnectOnReadError
    {
      get;
      set;
    }


    public Task<IConnectionResult> ConnectAsync()
    {
        // Runs the blocking Connect on a task; failures come back inside the result rather than as
        // a faulted task.
        return Task.Factory.StartNew<IConnectionResult>(this.Connect);
    }

    public Task<IConnectionResult> DisconnectAsync()
    {
        return Task.Factory.StartNew<IConnectionResult>(this.Disconnect);
    }

    /// <summary>
    /// Serial port connection is simple and, once it passes over the 
    /// barrier of SerialPort.Open(), the connection is assumed to be open.
    /// Once open, hardware failures will occur when I/O operations fail.
    /// </summary>
    /// <returns></returns>
    public IConnectionResult Connect()
    {
            if (this.IsDisposed)
            {
                return new ConnectionResult
                {
                    Problem = new Problem
                    {
                        Message = "Serial connection attempt after object disposal"
                    }
                };
            }
            
            // Serializes with Disconnect and with every chunk Read takes, so the state and port
            // cannot change midway.
            lock (this.portLock)
            {
                switch (this.ConnectionState)
                {
                    // Connecting an already-connected device is reported as success.
                    case ConnectionState.Connected:
                        return new ConnectionResult();

                    case ConnectionState.Connecting:
                    case ConnectionState.Disconnecting:
                        this.OnProblem(SerialPortError.Open, "Connection attempt while busy");
                        return new ConnectionResult
                        {
                            Problem = new Problem
                            {
                                Message = "Connection attempt while busy"
                            }
                        };

                    default:
                        // In the remaining states the port is expected to be closed already.
                        Diagnostics.Assert(!this.port.IsOpen);

                        try
                        {
                            this.ConnectionState = ConnectionState.Connecting;

                            // Checked after entering Connecting, so the catch below reports the
                            // problem and resets the state to Disconnected.
                            if (!this.ReadUponArrival && this.readFrequency == TimeSpan.Zero)
                            {
                                throw new System.InvalidOperationException("No method for reading port has been enabled.");
                            }

                            this.port.Open();

                            if (!this.port.IsOpen)
                            {
                                throw new ApplicationException("Port open succeeded but port is not open");
                            }

                            this.ConnectionState = ConnectionState.Connected;

                            // Subscribed only after the state is Connected, because Read stops at
                            // once when the device is not connected.
                            if (this.ReadUponArrival)
                            {
                                this.port.DataReceived += (sender, args) => this.Read();
                            }

                            if (this.readFrequency != TimeSpan.Zero)
                            {
                                // The polling thread ends on its own once the state leaves
                                // Connected.
                                Threads.Start("PortReader", () =>
                                {
                                    while (this.ConnectionState == ConnectionState.Connected)
                                    {
                                        this.Read();

                                        // Disconnect's Release ends this wait early; otherwise it
                                        // times out after readFrequency and polls again.
                                        this.portReadSemaphore.Wait(this.readFrequency);
                                    }
                                });
                            }
                            return new ConnectionResult();
                        }
                        catch (Exception ex)
                        {
                            // Any failure while opening, including the read-method check, is
                            // reported and undone, leaving the device Disconnected.
                            this.OnProblem(SerialPortError.Open, null, ex);
                            this.ConnectionState = ConnectionState.Disconnected;
                            return new ConnectionResult { Problem = ex.ToProblem() };
                        }
                }
            }

        }

    /// <summary>
    /// Even though there is only a blind connect method, we continue
    /// to let Disconnect really mean disconnect.
    /// </summary>
    /// <returns></returns>
    public IConnectionResult Disconnect()
    {
        lock (this.portLock)
        {
            // Busy states are refused rather than waited on, as in Connect.
            switch (this.ConnectionState)
            {
                case ConnectionState.Disconnected:
                    return new ConnectionResult();

                case ConnectionState.Connecting:
                case ConnectionState.Disconnecting:
                    this.OnProblem(SerialPortError.Close, "Disconnection attempt while busy");
                    return new ConnectionResult
                    {
                        Problem = new Problem
                        {
                            Message = "Disconnection attempt while busy"
                        }
                    };

                default:

                    // Leaving Connected here is what stops the polling loop and makes Read and
                    // Write give up.
                    this.ConnectionState = ConnectionState.Disconnecting;

                    if (this.readFrequency != TimeSpan.Zero)
                    {
                        // Wakes a waiting poller so it sees the new state now rather than after a
                        // full interval.
                        this.portReadSemaphore.Release();
                    }

                    // Only name, baud rate, data bits, stop bits, parity, handshake and the error
                    // handler carry over to the replacement port.
                    if (this.port.IsOpen)
                    {
                        // Close() is synchronous and takes a while to return.  We make this call
                        // from a Task since we don't care when it returns
                        var oldPort = this.port;
                        Threads.Start("PortCloser", () => 
                        {
                            try
                            {
                                oldPort.Close();
                            }
                            catch(Exception ex)
                            {
                                Diagnostics.Fail(ex);
                            }
                        });

                        // Since we are not synchronously closing the port we clone it so that subsequent
                        // Connect() calls can work with a fresh port - there seems to be some issue where
                        // port objects stop working even after they are closed, which makes it impossible
                        // to open them again.
                        this.port = new SerialPort
                        {
                            PortName = this.port.PortName,
                            BaudRate = this.port.BaudRate,
                            DataBits = this.port.DataBits,
                            StopBits = this.port.StopBits,
                            Parity = this.port.Parity,
                            Handshake = this.port.Handshake
                        };
                        // The new instance has none of the old handlers; ErrorReceived is
                        // re-hooked here, and DataReceived is added by the next Connect.
                        this.port.ErrorReceived += this.OnPortErrorReceived;
                    }

                    this.ConnectionState = ConnectionState.Disconnected;

                    return new ConnectionResult();
            }
        }
    }


    /// <summary>
    /// Drains everything the port holds, one chunk per pass, taking the lock for each chunk and
    /// stopping when nothing is buffered or the device is no longer connected. It is called from
    /// DataReceived or the polling thread, and can run on either while other code holds the lock. A
    /// failure is reported and may disconnect.
    /// </summary>
    private void Read()
    {
            try
            {
                while (true)
                {
                    // The lock is taken per chunk, so Connect, Disconnect or another Read can run
                    // between chunks.
                    lock (this.portLock)
                    {
                        if (!this.IsConnected)
                        {
                            break;
                        }

                        // Port closed underneath a Connected state; Disconnect runs while this
                        // thread already holds portLock, which the lock allows.
                        if (!this.port.IsOpen)
                        {
                            this.Disconnect();
                            break;
                        }

                        if (this.port.BytesToRead == 0)
                        {
                            break;
                        }

                        // Sized to what is buffered now; if 5 bytes are waiting but Read returns
                        // 3, the copy below trims the block to those 3.
                        var bytes = new byte[this.port.BytesToRead];
                        var bytesRead = this.port.Read(bytes, 0, bytes.Length);

                        if (bytesRead > 0)
                        {
                            if (bytesRead != bytes.Length)
                            {
                                Diagnostics.Fail("First time this has happend");
                                var bytesReadArray = new byte[bytesRead];
                                Array.Copy(bytes, bytesReadArray, bytesRead);
                                bytes = bytesReadArray;
                            }

                            // Pushed while the lock is held, so observers receive blocks in the
                            // order they were read.
                            this.NotifyNext(bytes);
                            this.TotalBytesReceived += bytes.Length;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors end the drain loop; bytes still buffered are picked up by the next
                // DataReceived event or poll.
                this.OnProblem(SerialPortError.Read, innerException: ex);
                if (this.DisconnectOnReadError)
                {
                    this.Disconnect();
                }
            }
    }

    public Task<bool> SendAsync(IList<byte> bytes)
    {
        return Task.Factory.StartNew(() => this.Write(bytes));
    }

    /// <summary>
    /// Sends a block on the caller's thread and returns whether it was written; empty or null
    /// blocks count as success when connected.
    /// </summary>
    public bool Write(IList<byte> block)
    {
            this.SendSpy.Fire(block);

            // We arguable could have skipped these debug statements above
            // but more valuable to fire this block, which is mainly
            // used for defaults and testing.
            if (!this.IsConnected)
            {
                return false;
            }

            // Port closed while the state says Connected: tidy up by disconnecting, and report
            // failure.
            if (!this.port.IsOpen)
            {
                this.Disconnect();
                return false;
            }

            if (block == null || block.Count == 0)
            {
                return true;
            }

            // Convert bytes to byteblock
            var bytes = block.ToArray<byte>();

            try
            {
                if (this.WriteDelay == TimeSpan.Zero)
                {
                    this.port.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    // With a delay set, bytes go out one at a time; 10 bytes with a 5 ms delay
                    // take at least 50 ms.
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        this.port.Write(bytes, i, 1);
                        Thread.Sleep(this.WriteDelay);
                    }
                }
                // Not counted on failure, even if some bytes of the block were already written.
                this.TotalBytesSent += bytes.Length;
            }
            catch (Exception ex)
            {
                this.OnProblem(SerialPortError.Write, innerException: ex);
                return false;
            }

            return true;
    }

    /// <summary>
    /// Called on the SerialPort's event thread; every exception is caught here so none escapes into
    /// the port's own code.
    /// </summary>
    private void OnPortErrorReceived(object sender, SerialErrorReceivedEventArgs args)
    {
        try
        {
            this.OnProblem(SerialPortError.General, args.EventType.ToString());
            if (this.DisconnectOnPortError)
            {
                this.Disconnect();
            }
        }
        catch(Exception ex)
        {
            Diagnostics.Fail(ex);
        }
    }

    private void OnConnectionError(ConnectionError error)
    {
        this.ConnectionErrors.Fire(error);
    }

    /// <summary>
    /// Wraps the failure as a SerialPortException problem for observers; a failure while reporting
    /// is caught and sent to Diagnostics.Fail instead of reaching the caller.
    /// </summary>
    protected virtual void OnProblem(SerialPortError action, string message = null, Exception innerException = null)
    {
        try
        {
            var ex = new SerialPortException(action, message, innerException);
            this.NotifyProblem(ex.ToProblem("Problem with serial port."));
        }
        catch(Exception ex)
        {
            Diagnostics.Fail(ex);
        }
    }

        #region INotifyPropertyChanged Members --------------------------------------------------

        public Property<ConnectionState> ConnectionStateProperty { get; private set; }

        /// <summary>
        /// Capture meta data about properties
        /// </summary>
        private void CreateProperties()
        {
            // Captures the getter and the logging flag at construction time.
            this.ConnectionStateProperty = Property.Capture<ConnectionState>(this, () => this.ConnectionState, IsLoggingPropertyChanges);
        }

        #endregion INotifyPropertyChanged Members
    }
}
