using System.IO;
using System.Text;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Prop.History;

/// <summary>
/// Decodes a Prop order-flow history payload into <see cref="PropHistoryCluster"/> values.
/// <para>
/// Format:
/// <list type="number">
/// <item><description><c>double</c> price step, 8 bytes; it must be finite and positive;</description></item>
/// <item><description>per cluster: a signed LEB128 delta of the start time in ticks, then signed LEB128 deltas of
/// open, high, low and close in units of <see cref="PropHistoryCluster.Step"/>;</description></item>
/// <item><description>two signed LEB128 values: the open position and the number of levels in the cluster;</description></item>
/// <item><description>per level: a signed LEB128 delta of the price, then non-negative signed LEB128 bid, ask and
/// trade values.</description></item>
/// </list>
/// Prices of candles and levels share one delta accumulator.
/// </para>
/// </summary>
internal static class PropHistoryClusterDecoder
{
    /// <summary>
    /// Caps the levels one cluster may declare, checked before any list is allocated.
    /// </summary>
    private const int MaxLevelsPerResponse = 1000000;
    /// <summary>
    /// Caps the levels kept across all included clusters of one payload; skipped clusters do not
    /// count.
    /// </summary>
    private const int MaxLevelsPerDecodedResult = 2000000;

    internal static IReadOnlyList<PropHistoryCluster> Decode(byte[] data)
    {
        return Decode(data, static _ => true);
    }

    internal static IReadOnlyList<PropHistoryCluster> Decode(byte[] data, Func<DateTime, bool> includeCluster)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(includeCluster);

        var result = new List<PropHistoryCluster>();
        if (data.Length == 0)
            return result;

        using var stream = new MemoryStream(PropHistoryPayloadCompression.Decompress(data), writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
        var step = reader.ReadDouble();
        // A zero, negative, NaN or infinite step would give meaningless prices, so it is rejected
        // up front.
        if (!double.IsFinite(step) || step <= 0)
            throw new InvalidDataException($"Prop history cluster price step '{step}' is invalid.");

        // Prices of candles and their levels share one accumulator, so a level price delta is
        // against the previous close or the previous level.
        long time = 0, price = 0;
        var materializedLevelCount = 0;
        while (stream.Position < stream.Length)
        {
            time = checked(time + PropSignedLeb128.Read(reader));
            var start = new DateTime(time);
            // The filter runs before the candle body is read, so a cluster that is left out still
            // has all its fields and levels consumed to keep the accumulators right.
            var includeStart = includeCluster(start);
            var open = ReadPriceDelta(reader, ref price);
            var high = ReadPriceDelta(reader, ref price);
            var low = ReadPriceDelta(reader, ref price);
            var close = ReadPriceDelta(reader, ref price);
            var openPosition = ReadInt32(reader, "open position");
            var levelCount = ReadInt32(reader, "level count");
            if (levelCount is < 0 or > MaxLevelsPerResponse)
                throw new InvalidDataException($"Prop history cluster level count '{levelCount}' is outside the supported range of 0 to {MaxLevelsPerResponse}.");
            // Example: with 40 bytes left, at most 10 levels can follow, so a larger declared
            // count is rejected before allocating.
            var remainingBytes = stream.Length - stream.Position;
            // Every level holds four LEB128 values of at least one byte each.
            if (levelCount > remainingBytes / 4)
                throw new InvalidDataException($"Prop history cluster level count '{levelCount}' exceeds the remaining payload capacity.");

            List<PropHistoryClusterLevel>? levels = null;
            if (includeStart)
            {
                // Only kept clusters add to the running total; checked guards against int
                // overflow.
                materializedLevelCount = checked(materializedLevelCount + levelCount);
                if (materializedLevelCount > MaxLevelsPerDecodedResult)
                    throw new InvalidDataException($"Prop history payload exceeds the maximum of {MaxLevelsPerDecodedResult} materialized levels.");
                levels = new List<PropHistoryClusterLevel>(levelCount);
            }
            for (var i = 0; i < levelCount; i++)
            {
                var levelPrice = ReadPriceDelta(reader, ref price);
                var bid = ReadNonNegativeInt32(reader, "bid volume");
                var ask = ReadNonNegativeInt32(reader, "ask volume");
                var trades = ReadNonNegativeInt32(reader, "trade count");
                // For a left-out cluster, levels is null, so the values are read only to move the
                // stream and accumulators forward.
                levels?.Add(new PropHistoryClusterLevel(levelPrice, bid, ask, trades));
            }
            if (levels is not null)
                result.Add(new PropHistoryCluster(start, step, open, high, low, close, openPosition, levels));
        }

        return result;
    }

    private static int ReadPriceDelta(BinaryReader reader, ref long accumulator)
    {
        accumulator = checked(accumulator + PropSignedLeb128.Read(reader));
        return checked((int)accumulator);
    }

    /// <summary>
    /// Wraps overflow as InvalidDataException so bad counts and volumes surface as format errors.
    /// </summary>
    private static int ReadInt32(BinaryReader reader, string fieldName)
    {
        try
        {
            return checked((int)PropSignedLeb128.Read(reader));
        }
        catch (OverflowException exception)
        {
            throw new InvalidDataException($"Prop history cluster {fieldName} does not fit in a 32-bit integer.", exception);
        }
    }

    /// <summary>
    /// Bid, ask and trades must be zero or more; negative values throw InvalidDataException.
    /// </summary>
    private static int ReadNonNegativeInt32(BinaryReader reader, string fieldName)
    {
        var value = ReadInt32(reader, fieldName);
        if (value >= 0)
            return value;

        throw new InvalidDataException($"Prop history cluster contains a negative {fieldName} '{value}'.");
    }
}
