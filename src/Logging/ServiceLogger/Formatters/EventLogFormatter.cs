/*
 * Builds a multi-line message for event log output. It writes the message text, then optional
 * level, category and event id lines, then optional scopes and exception details. Options are read
 * from the monitor on every call, so configuration changes take effect on the next entry.
 */
using System.Text;
using Microsoft.Extensions.Options;

namespace CdbIngestService.Logging.ServiceLogger.Formatters;

public sealed class EventLogFormatterOptions : FormatterOptions
{
    public bool IncludeMetadataInMessage { get; set; }
}

public sealed class EventLogFormatter : IFormatter
{
    private readonly Func<EventLogFormatterOptions> _getOptions;

    public EventLogFormatter(IOptionsMonitor<EventLogFormatterOptions> options)
    {
        _getOptions = () => options.CurrentValue;
    }

    public FormatterType FormatterType => FormatterType.EventLog;

    public string Format(LogEntry entry)
    {
        var options = _getOptions();
        var sb = new StringBuilder();

        // A null, empty or whitespace-only message adds no line, so an entry with only an
        // exception starts at the "Exception:" header.
        if (!string.IsNullOrWhiteSpace(entry.Message))
        {
            sb.AppendLine(entry.Message);
        }

        if (options.IncludeMetadataInMessage)
        {
            sb.AppendLine($"Level: {entry.LogLevel.ToString().ToUpperInvariant()}");
            sb.AppendLine($"Category: {entry.Category}");
            sb.AppendLine($"EventId: {entry.EventId.Id}");
        }

        if (options.IncludeScopes && entry.Scopes.Count > 0)
        {
            sb.AppendLine("Scopes:");
            foreach (var scope in entry.Scopes)
            {
                sb.AppendLine($"  => {scope}");
            }
        }

        if (entry.Exception is not null)
        {
            sb.AppendLine("Exception:");
            sb.AppendLine(FormatExceptionHelper.FormatException(entry.Exception, options.IncludeExceptionStackTrace));
        }

        // TrimEnd drops the newline that the last AppendLine leaves. An entry with nothing to add
        // yields an empty string.
        return sb.ToString().TrimEnd();
    }
}
