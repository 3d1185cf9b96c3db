using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Options;
using CdbIngestService.Configuration;
using CdbIngestService.Services;

namespace CdbIngestService.Infrastructure;

/// <summary>
/// Bounded multi-producer and multi-consumer channel of uploads, with its own counter because the
/// channel does not expose how many items it holds.
/// </summary>
public sealed class IngestQueue
{
    public sealed class Item
    {
        public Item(byte[] payload, string localIp, int localPort, string remoteIp, DateTime arrivalUtcDt)
        {
            Payload = payload;
            LocalIp = localIp;
            LocalPort = localPort;
            RemoteIp = remoteIp;
            ArrivalUtcDt = arrivalUtcDt;
        }

        public byte[] Payload { get; init; } = null!;

        public string LocalIp { get; init; } = null!;

        public int LocalPort { get; init; }

        public string RemoteIp { get; init; } = null!;

        public DateTime ArrivalUtcDt { get; init; }

        public int RetryCount { get; private set; }

        public DateTimeOffset NextAttemptUtc { get; private set; }

        /// <summary>
        /// Compute attempt time:
        ///  0. retry → 0 seconds from not
        ///  1. retry → +5 sec
        ///  2. retry → +10 sec
        ///  3. retry → +30 seconds
        ///  4. retry → +1 minutes
        ///  5. retry → +2 minutes
        ///  6. … etc …
        /// </summary>
        public void IncRetryCount()
        {
            // The first call sets RetryCount to 1, so the 0 case never applies; the delays are 5
            // s, 10 s, 30 s, then RetryCount-3 minutes (the 4th retry waits 1 min, the 5th 2
            // min).
            RetryCount++;

            var now = DateTimeOffset.UtcNow;

            TimeSpan delay = RetryCount switch
            {
                0 => TimeSpan.FromSeconds(0),
                1 => TimeSpan.FromSeconds(5),
                2 => TimeSpan.FromSeconds(10),
                3 => TimeSpan.FromSeconds(30),
                _ => TimeSpan.FromMinutes(RetryCount - 3)
            };

            NextAttemptUtc = now + delay;
        }
    }

    public IngestQueue(IOptions<IngestServiceOptions> ingestServiceOptions, Statistics statistics)
    {
        var requestsInQueueLimit = ingestServiceOptions.Value.RequestsInQueueLimit;
        // Retries are cut off at 90% of capacity, rounded down, so that new uploads keep some
        // room: a limit of 100 gives 90.
        RequestsInQueueRetryPreLimit = (int)Math.Floor(requestsInQueueLimit * 0.9d);

        _queue = Channel.CreateBounded<Item>(
            new BoundedChannelOptions(requestsInQueueLimit)
            {
                SingleWriter = false,
                SingleReader = false,
                FullMode = BoundedChannelFullMode.DropOldest,
                // false: normal async behavior (all sleep)
                // true: completion can run synchronously inside the writer thread if it was blocked.
                AllowSynchronousContinuations = false,
            },
            droppedItem =>
            {
                // if you use DropOldest then "full" is because someone's pushing new item and oldest item was removed
                Interlocked.Decrement(ref _count);
                // With DropOldest, a write to a full queue evicts the oldest item instead of
                // waiting; this callback keeps _count and the failure statistics in line with
                // that.
                statistics.IncFailedStoreSamples(); // dropped item
            }
        );

        _statistics = statistics;
    }

    private readonly int RequestsInQueueRetryPreLimit; // ≈ 90 % of limit
    private readonly Channel<Item> _queue;
    private Statistics _statistics;

    private int _count;

    public int Count => Volatile.Read(ref _count);

    public async ValueTask WriteAsync(Item item, CancellationToken ct = default)
    {
        // The counter is raised before the write so a reader that decrements it cannot see it go
        // negative; the catch below undoes the increment.
        var count = Interlocked.Increment(ref _count);

        try
        {
            await _queue.Writer.WriteAsync(item, ct);
            _statistics.UpdateMaxRequestsInQueue(count);
        }
        catch
        {
            // remove the previously incremented counter when write operation goes wrong…
            Interlocked.Decrement(ref _count);
            throw;
        }
    }

    public bool TryEnqueueRetry(Item item)
    {
        // accept retry only if we're still far from full
        if (Volatile.Read(ref _count) >= RequestsInQueueRetryPreLimit)
        {
            return false;
        }

        var count = Interlocked.Increment(ref _count);
        if (_queue.Writer.TryWrite(item))
        {
            _statistics.UpdateMaxRequestsInQueue(count);
            return true;
        }

        Interlocked.Decrement(ref _count);
        return false; // if it failed (e.g. channel wrote race in DropOldest)
    }

    public async ValueTask<Item?> ReadAsync(CancellationToken ct = default)
    {

        var item = await _queue.Reader.ReadAsync(ct);
        // The counter is decremented only after an item has actually been taken from the channel.
        Interlocked.Decrement(ref _count);
        return item;
    }

    public async IAsyncEnumerable<Item> ReadAllAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var item in _queue.Reader.ReadAllAsync(ct))
        {
            Interlocked.Decrement(ref _count);
            yield return item;
        }
    }
}
