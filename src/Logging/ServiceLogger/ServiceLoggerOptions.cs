/*
 * Holds the options that ServiceLogger reads: a minimum level, Information by default, and
 * definitions that each pair one formatter type with one sink type.
 */
using CdbIngestService.Logging.ServiceLogger.Formatters;
using CdbIngestService.Logging.ServiceLogger.Sinks;
using Microsoft.Extensions.Logging;

namespace CdbIngestService.Logging.ServiceLogger
{
    public sealed class ServiceLoggerOptions
    {
        public LogLevel MinLevel { get; set; } = LogLevel.Information;
        public List<LoggerDef> LoggerDefs { get; set; } = new();
    }

    public sealed class LoggerDef
    {
        public FormatterType Formatter { get; set; }
        public SinkType Sink { get; set; }
    }
}
