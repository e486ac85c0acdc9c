/*
 * Wraps a TCP connection to one host and port as a stream device. ConnectAsync and DisconnectAsync
 * check a pending-connect field and move ConnectionState between Disconnected, Connecting,
 * Connected and Disconnecting under one lock. The connect callback opens the NetworkStream and
 * starts StartReading. StartReading then loops over the stream, hands each received chunk to
 * observers through NotifyNext and calls DisconnectAsync when the far end closes. SendAsync writes
 * to the same stream field, and disposal goes through DisconnectAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Threading.Tasks;
using FrameworkExtensions;

namespace Platform.Windows
{
    /// <summary>
    /// Observers of the base type receive each chunk read from the socket, and read failures as
    /// problems.
    /// </summary>
    public class NetworkDevice : DisposableObservable<IList<byte>>, IStreamDevice
    {
        private Action<ConnectionError> connectionErrors;
        private Action<IList<byte>> sendSpy;
        private Action<string> logMessage;

        /// <summary>
        /// Only stores the endpoint, so no socket is opened until ConnectAsync is called.
        /// </summary>
        internal NetworkDevice(string hostName, int port)
        {
            HostName = hostName;
            Port = port;
            CreateProperties();
        }

        protected override void DisposeNative()
        {
        }

        /// <summary>
        /// Disposal calls DisconnectAsync and ignores its result; while a connect is pending or
        /// Connecting, that call returns a problem and leaves the client as it is.
        /// </summary>
        protected override void DisposeManaged()
        {
            DisconnectAsync();
        }

        public string Name
        {
            get { return Address; }
        }

        public string Details
        {
            get { return Address; }
        }

        public string Address
        {
            // Fills the "{0}:{1}" pattern with HostName and Port; Name and Details both reuse this
            // value.
            get { return "{0}:{1}".Using(HostName, Port); }
        }

        public string SerialNumber
        {
            get { return null; }
        }

        public string HostName { get; set; }
        public int Port { get; set; }

        public ConnectionState ConnectionState
        {
            get { return connectionState; }
            // Every state change is passed to Property.Set along with ConnectionStateProperty,
            // which the descriptor hands out to its own subscribers.
            set { Property.Set(ref connectionState, value, OnPropertyChanged, ConnectionStateProperty); }
        }

        public Property<ConnectionState> ConnectionStateProperty { get; private set; }

        public bool IsLogging { get; set; }

        public event Action<ConnectionError> ConnectionErrors
        {
            add { connectionErrors += value; }
            remove { connectionErrors -= value; }
        }

        public event Action<IList<byte>> SendSpy
        {
            add { sendSpy += value; }
            remove { sendSpy -= value; }
        }

        public event Action<string> LogMessage
        {
            add { logMessage += value; }
            remove { logMessage -= value; }
        }

        private ConnectionState connectionState;
        /// <summary>
        /// Guards the pending check and the state moves in ConnectAsync and DisconnectAsync; the
        /// connect callback and StartReading change state without taking it.
        /// </summary>
        private object pendingLock = new object();
        private TaskCompletionSource<IConnectionResult> pendingOperation;
        /// <summary>
        /// Replaced by each ConnectAsync attempt and set to null by DisconnectAsync; StartReading
        /// checks it for null to stop.
        /// </summary>
        private TcpClient client;

        /// <summary>
        /// Returns a completed task at once in three cases: with a problem when a connect is
        /// pending or the state is Connecting or Disconnecting, and with success when already
        /// Connected. Otherwise it moves to Connecting and returns a task that the connect callback
        /// completes.
        /// </summary>
        public Task<IConnectionResult> ConnectAsync()
        {
            lock (pendingLock)
            {
                if (pendingOperation != null)
                {
                    var result = new ConnectionResult
                    {
                        Problem = new Problem { Message = "Operation is pending" },
                    };
                    return Task.FromResult<IConnectionResult>(result);
                }

                switch (ConnectionState)
                {
                    case ConnectionState.Connected:
                        return Task.FromResult<IConnectionResult>(new ConnectionResult());

                    case ConnectionState.Disconnected:
                        ConnectionState = ConnectionState.Connecting;
                        break;

                    default:
                        var result = new ConnectionResult
                        {
                            Problem = new Problem { Message = "Invalid state" },
                        };
                        return Task.FromResult<IConnectionResult>(result);
                }

                // The connect callback clears the field and completes this source, so it stays
                // non-null only while BeginConnect is outstanding. The callback may run before
                // BeginConnect returns, so the source is kept aside for it and the return below.
                pendingOperation = new TaskCompletionSource<IConnectionResult>();
                var connecting = pendingOperation;

                try
                {
                    // A new client is made for each attempt, because DisconnectAsync leaves the
                    // field null.
                    client = new TcpClient();
                    client.BeginConnect(HostName, Port, result =>
                        {
                            // Cleared first, as a caller's continuation may run inside SetResult
                            // and connect or disconnect at once; until then both report
                            // "Operation is pending".
                            pendingOperation = null;
                            Exception error = null;
                            try
                            {
                                // EndConnect rethrows any connect failure; it is kept as the
                                // result's Exception so it does not escape the callback.
                                client.EndConnect(result);
                            }
                            catch (Exception e)
                            {
                                error = e;
                            }
                            // The socket's Connected flag, not the caught error, decides the
                            // outcome, so only a live socket counts as success.
                            if (client.Connected)
                            {
                                // The stream is set before reading starts and before Connected is
                                // reported, so a send can go through by the time callers see
                                // Connected.
                                stream = client.GetStream();
                                StartReading();
                                ConnectionState = ConnectionState.Connected;
                                connecting.SetResult(new ConnectionResult());
                            }
                            else
                            {
                                // The failed client is closed, but the field still refers to it
                                // until the next ConnectAsync replaces it.
                                client.Close();
                                ConnectionState = ConnectionState.Disconnected;
                                connecting.SetResult(new ConnectionResult { Problem = new Problem { Message = "Socket connection failed", Exception = error } });
                            }
                        }, null);

                    return connecting.Task;
                }
                catch (Exception e)
                {
                    // A synchronous throw from TcpClient or BeginConnect means no callback will
                    // run, so the state and the pending field are reset here.
                    ConnectionState = ConnectionState.Disconnected;
                    pendingOperation = null;
                    return Task.FromResult<IConnectionResult>(new ConnectionResult { Problem = e.ToProblem() });
                }
            }
        }

        /// <summary>
        /// Always completes synchronously. It refuses while a connect is pending or the state is
        /// Connecting or Disconnecting, and succeeds at once when already Disconnected. Otherwise
        /// it closes the client.
        /// </summary>
        public Task<IConnectionResult> DisconnectAsync()
        {
            lock (pendingLock)
            {
                if (pendingOperation != null)
                {
                    var result = new ConnectionResult
                    {
                        Problem = new Problem { Message = "Operation is pending" },
                    };
                    return Task.FromResult<IConnectionResult>(result);
                }

                switch (ConnectionState)
                {
                    case ConnectionState.Disconnected:
                        return Task.FromResult<IConnectionResult>(new ConnectionResult());

                    case ConnectionState.Connected:
                        ConnectionState = ConnectionState.Disconnecting;
                        break;

                    default:
                        var result = new ConnectionResult
                        {
                            Problem = new Problem { Message = "Invalid state" },
                        };
                        return Task.FromResult<IConnectionResult>(result);
                }

                try
                {
                    // Closing the client ends StartReading's outstanding read, and that loop sees
                    // Disconnecting or a replaced stream and raises no problem.
                    client.Close();
                    return Task.FromResult<IConnectionResult>(new ConnectionResult());
                }
                catch (Exception e)
                {
                    return Task.FromResult<IConnectionResult>(new ConnectionResult { Problem = e.ToProblem() });
                }
                finally
                {
                    // Runs whether Close threw or not, so this path always ends Disconnected with
                    // no client and no stream.
                    client = null;
                    stream = null;
                    ConnectionState = ConnectionState.Disconnected;
                }
            }
        }

        /// <summary>
        /// sendSpy sees the bytes of every call, even when nothing is connected. The write is
        /// started and not awaited, so true means only that a stream existed, not that the bytes
        /// were sent.
        /// </summary>
        public Task<bool> SendAsync(IList<byte> bytes)
        {
            sendSpy.Fire(bytes);

            // Copied, as a DisconnectAsync on another thread may clear the field meanwhile.
            var stream = this.stream;
            if (stream != null)
            {
                stream.WriteAsync(bytes.ToArray(), 0, bytes.Count);
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Set by the connect callback and cleared by DisconnectAsync; StartReading compares it
        /// with its own copy to tell whether its connection is still current.
        /// </summary>
        private NetworkStream stream;

        /// <summary>
        /// Being async void, it runs detached from the connect callback and nothing awaits it, so
        /// every failure has to be handled inside.
        /// </summary>
        private async void StartReading()
        {
            // Remembers which connection this loop serves, so later checks can tell whether
            // DisconnectAsync or a newer connect has replaced the stream.
            var reading = stream;
            try
            {
                var buffer = new byte[1024];
                int read;

                // Bytes already waiting when the connection opens are read synchronously and
                // thrown away, so they never reach observers.
                while (stream.DataAvailable)
                {
                    read = stream.ReadAsync(buffer, 0, buffer.Length).Result;
                }

                // A zero-byte read means the far end closed the connection and ends the loop; each
                // read takes at most 1024 bytes.
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                {
                    // Checked after each read, so data that arrives after DisconnectAsync has
                    // cleared the client is dropped.
                    if (client == null || !client.Connected)
                        break;

                    // Only the first read bytes of the reused buffer are passed on as the chunk.
                    var data = buffer.Slice(0, read);
                    base.NotifyNext(data);
                }
            }
            catch (Exception e)
            {
                // A read ended by DisconnectAsync closing the client is no problem.
                if (stream == reading && ConnectionState != ConnectionState.Disconnecting)
                    base.NotifyProblem(e.ToProblem());
            }

            // The far end closed or the link failed: the device reports Disconnected. After a
            // DisconnectAsync, or once a new connection has its own stream, nothing is done.
            if (stream == reading)
                DisconnectAsync();
        }

        private void OnConnectionError(ConnectionError error)
        {
            connectionErrors.Fire(error);
        }

        private void OnLog(string message)
        {
            if (IsLogging)
                logMessage.Fire(message);
        }

        private void CreateProperties()
        {
            // raiseOnInitialize is false, so creating the property sends no notice for the
            // starting state.
            ConnectionStateProperty = Property.Capture(this, () => ConnectionState, raiseOnInitialize: false);
        }
    }
}
