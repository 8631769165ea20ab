/*
 * Decides per instrument whether an incoming Bitget ticker message should be handled, letting
 * through at most one message per IntervalMs for each instrument found in the raw bytes. The
 * instrument key is a 64-bit FNV-1a hash of its name, and the last accepted time for each hash is
 * kept in a concurrent dictionary shared by all callers.
 */
using System;
using System.Collections.Concurrent;

namespace TradeApp.TradingSystem.Exchanges.Bitget.MarketData;

// Ограничивает частоту обработки тикеров Bitget: пропускается не чаще одного тикера
// по каждому инструменту за IntervalMs.
internal sealed class BitgetTickerThrottle
{
    internal const int IntervalMs = 250;

    private static readonly byte[] VolumeField = "\"instId\":\""u8.ToArray();

    private readonly ConcurrentDictionary<ulong, long> lastHandledMsBySymbol = new();

    internal bool ShouldHandle(ReadOnlySpan<byte> data, long nowMs)
    {
        // Messages whose instrument cannot be extracted are never throttled.
        if (!ownVolumeType(data, out var symbol))
            return true;

        var key = fnv1a(symbol);
        // Example: if the last accepted message was at 1000 ms, one at 1200 ms is dropped (200 <
        // 250) and one at 1250 ms passes. A nowMs earlier than the stored time is also accepted.
        if (lastHandledMsBySymbol.TryGetValue(key, out var lastMs)
            && nowMs >= lastMs && nowMs - lastMs < IntervalMs)
        {
            return false;
        }

        lastHandledMsBySymbol[key] = nowMs;
        return true;
    }

    // Находит инструмент, идущий после второго (и последнего) вхождения поля instId.
    private static bool ownVolumeType(ReadOnlySpan<byte> data, out ReadOnlySpan<byte> symbol)
    {
        symbol = default;

        // The field must occur exactly twice. No match, one match, three or more matches, or an
        // empty value all return false.
        var instIdIndex = data.IndexOf(VolumeField);
        if (instIdIndex < 0)
            return false;
        var afterInstId = data[(instIdIndex + VolumeField.Length)..];

        var volumeIndex = afterInstId.IndexOf(VolumeField);
        if (volumeIndex < 0)
            return false;
        var afterVolume = afterInstId[(volumeIndex + VolumeField.Length)..];

        if (afterVolume.IndexOf(VolumeField) >= 0)
            return false;

        var terminatorIndex = afterVolume.IndexOf((byte)'"');
        if (terminatorIndex <= 0)
            return false;

        symbol = afterVolume[..terminatorIndex];
        return true;
    }

    private static ulong fnv1a(ReadOnlySpan<byte> bytes)
    {
        ulong hash = 14695981039346656037;
        foreach (var b in bytes)
            hash = (hash ^ b) * 1099511628211;
        return hash;
    }
}
