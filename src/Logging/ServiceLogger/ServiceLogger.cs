/*
 * Implements an ILogger that fans each accepted log call out to pipes, each pairing one formatter
 * with one sink. The pipes are resolved from the injected sinks and formatters according to the
 * current ServiceLoggerOptions, at construction and again on every options change. A whole new
 * array is swapped in each time, so Log reads a consistent set without locking. Log filters by
 * MinLevel, formats the message, collects the active scopes and writes one shared LogEntry through
 * every pipe.
 */
using System.Collections.Concurrent;
using CdbIngestService.Logging.ServiceLogger.Formatters;
using CdbIngestService.Logging.ServiceLogger.Sinks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CdbIngestService.Logging.ServiceLogger;

public sealed class ServiceLogger : ILogger, IDisposable
{
    private readonly string _categoryName;
    private readonly Func<IExternalScopeProvider?> _getScopeProvider;
    
    private readonly IOptionsMonitor<ServiceLoggerOptions> _optionsMonitor;
    private readonly IDisposable _optionsChangeSubscription;
    private readonly IEnumerable<ISink> _sinks;
    private readonly IEnumerable<IFormatter> _formatters;

    /// <summary>
    /// InitializePipes only creates pipes with both properties set, which is why Log dereferences
    /// them with !.
    /// </summary>
    public class LoggerPipe
    {
        public IFormatter? Formatter { get; set; }
        public ISink? Sink { get; set; }
    }

    // cached pipes: Pipes are preresolved Sink + Formatter pair from Options
    LoggerPipe[] _pipes = Array.Empty<LoggerPipe>();


    public ServiceLogger(string categoryName, Func<IExternalScopeProvider?> getScopeProvider,
        IOptionsMonitor<ServiceLoggerOptions> optionsMonitor, IEnumerable<ISink> sinks, IEnumerable<IFormatter> formatters)
    {
        _categoryName = categoryName;
        _getScopeProvider = getScopeProvider;
        _optionsMonitor = optionsMonitor;
        _sinks = sinks;
        _formatters = formatters;

        // The subscription is kept so that Dispose can detach this logger from the options
        // monitor.
        _optionsChangeSubscription = _optionsMonitor.OnChange(_ => 
        {
            InitializePipes();
        });

        InitializePipes();
    }

    private void InitializePipes()
    {
        var options = _optionsMonitor.CurrentValue;

        // remove duplicated SinkTypes, use last one
        var singleDefPerSink = options.LoggerDefs
            .GroupBy(x => x.Sink)
            .Select(g => g.Last())
            .ToList();

        // For example, the defs [File+SimpleText, Console+SimpleText, File+EventLog] become
        // [File+EventLog, Console+SimpleText]. Each sink keeps the place of its first appearance
        // but takes its last def.
        var newPipes = new List<LoggerPipe>();
        foreach (var loggerDef in singleDefPerSink)
        {
            // When several registered sinks share a SinkType, the last one registered wins. A def
            // whose sink or formatter has no registration is dropped without error.
            var sink = _sinks
                .LastOrDefault(x => x.SinkType == loggerDef.Sink);

            var formatter = _formatters
                .LastOrDefault(x => x.FormatterType == loggerDef.Formatter);

            if (sink is null || formatter is null)
            {
                continue;
            }

            var loggerPipe = new LoggerPipe
            {
                Formatter = formatter,
                Sink = sink
            };
            (newPipes ??= new()).Add(loggerPipe);
        }

        // atomic pipes assignment
        Volatile.Write(ref _pipes, newPipes.ToArray());
    }

    public void Dispose()
    {
        _optionsChangeSubscription.Dispose();
    }

    /// <summary>
    /// The provider is fetched at call time, so one supplied later through SetScopeProvider is used
    /// from then on.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        => _getScopeProvider()!.Push(state);


    public bool IsEnabled(LogLevel logLevel)
    {
        var options = _optionsMonitor.CurrentValue;
        // LogLevel.None is the highest level, so it has to be excluded explicitly or it would pass
        // any MinLevel.
        return logLevel != LogLevel.None && logLevel >= options.MinLevel;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        if(!IsEnabled(logLevel))
        {
            return;
        }

        var pipes = Volatile.Read(ref _pipes); // atomic read
        if(pipes.Length == 0) // no enabled loggers, skip
        {
            return;
        }

        // order is important - format message here then check message
        var message = formatter(state, exception);
        // An entry is dropped only when it has neither text nor an exception; a blank message that
        // has an exception is still written.
        if (string.IsNullOrWhiteSpace(message) && exception is null)
        {
            return;
        }

        var scopes = new List<string>();
        // Scopes are turned into strings now, so sinks see the scope stack as it was at this call.
        // A null scope becomes an empty string.
        _getScopeProvider()!.ForEachScope((scope, list) =>
            list.Add(scope?.ToString() ?? string.Empty), scopes);

        // Timestamp is local time, not UTC.
        var entry = new LogEntry
        {
            Timestamp = DateTime.Now,
            LogLevel = logLevel,
            Category = _categoryName,
            EventId = eventId,
            Message = message,
            Exception = exception,
            Scopes = scopes
        };

        // Each pipe formats the same entry on its own, so different sinks can receive different
        // text. An exception from a formatter or sink ends the loop for this call.
        foreach (var pipe in pipes)
        {
            var formattedMessage = pipe.Formatter!.Format(entry);
            pipe.Sink!.Write(entry, formattedMessage);
        }
    }
}
