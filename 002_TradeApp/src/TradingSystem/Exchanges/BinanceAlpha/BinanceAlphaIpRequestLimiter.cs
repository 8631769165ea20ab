/*
 * Counts requests in a ring of fixed-width time buckets that together form a sliding window, and
 * rejects once the window already holds the block threshold. Each acquisition first rolls the
 * window forward to the current bucket, zeroing buckets that have expired and subtracting them
 * from the running total. It then either counts the request in the head bucket or has the base
 * class reject until enough old buckets expire to bring the count down to the resume threshold.
 * All bucket state is read and written under one lock, and the public methods throw instead of
 * waiting.
 */
using System.Threading;
using System.Threading.RateLimiting;
using TradeApp.TradingSystem.Exchanges.RateLimiting;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha;

internal sealed class BinanceAlphaIpRequestLimiter : SlidingWindowRequestLimiterBase
{
    private readonly Lock syncRoot = new();

    private readonly int[] buckets;
    private readonly long bucketSizeInMs;

    private readonly int blockThreshold;
    private readonly int resumeThreshold;

    private long headBucketNumber;
    /// <summary>
    /// Running sum of all buckets, kept in step with them so the threshold check needs no scan.
    /// </summary>
    private int totalRequests;

    public BinanceAlphaIpRequestLimiter(
        int bucketCount,
        TimeSpan bucketDuration,
        int blockThreshold,
        int resumeThreshold)
    {
        buckets = new int[bucketCount];
        bucketSizeInMs = (long)bucketDuration.TotalMilliseconds;

        this.blockThreshold = blockThreshold;
        this.resumeThreshold = resumeThreshold;

        headBucketNumber = GetBucketNumber(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public Task AcquireOrThrowLocalAsync(CancellationToken token)
    {
        // Rejects at once while the base class reports a block, before anything is counted.
        ThrowIfBlockedLocalAsync(token);

        using var lease = AcquireLease();
        return lease.IsAcquired
            ? Task.CompletedTask
            : throw new BinanceAlphaLocalRateLimitException();
    }

    public Task ThrowIfBlockedLocalAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        return IsBlocked
            ? throw new BinanceAlphaLocalRateLimitException()
            : Task.CompletedTask;
    }

    protected override RateLimitLease AcquireLease()
    {
        using var _ = syncRoot.EnterScope();

        // Rolling forward first makes the threshold check see only requests still inside the
        // window.
        AdvanceWindow(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        if (totalRequests >= blockThreshold)
        {
            // The rejection lasts until the oldest buckets expire, not for a fixed delay.
            RejectUntil(ComputeResumeUtcMsNoRoom());
            return FailedLease.Instance;
        }

        var idx = IndexOf(headBucketNumber);
        buckets[idx]++;
        totalRequests++;

        return SuccessLease.Instance;
    }

    protected override void ResetCore()
    {
        using var _ = syncRoot.EnterScope();

        Array.Clear(buckets);
        totalRequests = 0;
        headBucketNumber = GetBucketNumber(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    protected override void DisposeCore()
    {
        // Sliding-window limiter has no timers or waiters to dispose.
    }

    private void AdvanceWindow(long nowMs)
    {
        var nowBucket = GetBucketNumber(nowMs);

        if (nowBucket <= headBucketNumber)
            return;

        var delta = nowBucket - headBucketNumber;

        // A gap of a whole window or more makes every bucket stale; with 50 buckets and delta 60,
        // all are cleared at once.
        if (delta >= buckets.Length)
        {
            Array.Clear(buckets);
            totalRequests = 0;
            headBucketNumber = nowBucket;
            return;
        }

        // Slots just ahead of the head hold the oldest buckets. With head 1000 and 50 slots,
        // moving to 1003 clears the slots last used by buckets 951, 952 and 953.
        for (var i = 1; i <= delta; i++)
        {
            var idx = IndexOf(headBucketNumber + i);
            totalRequests -= buckets[idx];
            buckets[idx] = 0;
        }

        headBucketNumber = nowBucket;
    }

    private long ComputeResumeUtcMsNoRoom()
    {
        var count = totalRequests;

        // Walks from the oldest bucket forward, removing each one's count until the total reaches
        // the resume threshold. It returns the start in Unix ms of the bucket whose arrival
        // expires them. For example, with 40 requests, 2 in the oldest bucket and threshold 39,
        // one step gives 38, so it resumes at the next bucket boundary.
        for (var step = 1; step <= buckets.Length; step++)
        {
            var idx = IndexOf(headBucketNumber + step);
            count -= buckets[idx];

            if (count <= resumeThreshold)
                return (headBucketNumber + step) * bucketSizeInMs;
        }

        // Reached only when the resume threshold is negative, since emptying every bucket leaves
        // zero; the rejection then lasts one full window.
        return (headBucketNumber + buckets.Length) * bucketSizeInMs;
    }

    private long GetBucketNumber(long utcMs)
    {
        return utcMs / bucketSizeInMs;
    }

    private int IndexOf(long bucketNum)
    {
        return (int)(bucketNum % buckets.Length);
    }

    /// <summary>
    /// Both leases are shared and hold nothing, so disposing one releases no count; counts leave
    /// only as the window moves.
    /// </summary>
    private sealed class SuccessLease : RateLimitLease
    {
        public static readonly SuccessLease Instance = new();

        public override bool IsAcquired => true;
        public override IEnumerable<string> MetadataNames => Array.Empty<string>();

        public override bool TryGetMetadata(string name, out object? metadata)
        {
            metadata = null;
            return false;
        }
    }

    private sealed class FailedLease : RateLimitLease
    {
        public static readonly FailedLease Instance = new();

        public override bool IsAcquired => false;
        public override IEnumerable<string> MetadataNames => Array.Empty<string>();

        public override bool TryGetMetadata(string name, out object? metadata)
        {
            metadata = null;
            return false;
        }
    }
}
