// Stand-in for the Windows event log (System.Diagnostics.EventLog), compiled into the service on
// non-Windows builds only: events are appended as lines to the file named by EVENTLOG_FILE.
namespace System.Diagnostics
{
    /// <summary>
    /// The event's identity; the framework's own type throws off Windows.
    /// </summary>
    public class EventInstance
    {
        public EventInstance(long instanceId, int categoryId, EventLogEntryType entryType)
        {
            InstanceId = instanceId;
            CategoryId = categoryId;
            EntryType = entryType;
        }

        public long InstanceId { get; set; }
        public int CategoryId { get; set; }
        public EventLogEntryType EntryType { get; set; }
    }

    public class EventLog
    {
        private static readonly object Sync = new();

        /// <summary>
        /// One line per event: entry type, source, event id, category and message. With no file
        /// named it throws, as writing under an unregistered source does.
        /// </summary>
        public static void WriteEvent(string source, EventInstance instance, params object[] values)
        {
            string? file = Environment.GetEnvironmentVariable("EVENTLOG_FILE");
            if (string.IsNullOrEmpty(file))
            {
                throw new InvalidOperationException($"The event source '{source}' is not registered (EVENTLOG_FILE is not set).");
            }

            string message = string.Join(" ", values).Replace("\r", "\\r").Replace("\n", "\\n");
            lock (Sync)
            {
                File.AppendAllText(file,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{instance.EntryType}\t{source}\t{instance.InstanceId}\t{instance.CategoryId}\t{message}{Environment.NewLine}");
            }
        }
    }
}
