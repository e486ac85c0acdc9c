/*
 * Contracts for describing and reporting problems: an IProblem carries a message, subject,
 * exception and diagnostic bytes, while sources raise problems or log lines as events.
 */
using System;
using System.Collections.Generic;

namespace FrameworkExtensions
{
	public interface IProblem
	{
		string Message { get; }
		object Subject { get; }
		Exception Exception { get; }
		IList<byte> DiagnosticBytes { get; }
		IList<string> Dump();
	}

	public interface IProblemSource
	{
		event Action<IProblem> Problems;
	}

	public interface ILogSource
	{
		event Action<string> LogMessage;
		bool IsLogging { get; set; }
	}

	public enum LogType
	{
		Information,
		Warning,
		Error
	}
}
