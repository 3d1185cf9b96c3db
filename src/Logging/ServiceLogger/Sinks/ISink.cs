using System;

namespace CdbIngestService.Logging.ServiceLogger.Sinks
{
    /// <summary>
    /// SinkType
    /// </summary>
    public enum SinkType { Console, File, ResourceBasedEventLog }

    /// <summary>
    /// ISink
    /// </summary>
    public interface ISink
    {
        /// <summary>
        /// Type
        /// </summary>
        SinkType SinkType { get; }

        /// <summary>
        /// Write
        /// data are passed here as formatted message even if they are used in formatted message, or if there is no formatter so here formatted message is passed
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="formattedMessage"></param>
        void Write(LogEntry entry, string formattedMessage);
    }
}
