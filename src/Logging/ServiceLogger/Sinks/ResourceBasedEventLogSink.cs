/*
 * Writes each formatted log message to the Windows event log under a configured source name. Every
 * event gets a fixed event id and category, and its entry type is mapped from the log level. Any
 * failure, such as an unavailable source, is swallowed so logging cannot stop the service.
 */
using System.Diagnostics;
using CdbIngestService.Infrastructure;
using Microsoft.Extensions.Options;

namespace CdbIngestService.Logging.ServiceLogger.Sinks;

public sealed class ResourceBasedEventLogSinkOptions
{
    public string SourceName { get; set; } = null!;
}

public sealed class ResourceBasedEventLogSink : ISink
{
    /// <summary>
    /// Every event uses message id 256 and category 1, so the severity is carried only by the entry
    /// type.
    /// </summary>
    public static class LegacyDelphiSoapServerEventIds
    {
        // the default message due to the lack of legacy message IDs, all messages were written with this
        public const int GenericMessage = 256;

        // the default category
        public const short GenericCategory = 1;
    }

    private readonly IOptionsMonitor<ResourceBasedEventLogSinkOptions> _optionsMonitor;
    private readonly object _sync = new();

    public ResourceBasedEventLogSink(IOptionsMonitor<ResourceBasedEventLogSinkOptions> optionsMonitor)
    {
        _optionsMonitor = optionsMonitor;
    }

    public SinkType SinkType => SinkType.ResourceBasedEventLog;

    public void Write(LogEntry entry, string formattedMessage)
    {
        try
        {
            var options = _optionsMonitor.CurrentValue;
            var eventInstance = new EventInstance(
                LegacyDelphiSoapServerEventIds.GenericMessage,
                LegacyDelphiSoapServerEventIds.GenericCategory,
                MapEntryType(entry.LogLevel)
            );
            // The formatted message is passed as the single insertion string for message 256 of
            // the source's message resource.
            EventLog.WriteEvent(options.SourceName,eventInstance, formattedMessage);
        }
        catch
        {
            // event log errors must not take down the service
        }
    }

    /// <summary>
    /// Critical and Error both become Error. Debug, Trace and any other value, including None,
    /// become Information.
    /// </summary>
    private static EventLogEntryType MapEntryType(LogLevel logLevel) => logLevel switch
    {
        LogLevel.Critical => EventLogEntryType.Error,  // eventlog doesn't know critical
        LogLevel.Error => EventLogEntryType.Error,
        LogLevel.Warning => EventLogEntryType.Warning,
        LogLevel.Information => EventLogEntryType.Information,
        LogLevel.Debug => EventLogEntryType.Information,
        LogLevel.Trace => EventLogEntryType.Information,
        _ => EventLogEntryType.Information
    };
}
