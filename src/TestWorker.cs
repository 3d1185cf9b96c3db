/*
 * Diagnostic background service, enabled by Diagnostics:RunTestWorker, that logs the same
 * timestamped message at information, warning and error level once a second until the host stops.
 */
using CdbIngestService;

public class TestWorker : BackgroundService
{
    private readonly ILogger<TestWorker> _logger;

    public TestWorker(ILogger<TestWorker> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            _logger.LogInformation("Worker running at: {time}", DateTimeOffset.Now);
            _logger.LogWarning("Worker running at: {time}", DateTimeOffset.Now);
            _logger.LogError("Worker running at: {time}", DateTimeOffset.Now);
            await Task.Delay(1000, stoppingToken);
        }
    }
}
