/*
 * Provides start and stop callbacks that record the service's start and stopping times in the
 * shared statistics and log each transition.
 */
using CdbIngestService.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CdbIngestService.Services;

public sealed class ServiceLifetimeHooks
{
    private readonly Statistics _statistics;
    private readonly HttpServerOptions _httpServerOptions;
    private readonly ILogger<ServiceLifetimeHooks> _logger;

    public ServiceLifetimeHooks(Statistics statistics,IOptions<HttpServerOptions> httpServerOptions,ILogger<ServiceLifetimeHooks> logger)
    {
        _statistics = statistics;
        _httpServerOptions = httpServerOptions.Value;
        _logger = logger;
    }

    public void HandleOnStart()
    {
        _statistics.MarkStarted();
        _logger.LogInformation("Service started...");
        // When DisableCliCertValidation is set, a warning is logged at each start so the setting
        // shows up in the log.
        if (_httpServerOptions.DisableCliCertValidation)
        {
            _logger.LogWarning("CLI certificate validation is disabled.");
        }
    }

    public void HandleOnStop()
    {
        _statistics.MarkStopping();
        _logger.LogInformation("Service stopping...");
    }
}
