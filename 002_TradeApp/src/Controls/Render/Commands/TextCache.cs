/*
 * A bounded map from (text, style) keys to values, limited by both entry count and estimated
 * bytes. Entries sit in a fixed array, a dictionary maps each key to its slot, and a stack holds
 * freed slots for reuse. Add calls EvictOne until the new entry fits, handing each evicted value
 * to the release callback. TryGet marks an entry as referenced, which gives it a second chance.
 * Hit, miss, eviction and eviction-time counters accumulate until TakeStatistics returns and
 * resets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace TradeApp.Controls.Render.Commands;

internal sealed partial class TextCache<TValue> where TValue : class
{
    /// <summary>
    /// Callers check text length against this before using the cache; the cache itself does not
    /// enforce it.
    /// </summary>
    internal const int MaxTextLength = 256;
    private readonly Dictionary<(string Text, int Style), int> indexes;
    private readonly Entry[] entries;
    private readonly Stack<int> freeList;
    private readonly long maxBytes;
    private readonly Action<TValue> release;
    /// <summary>
    /// Every slot below lastIndex has been written at least once, and the hand scans only up to it.
    /// </summary>
    private int lastIndex;
    private int hand;
    private long hits;
    private long misses;
    private long evictions;
    private long evictionTicks;
    private long uncached;

    internal TextCache(int maxCount, long maxBytes, Action<TValue> release)
    {
        indexes = new(maxCount);
        entries = new Entry[maxCount];
        freeList = new(maxCount);
        this.maxBytes = maxBytes;
        this.release = release;
    }

    internal int Count => indexes.Count;
    internal long Bytes { get; private set; }

    /// <summary>
    /// A rough size: a fixed 96 bytes per entry, 96 per blob and 12 per character.
    /// </summary>
    internal static int EstimateBytes(string text, int blobs) => 96 + blobs * 96 + text.Length * 12;

    internal bool TryGet((string Text, int Style) key, [MaybeNullWhen(false)] out TValue value)
    {
        if (indexes.TryGetValue(key, out var index))
        {
            ref var entry = ref entries[index];
            // Sets the second-chance mark, so the next pass of the hand spares this entry once.
            entry.Referenced = true;
            value = entry.Value;
            hits++;
            return true;
        }

        value = null;
        misses++;
        return false;
    }

    internal void Add((string Text, int Style) key, TValue value, int bytes)
    {
        // The Count > 0 guard stops eviction once the cache is empty, so a value larger than
        // maxBytes is still added and Bytes can exceed the limit.
        if (indexes.Count > 0 && (indexes.Count >= entries.Length || Bytes + bytes > maxBytes))
        {
            var timestamp = Stopwatch.GetTimestamp();
            do
            {
                EvictOne();
            }
            while (indexes.Count > 0 &&
                   (indexes.Count >= entries.Length || Bytes + bytes > maxBytes));
            evictionTicks += Stopwatch.GetTimestamp() - timestamp;
        }

        // A freed slot is reused first; otherwise the next fresh slot is taken, which stays inside
        // the array because eviction keeps Count below its length.
        var index = freeList.Count > 0 ? freeList.Pop() : lastIndex++;
        entries[index] = new Entry { Key = key, Value = value, Bytes = bytes };
        // Dictionary.Add throws on a duplicate key, so callers look the key up with TryGet first.
        indexes.Add(key, index);
        Bytes += bytes;
    }

    /// <summary>
    /// Second-chance eviction: the hand passes over the slots, clearing the mark of each entry
    /// used since it last passed, and evicts the first entry it finds unmarked. Called only while
    /// the cache holds an entry, so one full pass at most clears every mark and an entry goes.
    /// </summary>
    private void EvictOne()
    {
        while (true)
        {
            if (hand >= lastIndex)
            {
                hand = 0;
            }
            var index = hand++;
            ref var entry = ref entries[index];
            // A null value marks a freed slot that is waiting for reuse.
            if (entry.Value is null)
            {
                continue;
            }
            if (entry.Referenced)
            {
                entry.Referenced = false;
                continue;
            }
            indexes.Remove(entry.Key);
            Bytes -= entry.Bytes;
            release(entry.Value);
            // Resetting the slot nulls Value, so the hand and Clear skip it until it is reused.
            entry = default;
            freeList.Push(index);
            evictions++;
            return;
        }
    }

    internal void RecordUncached() => uncached++;

    internal void Clear()
    {
        for (var i = 0; i < lastIndex; i++)
        {
            if (entries[i].Value is { } value)
            {
                release(value);
            }
        }

        // Only slots up to lastIndex need clearing, because later slots were never written.
        Array.Clear(entries, 0, lastIndex);
        indexes.Clear();
        freeList.Clear();
        lastIndex = 0;
        hand = 0;
        Bytes = 0;
    }

    internal TextCacheStatistics TakeStatistics()
    {
        var statistics = new TextCacheStatistics(
            hits, misses, evictions, evictionTicks, uncached, indexes.Count, Bytes);
        // Count and Bytes describe current contents, so they are not reset.
        hits = 0;
        misses = 0;
        evictions = 0;
        evictionTicks = 0;
        uncached = 0;
        return statistics;
    }

    private struct Entry
    {
        internal (string Text, int Style) Key;
        internal TValue Value;
        internal int Bytes;
        internal bool Referenced;
    }
}

internal readonly record struct TextCacheStatistics(
    long Hits,
    long Misses,
    long Evictions,
    long EvictionTicks,
    long Uncached,
    int Count,
    long Bytes)
{
    /// <summary>
    /// With no lookups this reads 100; for 3 hits and 1 miss it reads 75.
    /// </summary>
    internal double HitPercent => Hits + Misses == 0 ? 100 : 100.0 * Hits / (Hits + Misses);
    internal double EvictionMs => 1000.0 * EvictionTicks / Stopwatch.Frequency;
}
