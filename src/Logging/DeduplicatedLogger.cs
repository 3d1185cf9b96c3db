/*
 * Suppresses repeated error logs by keying each call on the exception's message plus a
 * caller-chosen discriminator. It remembers the UTC time that key was last let through, and lets
 * it through again only after the window has passed since then. LogErrorDeduplicated writes
 * through ILogger.LogError only when ShouldLog agrees.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace CdbIngestService.Logging;
/// <summary>
/// Wraps an ILogger<typeparamref name="T"/> and suppresses log entries whose message
/// matches a previously seen message within a configurable time window.
/// </summary>
public sealed class DeduplicatedLogger<T> : IDeduplicatedLogger<T>
{
    private readonly ILogger<T> _logger;
    private readonly ConcurrentDictionary<(string Message, int Discriminator), DateTime> _lastLoggedUtc = new();

    public DeduplicatedLogger(ILogger<T> logger)
    {
        _logger = logger;
    }

    public void LogErrorDeduplicated(string message, TimeSpan suppressFor, Exception ex, int discriminator = 0)
    {
        if(!ShouldLog(suppressFor, ex, discriminator))
        {
            return;
        }

        _logger.LogError(ex, "{Message}", message);
    }

    public bool ShouldLog(TimeSpan suppressFor, Exception ex, int discriminator = 0)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // An empty message or a zero window bypasses the dictionary, so such calls are always
        // logged and leave no timestamp behind.
        if(string.IsNullOrEmpty(ex.Message))
        {
            return true;
        }
        if(suppressFor == TimeSpan.Zero)
        {
            return true;
        }
        var key = (ex.Message, discriminator);
        var now = DateTime.UtcNow;
            
        // With a 5-minute window, a first call at t=0 stores t=0 and logs. A call at t=3 min keeps
        // t=0, which differs from now, so it is suppressed. A call at t=6 min stores t=6 and logs
        // again.
        var entry = _lastLoggedUtc.AddOrUpdate(
            key,
            _ => now,
            (_, previous) => (now - previous) < suppressFor ? previous : now
        );

        // never suppress unique messages
        return entry == now;
    }
}
