/*
 * Logs HTTP requests that Kestrel rejects before they reach the ASP.NET Core pipeline. As a hosted
 * service, it subscribes to the diagnostic listener on start, filtered to the Kestrel bad-request
 * event, and drops the subscription on stop or dispose. Each matching event reaches OnNext, which
 * takes the exception from the event's feature collection and logs it as a warning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CdbIngestService.Services;

public sealed class KestrelBadRequestDiagnostics : IHostedService, IObserver<KeyValuePair<string, object?>>, IDisposable
{
    private readonly DiagnosticListener _diagnosticListener;
    private readonly ILogger<KestrelBadRequestDiagnostics> _logger;
    private IDisposable? _subscription;

    public KestrelBadRequestDiagnostics(
        DiagnosticListener diagnosticListener,
        ILogger<KestrelBadRequestDiagnostics> logger)
    {
        _diagnosticListener = diagnosticListener;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _subscription = _diagnosticListener.Subscribe(
            this,
            eventName => eventName == "Microsoft.AspNetCore.Server.Kestrel.BadRequest");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Cleared after disposal so a later Dispose call finds nothing to release.
        _subscription?.Dispose();
        _subscription = null;
        return Task.CompletedTask;
    }

    public void OnNext(KeyValuePair<string, object?> value)
    {
        // Events whose payload is not a feature collection, or that carry no bad-request error,
        // are skipped without logging.
        if (value.Value is not IFeatureCollection features)
            return;

        var badRequestFeature = features.Get<IBadRequestExceptionFeature>();
        if (badRequestFeature?.Error == null)
            return;

        _logger.LogWarning(
            badRequestFeature.Error,
            "Kestrel rejected HTTP request before it reached ASP.NET Core pipeline.");
    }

    public void OnError(Exception error)
    {
    }

    public void OnCompleted()
    {
    }

    public void Dispose()
    {
        _subscription?.Dispose();
    }
}
