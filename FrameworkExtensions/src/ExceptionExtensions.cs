using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FrameworkExtensions
{
	#region ExceptionExtensions
	public static class ExceptionExtensions
	{
		public static IProblem ToProblem(this Exception that, string message = null, object subject = null)
		{
			return new Problem { Message = message, Exception = that, Subject = subject };
		}

		/// <summary>
		/// Concatenate the messages of all exceptions in the chain, eliminating duplicates
		/// </summary>
		/// <param name="that">The exception at the head of a chain of nested inner exceptions</param>
		/// <param name="delimiter">Separator between messages</param>
		/// <param name="includeNames">Prefix each message with the name of its exception type</param>
		/// <param name="stackTrace">Append the stack trace of each exception</param>
		/// <returns>All messages the exception and its inners in the correct order</returns>
		public static string Messages(this Exception that, string delimiter = "  ", bool includeNames = false, bool stackTrace = false)
		{
			try
			{
				var sb = new StringBuilder();
				// Exceptions with blank messages are skipped, but the walk still continues into
				// their inner exceptions.
				for (; that != null; that = that.InnerException)
					if (!String.IsNullOrWhiteSpace(that.Message))
					{
						// Plain Exception gets no type prefix; foreign exceptions also show the
						// type name they came from.
						if (includeNames && that.GetType() != typeof(Exception))
						{
							sb.Append(that.GetType().Name);
							if (that.GetType() == typeof(ForeignException))
								sb.AppendFormat(" ({0})", (that as ForeignException).TypeName);
							sb.Append(": ");
						}
						sb.Append(that.Message);
						sb.Append(delimiter);
						if (stackTrace)
						{
							sb.Append(that.StackTrace);
							sb.Append(delimiter);
						}
					}
				// Trim removes the trailing delimiter only when the delimiter is whitespace.
				return sb.ToString().Trim();
			}
			catch (Exception ex) { Diagnostics.Fail(ex); return string.Empty; }
		}

		/// <summary>
		/// Returns nested exceptions' messages and trace stacks in a list for diagnostics. 
		/// Formats each nested exception as "Exception name: message", followed by lines of the stack trace of limited count
		/// </summary>
		/// <param name="that">The exception at the head of the chain</param>
		/// <param name="includeTrace">Default is true, named parameters reduces accidental errors.</param>
		/// <param name="maxTraceLines">Default is 100, named parameters reduces accidental errors.</param>
		/// <returns>List of nested exceptions</returns>
		public static IList<string> Dump(this Exception that, bool includeTrace = true, int maxTraceLines = 100, int maxDumpLines = 100)
		{
			try
			{
				var result = new List<string>();
				for (; that != null; that = that.InnerException)
				{
					result.Add(string.Format("{0}: {1}", that.GetType().Name, that.Message));
					// A null trace, as with an exception never thrown, adds only the name and
					// message line.
					if (!(includeTrace && that.StackTrace != null)) continue;
					IList<string> lines = that.StackTrace.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
					if (lines == null || lines.Count == 0) continue;
					// Adds at most maxTraceLines lines, then a note with the count left over, e.g.
					// 130 lines at limit 100 shows 100 and says 30 remain. maxDumpLines is not
					// used here.
					result.AddSlice(lines, maxTraceLines);
					if (lines.Count > maxTraceLines)
						result.Add(string.Format("({0} remaining lines not shown.", lines.Count - maxTraceLines));
				}
				return result;
			}
			catch (Exception ex) { Diagnostics.Fail(ex); return new List<string>(); }
		}


		/// <summary>
		/// Returns the chain of exceptions and their causing exceptions in a single container
		/// </summary>
		/// <param name="that">The exception at the head of the chain</param>
		/// <returns>A containter with the head of the chain and the exceptions it is chained to</returns>
		public static List<Exception> ToList(this Exception that)
		{
			var result = new List<Exception>();
			for (; that != null; that = that.InnerException)
				result.Add(that);
			return result;
		}

		public static void ThrowIfArgNull<T>(this T that, string paramName = null, string message = null) where T : class
		{
			if (that == null)
				throw new ArgumentNullException(paramName, message);
		}
	}
	#endregion

	#region ForeignException
	/// <summary>
	/// An exception that carries the type name and stack trace of an exception raised elsewhere
	/// </summary>
	public class ForeignException : Exception
	{
		string typeName;
		string traceStack;

		/// <summary>
		/// The stack trace is kept as given because an exception made here has no trace of its own.
		/// </summary>
		public ForeignException(string typeName, string message, string stackTrace, Exception inner) : base(message, inner)
		{
			this.typeName = typeName;
			this.traceStack = stackTrace;
		}
		public string TypeName { get { return typeName; } }

		/// <summary>
		/// Replaces the runtime trace so Messages and Dump show the remote one.
		/// </summary>
		public override string StackTrace { get { return traceStack; } }
	}
	#endregion
}
