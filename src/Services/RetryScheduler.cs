/*
 * Holds failed ingest items until their next attempt time, then hands them back to the main queue.
 * Producers push items through an unbounded channel. A single background loop drains the channel
 * into a priority queue ordered by NextAttemptUtc, forwards any item that is already due, and
 * otherwise waits until the earliest due time passes or new items arrive. Items the main queue
 * refuses are counted as failed store samples.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CdbIngestService.Infrastructure;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CdbIngestService.Services;

public sealed class RetryScheduler : BackgroundService
{
    private readonly IngestQueue _mainQueue;
    private readonly Statistics _statistics;
    private readonly ILogger<RetryScheduler> _logger;
    private readonly Channel<IngestQueue.Item> _incoming;
    private readonly PriorityQueue<IngestQueue.Item, DateTimeOffset> _scheduled = new();

    public RetryScheduler(IngestQueue mainQueue, ILogger<RetryScheduler> logger, Statistics statistics)
    {
        _mainQueue = mainQueue;
        _statistics = statistics;
        _logger = logger;
        // Many callers may schedule at once, but only ExecuteAsync reads, which is what these
        // flags declare.
        _incoming = Channel.CreateUnbounded<IngestQueue.Item>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
    }

    public ValueTask ScheduleAsync(IngestQueue.Item item, CancellationToken ct = default)
        => _incoming.Writer.WriteAsync(item, ct);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogTrace("RetryScheduler started");
        Task<bool>? pendingWaitToReadTask = null;

        try
        {
            while (true)
            {
                var pulledNewItems = false;
                while (_incoming.Reader.TryRead(out var item))
                {
                    _scheduled.Enqueue(item, item.NextAttemptUtc);
                    pulledNewItems = true;
                }
                // Sampled after each drain so the recorded peak includes the items just pulled in.
                _statistics.UpdateMaxRequestsInRetryQueue(_scheduled.Count);
                if (pulledNewItems)
                {
                    // A leftover wait may already have completed for the items just drained and
                    // would return at once, so it is dropped and a fresh one is made when next
                    // needed.
                    pendingWaitToReadTask = null;
                }

                if (_scheduled.Count > 0)
                {
                    _scheduled.TryPeek(out var dueItem, out var due);
                    var now = DateTimeOffset.UtcNow;

                    if (due <= now)
                    {
                        // Only one due item is forwarded per pass; the continue re-checks the
                        // channel and the next earliest item.
                        _scheduled.Dequeue();
                        if (!_mainQueue.TryEnqueueRetry(dueItem))
                        {
                            _statistics.IncFailedStoreSamples();
                        }

                        _logger.LogDebug("Retry item returned to main queue. RetryCount={RetryCount}, NextAttemptUtc={NextAttemptUtc}", dueItem.RetryCount, dueItem.NextAttemptUtc);
                        continue;
                    }

                    var waitFor = due - now;
                    // Reused across passes while the delay keeps winning, so repeated passes do
                    // not each start a new read wait on the channel.
                    pendingWaitToReadTask ??= _incoming.Reader.WaitToReadAsync(ct).AsTask();
                    var delayTask = Task.Delay(waitFor, ct);
                    var completed = await Task.WhenAny(pendingWaitToReadTask, delayTask);
                    if (completed != pendingWaitToReadTask)
                    {
                        // Delay elapsed .. earliest scheduled retry is now due
                        continue;
                    }

                    // True means new items arrived before the due time, and the loop goes back to
                    // drain them. False means the writer completed with nothing left to read.
                    var hasMore = await pendingWaitToReadTask;
                    pendingWaitToReadTask = null;
                    if (hasMore)
                    {
                        continue;
                    }

                    _logger.LogDebug("RetryScheduler incoming channel completed");
                    return;
                }

                // With nothing scheduled, the loop blocks until an item arrives or the channel
                // completes.
                var hasData = await _incoming.Reader.WaitToReadAsync(ct);
                pendingWaitToReadTask = null;
                if (!hasData)
                {
                    break;
                }
            }

            _logger.LogDebug("RetryScheduler incoming channel completed");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogTrace("RetryScheduler stopping");
        }
    }
}
