/*
 * Wraps a Bluetooth serial-port link to a remote device: received bytes are pushed to observers as
 * chunks, and outgoing blocks are written synchronously. Connect pairs the device with PinCode
 * when needed, opens a Connection and starts a background reader thread that polls the stream,
 * notifies observers and counts bytes. Connect, Disconnect and Write serialise on workingLock, but
 * the reader thread owns teardown. Disconnect only sets Disconnecting, wakes the reader through
 * readSemaphore, and waits until the reader's finally block sets Disconnected. A connection drop
 * reported by the descriptor triggers Disconnect, and disposal also closes the link through
 * Disconnect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using FrameworkExtensions;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Platform.Windows
{
  /// <summary>
  /// Represents a Bluetooth device.
  /// </summary>
  public class BluetoothDevice :
    DisposableObservable<IList<byte>>,
    IStreamDevice
  {
    /// <summary>
    /// Raised by OnConnectionError after the problem has been passed to observers, so both channels
    /// see every reported error.
    /// </summary>
    public event Action<ConnectionError> ConnectionErrors;
    public event Action<IList<byte>> SendSpy;
    public event Action<string> LogMessage;

    #region Fields
    /// <summary>
    /// Size of the array allocated for each read, so one notification carries at most this many
    /// bytes.
    /// </summary>
    private int bufferSize = 1024;
    /// <summary>
    /// Longest time the reader sleeps on readSemaphore when no data is waiting. Disconnect releases
    /// the semaphore to cut this short.
    /// </summary>
    private TimeSpan readDelay = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Zero sends a block in one write. Any other value sends it one byte at a time and sleeps this
    /// long before each byte.
    /// </summary>
    private TimeSpan writeDelay = TimeSpan.Zero;
    /// <summary>
    /// Timeout for each Monitor.Wait in Connect and Disconnect. The loops re-check the state after
    /// every timeout, so this is the polling interval, not a limit on the total wait.
    /// </summary>
    private TimeSpan disconnectDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Used to lock the connection and disconnection
    /// so that one cannot be underway whist the other is taking place.
    /// </summary>
    private object workingLock = new object();
    /// <summary>
    /// Starts at zero, so the reader's Wait times out after ReadDelay unless Disconnect has
    /// released it. A release made while the reader is busy reading is kept, and the next Wait
    /// returns at once.
    /// </summary>
    private SemaphoreSlim readSemaphore = new SemaphoreSlim(0);
    #endregion

    #region Constructor / destructor
    /// <summary>
    /// Create a new <c>BluetoothDevice</c> instance.
    /// </summary>
    /// <param name="device">The device.</param>
    /// <remarks>
    /// Do not close devices. Only close the context.
    /// </remarks>
    public BluetoothDevice(BluetoothDeviceDescriptor device)
    {
      if (device == null)
      {
        throw new ArgumentException("device");
      }

      if (device.IsConnected)
      {
        throw new InvalidOperationException("Device is already connected");
      }

      CreateProperties();
      this.Descriptor = device;

      // Forwards descriptor changes as this device's own property notifications, because Name,
      // Details and Address read straight through to the descriptor.
      Descriptor.NameProperty.HasChanged += () => Property.Notify(this.OnPropertyChanged, this.NameProperty);
      Descriptor.DetailsProperty.HasChanged += () => Property.Notify(this.OnPropertyChanged, this.DetailsProperty);
      Descriptor.DeviceAddressProperty.HasChanged += () => Property.Notify(this.OnPropertyChanged, this.AddressProperty);

      // The handler runs on whichever thread the descriptor raises it on. The nested Disconnect
      // takes workingLock again, which is allowed because Monitor locks are re-entrant on the same
      // thread.
      Descriptor.IsConnectedProperty.HasChanged += () =>
      {
        lock (workingLock)
        {
          if (this.IsConnected && !Descriptor.IsConnected)
          {
            // The underlying connection has dropped.

            OnConnectionError(ConnectionError.DeviceDisconnected);
            Disconnect();
          }
        }
      };
    }
    #endregion

    #region DisposableObservable

    protected override void DisposeNative()
    {
      Disconnect();
    }

    protected override void DisposeManaged()
    {
      // Completes the observable sequence, so subscribers get no more chunks after disposal.
      base.NotifyCompleted();
    }
    #endregion

    #region Properties
    /// <summary>
    /// Read only by CreateProperties, so its value at construction time applies to that instance's
    /// captured properties. Changing it later does not affect them.
    /// </summary>
    public static bool IsLoggingPropertyChanges { get; set; }
    /// <summary>
    /// Used only when the descriptor is not authenticated. A null or blank value skips pairing, and
    /// the connection attempt goes ahead anyway.
    /// </summary>
    public string PinCode { get; set; }

    public long TotalBytesSent
    {
      get { return totalBytesSent; }
      private set { Property.Set(ref totalBytesSent, value, this.OnPropertyChanged); }
    }
    public long TotalBytesReceived
    {
      get { return totalBytesReceived; }
      private set { Property.Set(ref totalBytesReceived, value, this.OnPropertyChanged); }
    }
    public int BufferSize
    {
      get { return bufferSize; }
      private set { Property.Set(ref bufferSize, value, this.OnPropertyChanged); }
    }
    public TimeSpan ReadDelay
    {
      get { return readDelay; }
      set { Property.Set(ref readDelay, value, this.OnPropertyChanged); }
    }
    public TimeSpan WriteDelay
    {
      get { return writeDelay; }
      set { Property.Set(ref writeDelay, value, this.OnPropertyChanged); }
    }
    public TimeSpan DisconnectDelay
    {
      get { return disconnectDelay; }
      set { Property.Set(ref disconnectDelay, value, this.OnPropertyChanged); }
    }
    private bool disconnectOnReadError;
    public bool DisconnectOnReadError
    {
      get { return disconnectOnReadError; }
      set { Property.Set(ref disconnectOnReadError, value, this.OnPropertyChanged); }
    }
    private bool disconnectOnWriteError;
    public bool DisconnectOnWriteError
    {
      get { return disconnectOnWriteError; }
      set { Property.Set(ref disconnectOnWriteError, value, this.OnPropertyChanged); }
    }
    #endregion

    #region IDevice interface
    public string Name
    {
      get { return Descriptor.Name; }
    }
    public string Address
    {
      get { return Descriptor.Address; }
    }
    /// <summary>
    /// This device type has no serial number, so the value is always null.
    /// </summary>
    public string SerialNumber
    {
      get { return null; }
    }
    public string Details
    {
      get { return Descriptor.Details; }
    }
    private long totalBytesSent;
    private long totalBytesReceived;

    #endregion

    #region IConnectable
    /// <summary>
    /// Gets the connection state
    /// </summary>
    public ConnectionState ConnectionState
    {
      get { return connectionState; }
      private set
      {
        // IsConnected and IsWorking are derived from the state, so every change raises
        // notifications for all three properties.
        Property.Set(
            ref connectionState,
            value,
            this.OnPropertyChanged,
            this.ConnectionStateProperty, this.IsWorkingProperty, this.IsConnectedProperty);
      }
    }
    public bool IsConnected
    {
      get { return ConnectionState == ConnectionState.Connected; }
    }
    public bool IsWorking
    {
      get { return ConnectionState == ConnectionState.Connecting || ConnectionState == ConnectionState.Disconnecting; }
    }
    private ConnectionState connectionState;
    #endregion

    /// <summary>
    /// Gets or sets whether the serial stream is monitored.
    /// </summary>
    public bool IsLogging
    {
      get { return isLogging; }
      set { Property.Set(ref isLogging, value, this.OnPropertyChanged); }
    }
    private bool isLogging;
    internal BluetoothDeviceDescriptor Descriptor { get; set; }
    private Connection connection;

    private bool IsConnectedOrWorking
    {
      get { return ConnectionState != ConnectionState.Disconnected; }
    }

    #region IConnectable
    public Task<IConnectionResult> ConnectAsync()
    {
      // Runs the blocking Connect on a pool task, so workingLock is taken on that task's thread.
      return Task.Factory.StartNew(() => this.Connect());
    }
    public Task<IConnectionResult> DisconnectAsync()
    {
      return Task.Factory.StartNew(() => this.Disconnect());
    }
    #endregion

    /// <summary>
    /// Connect to the device.
    /// </summary>
    public IConnectionResult Connect()
    {
      lock (workingLock)
      {
        // A disconnection under way, by Disconnect or by the reader after a read error, is waited
        // out first, so that the reader's teardown cannot take a new connection with it.
        while (ConnectionState == ConnectionState.Disconnecting)
        {
          Monitor.Wait(workingLock, DisconnectDelay);
        }

        if (IsDisposed)
        {
          // Connect may be called after disposal.

          return new ConnectionResult { Problem = new Problem { Message = "Connection attempt after disposal" } };
        }

        // A second Connect while connected succeeds without opening another link.
        if (IsConnected)
        {
          return new ConnectionResult();
        }

        // After the wait above, a previous connection has already been torn down by the reader
        // thread.
        Diagnostics.Assert(this.connection == null);
        // Connecting makes IsWorking true during pairing and the blocking socket connect. Every
        // failure path below sets the state back to Disconnected.
        ConnectionState = ConnectionState.Connecting;

        try
        {
          if (!Descriptor.IsAuthenticated)
          {
            // Device needs to pair with us.

            if (PinCode.IsNotNullOrBlank())
            {
              // A refused pairing ends the attempt before any socket is opened.
              if (!BluetoothSecurity.PairRequest(Descriptor.DeviceAddress, PinCode))
              {
                OnConnectionError(ConnectionError.Authentication);
                ConnectionState = ConnectionState.Disconnected;
                return new ConnectionResult { Problem = new Problem { Message = "Authentication error" } };
              }
            }
          }

          // Constructing a Connection blocks until the socket is connected. Any failure throws
          // into the catch below.
          this.connection = new Connection(Descriptor.DeviceAddress);
          // The state must be Connected before the reader starts, because the reader asserts it
          // and loops only while it holds.
          ConnectionState = ConnectionState.Connected;
          Threads.Start("ReadStreamWhileConnected", ReadStreamWhileConnected);
          return new ConnectionResult();
        }
        catch (Exception e)
        {
          OnConnectionError(ConnectionError.Connection, e);
          ConnectionState = ConnectionState.Disconnected;
          return new ConnectionResult { Problem = e.ToProblem() };
        }
      }
    }

    /// <summary>
    /// Pairs a BluetoothClient with its NetworkStream over the serial-port service. Constructing it
    /// is the connect step, and disposing it closes the link.
    /// </summary>
    private class Connection : IDisposable
    {
      public BluetoothClient Client { get; set; }
      public NetworkStream Stream { get; set; }

      public Connection(BluetoothAddress address)
      {
        Client = new BluetoothClient();
        try
        {
          Client.Connect(address, BluetoothService.SerialPort);
          Stream = Client.GetStream();
        }
        catch
        {
          // Connect only reports the failure, so nothing else would dispose the client.
          Client.Dispose();
          throw;
        }
      }
      public void Dispose()
      {
        if (Client != null)
        {
          Client.Dispose();

          // After the client is disposed, waits up to one second for Connected to turn false. The
          // last callback reports a timeout, and Client is cleared either way.
          Time.WaitFor(() => !Client.Connected, TimeSpan.FromSeconds(1), null, () => Diagnostics.Fail("Connection close timed out"));

          // Clearing Client turns a repeated Dispose into a no-op.
          Client = null;
        }
      }
    }

    /// <summary>
    /// Disconnect from the device.
    /// </summary>
    public IConnectionResult Disconnect()
    {
      lock (workingLock)
      {
        // IsDisposed is already true while DisposeNative runs, so the state tells a finished
        // disposal apart from the one that calls this to close the link.
        if (DisposeState == DisposeState.IsDisposed)
        {
          return new ConnectionResult { Problem = new Problem { Message = "Disconnection attempt after disposal" } };
        }

        if (ConnectionState == ConnectionState.Disconnected)
        {
          return new ConnectionResult();
        }

        Diagnostics.Assert(IsConnected);

        // Leaving Connected ends the reader's loop. The release wakes the reader at once, instead
        // of after up to ReadDelay.
        ConnectionState = ConnectionState.Disconnecting;
        readSemaphore.Release();

        // Disconnect never closes the link itself. It only waits until the reader thread's finally
        // block sets Disconnected. Monitor.Wait lets go of workingLock meanwhile, so an observer
        // that writes from the reader thread is not locked out, and the reader can finish. A
        // Connect waiting for this may have connected again by the time the lock is back.
        while (ConnectionState == ConnectionState.Disconnecting)
        {
          Monitor.Wait(workingLock, DisconnectDelay);
        }

        return new ConnectionResult();
      }
    }

    #region I/O
    /// <summary>
    /// Watch the stream until a connection is lost.
    /// </summary>
    private void ReadStreamWhileConnected()
    {
      Diagnostics.Assert(IsConnected);
      Diagnostics.Assert(this.connection != null);

      try
      {
        // The loop ends when the state leaves Connected, either through Disconnect or through the
        // read-error branch below.
        while (IsConnected)
        {
          // Data is checked before reading so that Read is called only when bytes are waiting. The
          // loop can then notice a disconnect between polls.
          if (connection.Stream.DataAvailable)
          {
            try
            {
              // A fresh array for each read means an array already handed to observers is never
              // overwritten by a later read.
              var bytes = new byte[bufferSize];
              var count = connection.Stream.Read(bytes, 0, bytes.Length);

              if (count != 0)
              {
                // A full buffer is passed as it is. Otherwise only the filled part is passed: a
                // 1024-byte buffer that receives 37 bytes yields a 37-byte list.
                if (count == bytes.Length)
                {
                  NotifyNext(bytes);
                }
                else
                {
                  NotifyNext(bytes.Slice(0, count, false));
                }

                TotalBytesReceived += count;
              }
            }
            catch (Exception e)
            {
              OnConnectionError(ConnectionError.Read, e);

              // Without this option, the reader reports the error and keeps polling. With it, the
              // reader starts the teardown itself, without Disconnect.
              if (DisconnectOnReadError)
              {
                ConnectionState = ConnectionState.Disconnecting;
                break;
              }
            }

            // Skips the semaphore wait, so waiting data is drained in back-to-back reads.
            continue;
          }

          readSemaphore.Wait(ReadDelay);
        }

        Diagnostics.Assert(ConnectionState == ConnectionState.Disconnecting);
        Diagnostics.Assert(this.connection != null);

        // A failing Dispose is reported, but the field is still cleared so a later Connect starts
        // from no connection.
        if (this.connection != null)
        {
          try
          {
            this.connection.Dispose();
          }
          catch (Exception f)
          {
            OnConnectionError(ConnectionError.Dispose, f);
          }

          this.connection = null;
        }
      }
      catch (Exception e)
      {
        // Covers failures anywhere outside the inner read handler, such as the stream's
        // DataAvailable throwing.
        OnConnectionError(ConnectionError.Unknown, e);

        // A failure before the teardown above leaves the connection to be disposed here.
        if (this.connection != null)
        {
          this.connection.Dispose();
          this.connection = null;
        }
      }
      finally
      {
        // Runs on every exit path, so the waiting loops in Connect and Disconnect see Disconnected
        // at their next check.
        ConnectionState = ConnectionState.Disconnected;
      }
    }

    public Task<bool> SendAsync(IList<byte> bytes)
    {
      return Task.Factory.StartNew(() => Write(bytes));
    }
    /// <summary>
    /// Write to the device.
    /// </summary>
    /// <param name="block">The command string.</param>
    public bool Write(IList<byte> block)
    {
      if (block == null)
      {
        throw new ArgumentNullException("block");
      }

      // Raised for every non-null block before any check, so blocks that are then refused for
      // disposal, emptiness or no connection are still reported.
      SendSpy.Fire(block);

      lock (workingLock)
      {
        if (IsDisposed)
        {
          Diagnostics.Fail("Write attempt after disposal");
          return false;
        }

        // Copied once, so the per-byte loop and the byte count work on a fixed array even if the
        // caller's list changes.
        var bytes = block.ToArray();

        if (block.Count == 0)
        {
          // Don't bother trying to send nothingness.
          // Also Socket.Send blocks forever if you try to send nothing.

          return true;
        }

        // Refusing here also keeps the Connecting state out, because connection is not set until
        // Connect succeeds.
        if (!IsConnected)
        {
          OnConnectionError(ConnectionError.Write, null, "Write attempt while not connected.");
          return false;
        }

        try
        {
          if (WriteDelay == TimeSpan.Zero)
          {
            connection.Stream.Write(bytes, 0, bytes.Length);
          }
          else
          {
            // The sleep comes before each byte, so 3 bytes at 20 ms take at least 60 ms while
            // workingLock is held. An abort partway returns false, and the bytes already sent are
            // not added to TotalBytesSent.
            for (int k = 0; k < bytes.Length; k++)
            {
              Thread.Sleep(WriteDelay);

              if (IsDisposed || !IsConnected || !Descriptor.IsConnected)
              {
                return false;
              }

              connection.Stream.Write(bytes, k, 1);
            }
          }

          // Only complete writes are counted.
          TotalBytesSent += bytes.Length;

          return true;
        }
        catch (Exception e)
        {
          OnConnectionError(ConnectionError.Write, e);

          if (DisconnectOnWriteError)
          {
            // Called while workingLock is held. Disconnect's Monitor.Wait releases the lock fully,
            // so the reader can still finish the teardown.
            Disconnect();
          }

          return false;
        }
      }
    }
    #endregion

    #region Event related
    private void OnConnectionError(ConnectionError error, Exception e = null, string message = null)
    {
      // Each error reaches observers as a ConnectionProblem carrying the optional exception and
      // message, and then reaches ConnectionErrors with the error kind alone.
      NotifyProblem(new ConnectionProblem { Error = error, Message = message, Exception = e });
      ConnectionErrors.Fire(error);
    }

    private void OnLog(string message)
    {
      // Messages are dropped unless IsLogging is set.
      if (IsLogging)
      {
        LogMessage(message);
      }
    }
    #endregion

    #region Properties
    public Property<string> NameProperty { get; private set; }
    public Property<string> AddressProperty { get; private set; }
    public Property<string> DetailsProperty { get; private set; }
    public Property<ConnectionState> ConnectionStateProperty { get; private set; }
    public Property<bool> IsConnectedProperty { get; private set; }
    public Property<bool> IsWorkingProperty { get; private set; }
    #endregion

    #region Property related
    /// <summary>
    /// Each Property wraps a lambda over the matching getter and is passed the current
    /// IsLoggingPropertyChanges value. These are the objects that the descriptor forwarding and the
    /// ConnectionState setter notify.
    /// </summary>
    private void CreateProperties()
    {
      NameProperty = Property.Capture(this, () => Name, IsLoggingPropertyChanges);
      AddressProperty = Property.Capture(this, () => Address, IsLoggingPropertyChanges);
      DetailsProperty = Property.Capture(this, () => Details, IsLoggingPropertyChanges);
      ConnectionStateProperty = Property.Capture(this, () => ConnectionState, IsLoggingPropertyChanges);
      IsConnectedProperty = Property.Capture(this, () => IsConnected, IsLoggingPropertyChanges);
      IsWorkingProperty = Property.Capture(this, () => IsWorking, IsLoggingPropertyChanges);
    }
    #endregion
  }
}
