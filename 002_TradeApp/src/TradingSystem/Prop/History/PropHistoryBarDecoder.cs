using System.IO;
using System.Text;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Prop.History;

/// <summary>
/// Decodes a Prop OHLC history payload.
/// <para>
/// Format: an 8-byte price step (<c>double</c>). It is followed, for every bar, by a signed LEB128 delta of the
/// time in ticks. Next come four signed LEB128 deltas for open, high, low and close, which share one
/// accumulator. The bar ends with signed LEB128 values for bid, ask, trades and open position.
/// </para>
/// </summary>
internal static class PropHistoryBarDecoder
{
    internal static IReadOnlyList<PropHistoryBar> Decode(byte[] data)
    {
        // Keeps every bar in the payload.
        return Decode(data, static _ => true);
    }

    internal static IReadOnlyList<PropHistoryBar> Decode(byte[] data, Func<DateTime, bool> includeBar)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(includeBar);

        var result = new List<PropHistoryBar>();
        if (data.Length == 0)
            return result;

        // The payload is decompressed before reading; only a zero-length input skips this and
        // yields an empty list.
        using var stream = new MemoryStream(PropHistoryPayloadCompression.Decompress(data), writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
        var step = reader.ReadDouble();
        // Both accumulators start at zero, so the first time delta is absolute ticks and the first
        // open delta is the absolute open.
        long time = 0;
        long rawValue = 0;
        while (stream.Position < stream.Length)
        {
            // A time sum past the long range throws OverflowException instead of wrapping.
            time = checked(time + PropSignedLeb128.Read(reader));
            var bar = new DateTime(time);
            // One accumulator runs through open, high, low, close and on into the next bar, so
            // each delta is against the previous field. Example: open 100, high delta 5, low delta
            // -8 gives high 105 and low 97.
            var open = ReadRawDelta(reader, ref rawValue);
            var high = ReadRawDelta(reader, ref rawValue);
            var low = ReadRawDelta(reader, ref rawValue);
            var close = ReadRawDelta(reader, ref rawValue);
            var bid = checked((int)PropSignedLeb128.Read(reader));
            var ask = checked((int)PropSignedLeb128.Read(reader));
            var trades = checked((int)PropSignedLeb128.Read(reader));
            var openPosition = checked((int)PropSignedLeb128.Read(reader));
            // Deltas accumulate across bars, so bars that are filtered out are still read.
            if (!includeBar(bar))
                continue;
            result.Add(new PropHistoryBar(bar, step, open, high, low, close, bid, ask, trades, openPosition));
        }

        return result;
    }

    /// <summary>
    /// Adds the next delta to the shared accumulator; throws OverflowException if the running value
    /// leaves the int range.
    /// </summary>
    private static int ReadRawDelta(BinaryReader reader, ref long rawValue)
    {
        rawValue = checked(rawValue + PropSignedLeb128.Read(reader));
        return checked((int)rawValue);
    }
}
