/*
 * Routes diagnostics from devices, channels, sessions and other sources into three static outlets:
 * Log for detailed lines, Console for short status text and Problems for problem objects.
 * Subscribe inspects each source once, picks a text prefix and attaches a handler for every
 * supported interface it implements, so one object may feed several outlets. Every write to Log or
 * Console takes a shared lock. Callers set the outlet delegates and switches.
 */
using System;
using System.Collections.Generic;
using FrameworkExtensions;

namespace IxsaLor
{
   public static class Logger
   {
      /// <summary>
      /// Both entry points subscribe each argument. SubscribeProblems differs only in skipping the
      /// ILogSource hookup, so that source's own messages are not logged and its IsLogging is left
      /// unchanged.
      /// </summary>
      public static void Subscribe(params object[] sources) { foreach (var source in sources) Subscribe(source, true); }
      public static void SubscribeProblems(params object[] sources) { foreach (var source in sources) Subscribe(source, false); }

      private static void Subscribe(object source, bool logging)
      {
        if (source == null) return;
        // A source that is already subscribed is ignored, so handlers are attached at most once
        // per source; null is ignored too.
        if (Subscribed.Contains(source)) return;
        Subscribed.Add(source);

        String prefix = String.Empty;
        // The first matching test wins, so an object that is both a simulator and a device gets
        // SIM. A source that matches none of the tests logs with an empty prefix.
        if (source is IDeviceSimulator) prefix = "SIM";
        else if (source is IDevice) prefix = "DEVICE";
        else if (source is IDeviceManager) prefix = "DEVMGR";
        else if (source is IBlockChannel) prefix = "CHANNEL";
        else if (source is IxsaLor.Session.ISession) prefix = "SESSION";
        else if (source is IApplication) prefix = "APP";
        else if (source is ISharedVariable) prefix = "VAR";
        else if (source is IxsaLor.Session.SessionViewModel) prefix = "VIEWMODEL";

        // Shared by the problem event and the observable's problem callback. It logs the dump,
        // echoes connection and communications problems to the console unless the source is a
        // channel, then forwards the problem to Problems.
        Action<IProblem> echoProblem = problem => // Problems are always logged and normally shown on console
        {
           if (problem == null) return;
           OnLog("{0} PROBLEM {1}".Using(prefix, problem.Dump().ToLines()));
           if (problem is ConnectionProblem || problem is CommunicationsProblem)
           {
              if (source as IBlockChannel == null) OnConsole(problem.ToString());
           }
           Problems.Fire(problem);
        };

        if (source is ILogSource && logging)
        {
           var logger = source as ILogSource;
           logger.LogMessage += message => OnLog("{0} {1}".Using(prefix, message));
           (source as ILogSource).IsLogging = true;
        }

        if (source is IProblemSource) (source as IProblemSource).Problems += echoProblem;

        if (source is IObservable<IList<Byte>>)
        {
           var observable = source as IObservable<IList<Byte>>;
           // Incoming buffers are dumped only when IsLoggingInStream returns true at that moment
           // and the prefix starts with DEV or SIM, which covers devices, device managers and
           // simulators.
           observable.SubscribeEx(
              buffer => { if (IsLoggingInStream()) if (prefix.StartsWith("DEV") || prefix.StartsWith("SIM")) OnLog("{0} <<<".Using(prefix), buffer); },
              error => OnLog("{0} ERROR {1}".Using(prefix, error.Messages())),
              () => OnLog("{0} COMPLETED".Using(prefix)),
              echoProblem
           );
        }

        #region connectable support
        if (source is IConnectable)
        {
           Property<ConnectionState> stateProperty = (source as IConnectable).ConnectionStateProperty;
           // Every state change goes to the console. Only devices in Connecting or Disconnecting
           // get a suffix, so Connecting prints as "Connecting to" plus the device name and
           // Disconnecting as "Disconnecting from" plus the name.
           stateProperty.HasChangedTo += state =>
           {
              string target = null;
              if (source is IDevice && IsWorkingState(state)) target = " {0} {1}".Using(VerbOf(state), (source as IDevice).Name);
              OnConsole("{0}{1}".Using(state, target));
           };

           IConnectable connectable = source as IConnectable;
           connectable.ConnectionErrors += error => OnLog("{0} CONNECTION ERROR: {1}".Using(prefix, error));
        }
        #endregion

        #region stream device support
        if (source is IStreamDevice)
        {
           IStreamDevice device = source as IStreamDevice;
           device.SendSpy += bytes => { if (IsLoggingOutStream()) OnLog("{0} >>>".Using(prefix), bytes); };
        }
        #endregion

        #region channel support
        // The channel spy is attached only if IsLoggingChannelStream is already true when the
        // channel subscribes. After that, blocks are logged only while IsLoggingOutStream returns
        // true.
        if (source is IBlockChannel && IsLoggingChannelStream)
        {
           IBlockChannel channel = source as IBlockChannel;
           channel.SendSpy += block => { if (IsLoggingOutStream()) OnLog("{0} >>>".Using(prefix), block); };
        }
        #endregion

        #region update logic
        if (source is IxsaLor.Session.ISession)
        {
           IxsaLor.Session.ISession session = source as IxsaLor.Session.ISession;

           // When the session reaches Operational, its product properties are printed as two
           // console lines.
           session.SessionStateProperty.HasChangedTo += (SessionState state) =>
           {
              if (state == SessionState.Operational)
              {
                 OnConsole("{0} {1} {2}".Using(session.GetProductProperty(ProductPropertyName.Product),
                    session.GetProductProperty(ProductPropertyName.Serial), session.GetProductProperty(ProductPropertyName.Application)));
                 OnConsole("{0} {1} {2}".Using(session.GetProductProperty(ProductPropertyName.Firmware),
                    session.GetProductProperty(ProductPropertyName.Repo), session.GetProductProperty(ProductPropertyName.BuildDate)));
              }
           };
        }
        #endregion
      }

      private static void OnLog(String message)
      {
         lock (locker) // Logger is local and total log may be non-trivial
         {
            Log.Fire(message);
         }
      }

      /// <summary>
      /// The label, the dumped lines and a closing blank line are all fired under one lock, so
      /// concurrent dumps cannot interleave.
      /// </summary>
      private static void OnLog(String label, IList<Byte> buffer)
      {
         lock (locker) // Logger is local and total log may be non-trivial
         {
            Log.Fire(label);
            foreach (var line in buffer.DumpBuffer()) Log.Fire(line);
            Log.Fire(String.Empty);
         }
      }

      private static void OnConsole(String message)
      {
         lock (locker) // Logger is local and total log may be non-trivial
         {
            Console.Fire(message);
         }
      }

      private static void OnConsole(String label, IList<Byte> buffer)
      {
         lock (locker) // Logger is local and total log may be non-trivial
         {
            Console.Fire(label);
            foreach (var line in buffer.DumpBuffer()) Console.Fire(line);
            Console.Fire(String.Empty);
         }
      }

      public static Action<IProblem> Problems;
      public static Action<String> Log, Console;

      /// <summary>
      /// Stream dumping stays off until callers replace these functions. They are evaluated for
      /// each buffer, so the switch can change at run time.
      /// </summary>
      public static Func<Boolean> IsLoggingInStream = () => false, IsLoggingOutStream = () => false;

      public static Boolean IsLoggingChannelStream = false;

      #region private
      private static Boolean IsWorkingState(ConnectionState state) { return state == ConnectionState.Connecting || state == ConnectionState.Disconnecting; }
      private static String VerbOf(ConnectionState state) { return state == ConnectionState.Connecting || state == ConnectionState.Connected ? "to" : "from"; }

      private static List<Object> Subscribed = new List<Object>();
      private static Object locker = new Object();
      #endregion
   }
}
