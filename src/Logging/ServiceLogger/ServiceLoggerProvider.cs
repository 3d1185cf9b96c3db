/*
 * Creates and caches one ServiceLogger per category name, giving each the same sinks, formatters
 * and options monitor. Loggers read the scope provider through a closure, so a provider supplied
 * later through SetScopeProvider replaces the default for loggers already created too. Dispose
 * disposes each cached logger, which detaches its options subscription, then empties the cache.
 */
using System.Collections.Concurrent;
using CdbIngestService.Logging.ServiceLogger.Formatters;
using CdbIngestService.Logging.ServiceLogger.Sinks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
namespace CdbIngestService.Logging.ServiceLogger
{

    [ProviderAlias("ServiceLogger")]
    public sealed class ServiceLoggerProvider : ILoggerProvider, ISupportExternalScope
    {
        /// <summary>
        /// Keys compare ordinally, so category names that differ only in case get separate loggers.
        /// </summary>
        private readonly ConcurrentDictionary<string, ServiceLogger> _loggers = new();
        private readonly IEnumerable<ISink> _sinks;
        private readonly IEnumerable<IFormatter> _formatters;

        private IOptionsMonitor<ServiceLoggerOptions> _optionsMonitor;

        private IExternalScopeProvider? _scopeProvider = new LoggerExternalScopeProvider();

        public ServiceLoggerProvider(IEnumerable<ISink> sinks, IEnumerable<IFormatter> formatters,
            IOptionsMonitor<ServiceLoggerOptions> optionsMonitor)
        {
            _sinks = sinks;
            _formatters = formatters;
            _optionsMonitor = optionsMonitor;
        }
        public ILogger CreateLogger(string categoryName) =>
        _loggers.GetOrAdd(categoryName,
            name => new ServiceLogger(name, () => _scopeProvider, _optionsMonitor, _sinks, _formatters));

        public void SetScopeProvider(IExternalScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        public void Dispose()
        {
            foreach (var logger in _loggers.Values)
                logger.Dispose();
            _loggers.Clear();
        }
    }
}
