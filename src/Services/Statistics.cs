/*
 * Keeps the service's counters, peak queue sizes and lifecycle timestamps in one object that many
 * threads update. Counters are raised with Interlocked increments, and peaks go through a
 * compare-and-swap loop, so concurrent updates are not lost. Reads return the current field value.
 */
using System;
using System.Threading;

namespace CdbIngestService.Services;

public class Statistics
{
    private int _receivedRequests;
    private int _storedSamples;
    private int _failedStoreSamples;
    private int _failedParseRequests;
    private int _maxRequestsInQueue;
    private int _maxRequestsInRetryQueue;
    public DateTimeOffset? ServiceStartedAtUtc { get; private set; } 
    public DateTimeOffset? ServiceStoppingAtUtc { get; private set; }

    public void MarkStarted()
    {
        // ??= keeps the first recorded time, so later calls leave it unchanged.
        ServiceStartedAtUtc ??= DateTimeOffset.UtcNow;
    }

    public void MarkStopping()
    {
        ServiceStoppingAtUtc ??= DateTimeOffset.UtcNow;
    }

    public int ReceivedRequests => _receivedRequests;
    public int StoredSamples => _storedSamples;
    public int FailedStoreSamples => _failedStoreSamples;
    public int FailedParseRequests => _failedParseRequests;
    public int MaxRequestInQueue => _maxRequestsInQueue;
    public int MaxRequestInRetryQueue=>_maxRequestsInRetryQueue;

    public void IncReceivedRequests() => Interlocked.Increment(ref _receivedRequests);
    public void IncStoredSamples() => Interlocked.Increment(ref _storedSamples);
    public void IncFailedStoreSamples() => Interlocked.Increment(ref _failedStoreSamples);
    public void IncFailedParseRequests() => Interlocked.Increment(ref _failedParseRequests);

    public void UpdateMaxRequestsInQueue(int currentCnt)
    {
        UpdateMax(currentCnt, ref _maxRequestsInQueue);
    }

    public void UpdateMaxRequestsInRetryQueue(int currentCnt)
    {
        UpdateMax(currentCnt, ref _maxRequestsInRetryQueue);
    }

    /// <summary>
    /// Retries until it either sees a stored maximum of at least currentCnt or swaps its own value
    /// in. For example, with max 5 and currentCnt 7 it stores 7; but if another thread stored 9
    /// first, the retry sees 9 and returns.
    /// </summary>
    public static void UpdateMax(int currentCnt,ref int max)
    {   
            int seenMax;
            do
            {
                seenMax = max;
                if(currentCnt <= seenMax)
                    return;
            }
            while (Interlocked.CompareExchange(ref max,currentCnt,seenMax) != seenMax);
    }
}
