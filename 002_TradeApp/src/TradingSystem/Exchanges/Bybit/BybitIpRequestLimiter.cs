/*
 * Counts requests in a ring of fixed-length time buckets, so the sum of the ring covers one
 * sliding window. A request is refused once that sum reaches the block threshold. Every acquire
 * takes the lock and first advances the ring to the current bucket, which drops expired buckets
 * from the running total. It then either records the request in the head bucket, or works out when
 * enough old buckets expire to reach the resume threshold and passes that Unix-millisecond time to
 * RejectUntil.
 */
using System.Threading;
using System.Threading.RateLimiting;
using TradeApp.TradingSystem.Exchanges.RateLimiting;

namespace TradeApp.TradingSystem.Exchanges.Bybit;

internal sealed class BybitIpRequestLimiter : SlidingWindowRequestLimiterBase
{
    private readonly Lock syncRoot = new();
    private readonly int[] buckets;
    private readonly long bucketMilliseconds;
    private readonly int blockThreshold;
    private readonly int resumeThreshold;
    /// <summary>
    /// An absolute bucket number (Unix milliseconds divided by bucket length), not an array slot.
    /// </summary>
    private long head;
    /// <summary>
    /// Always equals the sum of all buckets; each step that changes a bucket also changes this.
    /// </summary>
    private int totalCount;

    public BybitIpRequestLimiter(
        int bucketCount,
        TimeSpan bucketDuration,
        int blockThreshold,
        int resumeThreshold)
    {
        buckets = new int[bucketCount];
        bucketMilliseconds = (long)bucketDuration.TotalMilliseconds;
        this.blockThreshold = blockThreshold;
        this.resumeThreshold = resumeThreshold;
        head = ToBucketIndex(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    protected override RateLimitLease AcquireLease()
    {
        using (syncRoot.EnterScope())
        {
            // Advancing first keeps expired requests from counting toward the threshold check
            // below.
            AdvanceTo(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            if (totalCount >= blockThreshold)
            {
                RejectUntil(FindResumeTimestamp());
                return FixedRateLimitLease.Denied;
            }

            int bucket = ToArrayIndex(head);
            buckets[bucket] += 1;
            totalCount += 1;

            return FixedRateLimitLease.Acquired;
        }
    }

    protected override void ResetCore()
    {
        using (syncRoot.EnterScope())
        {
            Array.Clear(buckets);
            totalCount = 0;
            head = ToBucketIndex(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
    }

    protected override void DisposeCore()
    {
    }

    private void AdvanceTo(long nowMilliseconds)
    {
        long bucketIndex = ToBucketIndex(nowMilliseconds);

        // A clock that stands still or goes back leaves the ring as it is, and new requests go
        // into the current head.
        if (bucketIndex <= head)
        {
            return;
        }

        long bucketOffset = bucketIndex - head;

        // A gap as long as the whole ring means every bucket has expired.
        if (bucketOffset >= buckets.Length)
        {
            Array.Clear(buckets);
            totalCount = 0;
            head = bucketIndex;
            return;
        }

        // Example: head 1000, now bucket 1003, 50 slots: the slots for 1001–1003 still hold counts
        // from buckets 951–953, so they are subtracted and cleared.
        for (var offset = 1L; offset <= bucketOffset; offset++)
        {
            int bucket = ToArrayIndex(head + offset);
            totalCount -= buckets[bucket];
            buckets[bucket] = 0;
        }

        head = bucketIndex;
    }

    private long FindResumeTimestamp()
    {
        int remainingCount = totalCount;

        // Walks from the oldest bucket forward. Example: total 600, resume 599, oldest bucket
        // holds 10: remaining is 590, so the result is the start of bucket head+1, when that
        // bucket drops out.
        for (var offset = 1L; offset <= buckets.Length; offset++)
        {
            int bucket = ToArrayIndex(head + offset);
            remainingCount -= buckets[bucket];

            if (remainingCount <= resumeThreshold)
            {
                return (head + offset) * bucketMilliseconds;
            }
        }

        // Since the buckets sum to totalCount, the loop only falls through when resumeThreshold is
        // negative.
        return (head + buckets.Length) * bucketMilliseconds;
    }

    private long ToBucketIndex(long milliseconds)
    {
        return milliseconds / bucketMilliseconds;
    }

    private int ToArrayIndex(long bucketIndex)
    {
        return (int)(bucketIndex % buckets.Length);
    }

    /// <summary>
    /// Two shared, immutable instances serve every grant and refusal; they carry no metadata.
    /// </summary>
    private sealed class FixedRateLimitLease(bool isAcquired) : RateLimitLease
    {
        public static readonly RateLimitLease Acquired = new FixedRateLimitLease(true);
        public static readonly RateLimitLease Denied = new FixedRateLimitLease(false);

        public override bool IsAcquired => isAcquired;
        public override IEnumerable<string> MetadataNames => [];
        public override bool TryGetMetadata(string metadataName, out object? metadata)
        {
            metadata = null;
            return false;
        }
    }
}
