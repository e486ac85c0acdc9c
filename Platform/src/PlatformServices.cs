/*
 * Defines the base of the platform layer. Subclasses must supply connectivity, local storage,
 * modal messages and FTP access. The class itself gives concrete thread starting, stack
 * inspection, console logging and SHA-256 hashing, and treats optional features such as phone,
 * email and background tasks as unsupported. Timers come from CreateTimer as a wrapper over
 * System.Threading.Timer. The wrapper either repeats at a fixed period or, when Overlaped is
 * false, fires once and reschedules itself only after each round of handlers returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using FrameworkExtensions;
using System.Security.Cryptography;

namespace Platform
{
    /// <summary>
    /// Provides platform-specific behavior testing and extensions.
    /// </summary>
    public abstract class PlatformServices : IPlatformServices
    {
        public abstract bool IsInternetConnected { get; }

        /// <summary>
        /// Checks local storage
        /// </summary>
        public abstract bool HasLocalStorage(StorageType type, string name);

        /// <summary>
        /// Gets local storage
        /// </summary>
        public abstract IList<byte> GetLocalStorage(StorageType type, string name);

        /// <summary>
        /// Sets local storage
        /// </summary>
        public abstract void SetLocalStorage(StorageType type, string name, IList<byte> data);

        /// <summary>
        /// Blocks the current thread
        /// </summary>
        public void Delay(TimeSpan time)
        {
            Thread.Sleep(time);
        }

        /// <summary>
        /// Starts a named thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartThread(Action action, string name, bool background, int stackFrame)
        {
            // A null or blank name is replaced by a default chosen from the background flag.
            if (name.IsNullOrBlank())
            {
                name = background ? "Background" : "Worker";
            }
            // Frame 0 is StartThread itself, which NoInlining keeps on the stack, so stackFrame 1
            // names the class of its direct caller. This prefix is added only while a debugger is
            // attached.
            if (Debugger.IsAttached)
            {
                var call = new StackTrace().GetFrame(stackFrame).GetMethod();
                name = "{0} {1}".Using(call.ReflectedType.ClassName(), name);
            }

            // The context argument is ignored, because Start is called with no argument and the
            // lambda only runs the action.
            var thread = new Thread((Object context) =>
            {
                action();
            }) { Name = name, IsBackground = background };
            thread.Start();
        }

        /// <summary>
        /// Get the method name from a call on the stack.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetCallingMethodName(int stackFrame)
        {
            // Adding one skips this method's own frame. Substring(4) drops the first four
            // characters, so a property accessor named get_Title yields Title.
            return new StackFrame(stackFrame + 1).GetMethod().Name.Substring(4);
        }

        /// <summary>
        /// Get the current stack trace, excluding the specified number of frames.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetStackTrace(int skipFrames)
        {
            // Passing true asks for file and line information where symbols are available.
            return new StackTrace(skipFrames, true).ToString();
        }

        public virtual void Log(string tag, string text, LogType type)
        {
            // A null tag prints the text alone. The log type is not used by this base
            // implementation.
            Console.WriteLine(tag == null ? text : "{0}: {1}".Using(tag, text));
        }

        /// <summary>
        /// The base Fail does nothing. DebuggerHidden keeps the debugger from stepping into it.
        /// </summary>
        [DebuggerHidden]
        public virtual void Fail(string message)
        {
        }

        Action<Action, bool> iDispatcher;

        public Action<Action, bool> Dispatcher
        {
            get
            {
                return iDispatcher;
            }
            set
            {
                iDispatcher = value;
            }
        }

        public byte[] ComputeSha256(byte[] data)
        {
            // Each call creates its own SHA256 instance, so calls share no hashing state.
            var hash = SHA256.Create();
            return hash.ComputeHash(data);
        }

        public abstract void ModalUserMessage(Action<string> handler, string title, string message, string cancel, params string[] options);

        public virtual void OpenAppSettings()
        {
            throw new NotSupportedException();
        }

        public ITimer CreateTimer()
        {
            // Each call returns a new timer that stays idle until IsEnabled is set to true.
            return new Platform.Timer();
        }

        public virtual int StartBackgroundTask(Action onTimeHasExpired)
        {
            // The base version starts no task and returns 0, which EndBackgroundTask below
            // ignores.
            return 0;
        }

        public virtual void EndBackgroundTask(int taskId)
        {
        }

        public virtual bool IsPhoneSupported
        {
            get { return false; }
        }

        public virtual bool CallPhoneNumber(string number)
        {
            throw new NotSupportedException();
        }

        public virtual bool IsEmailSupported
        {
            get { return false; }
        }

        public virtual void SendEmail(string destAddress, string subject, string content, Action<EmailSendResult> finished)
        {
            if (finished != null)
            {
                // Nothing is sent here. A non-null callback is told the send was cancelled, and a
                // null one is skipped.
                finished.Fire(EmailSendResult.Cancelled);
            }
        }

        public abstract IList<string> FtpDirectory(string server, string path, string user, string pass, uint port);

        public abstract IList<byte> FtpDownload(string server, string path, string user, string pass, int length, Action<double> progress, uint port);
        public abstract void FtpUpload(IList<byte> data, string server, string path, string user, string pass, Action<double> progress, Action<Exception> completed, uint port);
    }

    /// <summary>
    /// The setters are read only when IsEnabled creates the underlying timer. Changes made while it
    /// runs take effect after disabling and enabling again.
    /// </summary>
    class Timer : ITimer, IDisposable
    {
        System.Threading.Timer timer;

        public Action Elapsed { private get; set; }

        public TimeSpan DueTime { private get; set; }

        public TimeSpan Period { private get; set; }

        public bool Overlaped { private get; set; }

        public bool IsEnabled
        {
            set
            {
                if (value)
                {
                    if (timer == null)
                    {
                        // DueTime still equal to the MinValue set in the constructor means
                        // "unset", so the first tick waits one Period. For example, with Period at
                        // 500 ms the first tick comes after 500 ms, and with both left unset it
                        // fires at once.
                        int dueTime = (DueTime == TimeSpan.MinValue ? (int)Period.TotalMilliseconds : (int)DueTime.TotalMilliseconds);
                        // A zero period makes the threading timer one-shot. OnTimedOut then rearms
                        // it after the handlers finish.
                        int period = Overlaped ? (int)Period.TotalMilliseconds : 0;
                        timer = new System.Threading.Timer(OnTimedOut, null, dueTime, period);
                    }
                }
                else
                {
                    // Disposing and clearing the field lets a later enable build a fresh timer
                    // from the current settings.
                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
            }
        }

        public void Dispose()
        {
            IsEnabled = false;
        }

        public Timer()
        {
            // Period starts at zero, so an enabled timer with no settings ticks only once.
            DueTime = TimeSpan.MinValue;
            Period = TimeSpan.Zero;
        }

        void OnTimedOut(object state)
        {
            Elapsed.Fire();

            // In overlapped mode the threading timer repeats by itself. A zero Period means a
            // single tick with nothing to reschedule.
            if (!Overlaped && Period != TimeSpan.Zero)
            {
                // The field is copied to a local because disabling on another thread can set it to
                // null between the check and the call. It can also dispose the timer just before
                // the call, and then there is nothing to reschedule.
                var timer = this.timer;
                if (timer != null)
                {
                    try
                    {
                        // Next tick is scheduled after all the timed-out event handlers complete.
                        timer.Change((int)Period.TotalMilliseconds, 0);
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }
    }
}
