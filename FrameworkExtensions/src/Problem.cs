/*
 * Holds a problem report: a message plus an optional subject, exception and diagnostic bytes. Dump
 * flattens these into lines for diagnostics, and ConnectionProblem puts the name of its
 * ConnectionError in front of the message.
 */
using System;
using System.Collections.Generic;

namespace FrameworkExtensions
{
    public class Problem : IProblem
    {
        string message;
        public virtual string Message { get { return message; } set { message = value; } }
        public object Subject { get; set; }
        public Exception Exception { get; set; }
        public IList<byte> DiagnosticBytes { get; set; }

        /// <summary>
        /// Lines come in a fixed order: message, subject dump, exception, then byte dump. The
        /// message line is added even when it is null; the subject and exception are skipped when
        /// null, and the bytes are skipped unless HasElements holds.
        /// </summary>
        public virtual IList<string> Dump()
        {
            var result = new List<string>();
            result.Add(this.Message);
            if (this.Subject != null)
                result.Add("Subject: {0}".Using(this.Subject.Dump()));
            if (Exception != null)
                result.Add("Error: {0}".Using(Exception));
            if (DiagnosticBytes.HasElements())
                foreach (var line in DiagnosticBytes.DumpBuffer(32, " ", DiagnosticBytesDumpFlags)) result.Add(line);
            return result;
        }

        public override string ToString() { return Message; } 

        /// <summary>
        /// Subclasses override this to change which formats the byte dump shows.
        /// </summary>
        protected virtual ListExtensions.DumpFlags[] DiagnosticBytesDumpFlags { get {
            return new ListExtensions.DumpFlags[] { ListExtensions.DumpFlags.Hex, ListExtensions.DumpFlags.Char, ListExtensions.DumpFlags.Byte }; } }

    }

    public class ConnectionProblem : Problem
    {
        /// <summary>
        /// The getter rebuilds the text from Error on every read, while the setter stores only the
        /// trailing part, so a read does not return exactly what was set.
        /// </summary>
        public override string Message { get { return "{0}. {1}".Using(Error.ToString().SepInitialCaps(" ", true), base.Message).Trim(); } set { base.Message = value; } }
        public ConnectionError Error { get; set; }
    }
}
