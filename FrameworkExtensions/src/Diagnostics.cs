/*
 * Provides central logging and failure reporting on top of Platform.Services. Every Log overload
 * ends in the single-line form, which writes under LogLock. The list form holds the same
 * re-entrant lock across all its lines, so those lines are not split by other Log calls. Assert
 * and the Fail overloads all end in the four-argument Fail, which logs the message and any
 * exception details as warnings and then calls Platform.Services.Fail.
 */
namespace FrameworkExtensions
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    public static class Diagnostics
    {
        [DebuggerHidden]
        public static void Log(
            string line, 
            string tag = null, 
            LogType type = LogType.Information
            )
        {
            lock (LogLock)
                Platform.Services.Log(tag, line, type);
        }

        [DebuggerHidden]
        public static void Log(
            IList<string> lines, 
            string tag = null, 
            LogType type = LogType.Information
            )
        {
            lock (LogLock)
                foreach (var line in lines)
                    Log(line, tag, type);
        }    

        [DebuggerHidden]
        public static void Log(
            IProblem problem,
            string tag = null,
            LogType type = LogType.Warning
            )
        {
            Log("Problem: {0}".Using(problem), tag, type);
        }

        [DebuggerHidden]
        public static void Log(
            Exception exception,
            string tag = null,
            LogType type = LogType.Error
            )
        {
            Log("Exception: {0}".Using(exception), tag, type);
        }

        [DebuggerHidden]
        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Fail("Assertion failed.");
            }
        }

        [DebuggerHidden]
        public static void Assert(bool condition, String message)
        {
            if (!condition)
            {
                Fail("Assertion failed: " + message);
            }
        }

        /// <summary>
        /// Used for logic errors. The failure is logged and reported
        /// to the platform services.
        /// </summary>
        [DebuggerHidden]
        public static void Fail(string message = null)
        {
            Fail(message, null, 2);
        }

        [DebuggerHidden]
        public static void Fail(Exception e)
        {
            Fail(null, e, 2);
        }

        [DebuggerHidden]
        public static void Fail(string message, Exception e)
        {
            Fail(message, e, 2);
        }

        /// <summary>
        /// Because of the default text, message is never null or empty after the first check. The
        /// stack trace, fetched with skipFrames, is logged only when an exception is given. The
        /// shorter overloads pass 2.
        /// </summary>
        [DebuggerHidden]
        public static void Fail(string message, Exception e, int skipFrames)
        {
            if (String.IsNullOrEmpty(message))
            {
                message = "A logic error has occured.";
            }

            if (message.IsNotNullOrBlank())
            {
                Log(message, null, LogType.Warning);
            }

            if (e != null)
            {
                var stackTrace = Platform.Services.GetStackTrace(skipFrames);

                Log(e.Message, null, LogType.Warning);
                Log(stackTrace, null, LogType.Warning);
            }

            Platform.Services.Fail(message);
        }

        /// <summary>
        /// Marked Conditional("DEBUG"), so calls to it are removed from builds without the DEBUG
        /// symbol and the check never runs there.
        /// </summary>
        [Conditional("DEBUG")]
        public static void AssertPlatformServices()
        {
            if (Platform.Services == null)
            {
                throw new Exception(
                    "Platform services object has not been provided");
            }
        }

        private static readonly object LogLock = new object();
    }
}
