/*
 * Holds one log call, which ServiceLogger builds once and hands to every formatter and sink.
 * Category, Message and Scopes default to empty rather than null.
 */
using Microsoft.Extensions.Logging;

namespace CdbIngestService.Logging.ServiceLogger;

public sealed class LogEntry
{
    public DateTime Timestamp { get; init; }
    public LogLevel LogLevel { get; init; }
    public EventId EventId { get; init; }
    public Exception? Exception { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<string> Scopes { get; init; } = Array.Empty<string>();
}
