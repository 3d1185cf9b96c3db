/*
 * Renders a log entry as one pipe-separated line: timestamp, upper-case level, optional category,
 * non-zero event id, optional scopes, and then the message. Exception text follows on new lines.
 * Options are read from the monitor on each call, so changes apply to the next entry.
 */
using System.Text;
using Microsoft.Extensions.Options;

namespace CdbIngestService.Logging.ServiceLogger.Formatters;

public sealed class SimpleTextFormatterOptions : FormatterOptions
{
    public string TimestampFormat { get; set; } = "yyyy-MM-dd HH:mm:ss.fff";

    public bool IncludeCategory { get; set; } = true;
}

public sealed class SimpleTextFormatter : IFormatter
{
    private readonly Func<SimpleTextFormatterOptions> _getOptions;

    public SimpleTextFormatter(IOptionsMonitor<SimpleTextFormatterOptions> options)
    {
        _getOptions = () => options.CurrentValue;
    }

    public FormatterType FormatterType => FormatterType.SimpleText;

    public string Format(LogEntry entry)
    {
        var options = _getOptions();
        var sb = new StringBuilder();

        // The custom format string is applied with the current culture's date settings.
        sb.Append(entry.Timestamp.ToString(options.TimestampFormat));
        sb.Append(" | ");
        sb.Append(entry.LogLevel.ToString().ToUpperInvariant());

        if (options.IncludeCategory)
        {
            sb.Append(" | ");
            sb.Append(entry.Category);
        }

        // Event id 0 is skipped, so entries without an id carry no EventId field.
        if (entry.EventId.Id != 0)
        {
            sb.Append(" | EventId=");
            sb.Append(entry.EventId.Id);
        }

        // Scopes are joined on one line, for example "A => B", instead of one per line as in the
        // event log formatter.
        if (options.IncludeScopes && entry.Scopes.Count > 0)
        {
            sb.Append(" | Scopes: ");
            sb.Append(string.Join(" => ", entry.Scopes));
        }

        sb.Append(" | ");
        sb.Append(entry.Message);

        // The exception starts on its own line after the message. Without stack traces it is
        // FormatExceptionHelper's compact type-and-message rendering.
        if (entry.Exception != null)
        {
            sb.AppendLine();
            sb.Append(FormatExceptionHelper.FormatException(entry.Exception, options.IncludeExceptionStackTrace));
        }

        return sb.ToString();
    }
}
