using System;

namespace CdbIngestService.Logging.ServiceLogger.Formatters
{
    /// <summary>
    /// FormatterType
    /// </summary>
    public enum FormatterType { SimpleText, EventLog }


    /// <summary>
    /// IFormatter
    /// </summary>
    public interface IFormatter
    {
        /// <summary>
        /// Type of formatter
        /// </summary>
        FormatterType FormatterType { get; }
        /// <summary>
        /// Format entry
        /// </summary>
        /// <param name="entry">message</param>
        /// <returns></returns>
        string Format(LogEntry entry);
    }
}
