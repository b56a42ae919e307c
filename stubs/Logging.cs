// Stand-in for Microsoft.Practices.EnterpriseLibrary.Logging: LogEntry, and Logger.Write, which writes
// the entry to System.Diagnostics.Trace under its categories.
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        public string Message { get; set; }
        public ICollection<string> Categories { get; } = new List<string>();
        public TraceEventType Severity { get; set; }
    }

    public static class Logger
    {
        public static void Write(LogEntry entry)
        {
            Trace.WriteLine(entry.Severity + ": " + entry.Message, string.Join(",", entry.Categories));
        }
    }
}
