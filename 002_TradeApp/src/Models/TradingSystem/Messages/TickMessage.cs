/*
 * Carries either a tick or tick metadata as one read-only value, and Type tells the reader which
 * field is filled.
 */
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Models.TradingSystem.Messages;

internal readonly struct TickMessage
{
    public readonly TickMessageType Type;

    public readonly Tick Tick;

    public readonly TickMetadata? Metadata;

    private TickMessage(Tick tick)
    {
        Type = TickMessageType.TickData;
        Tick = tick;
        Metadata = null;
    }

    private TickMessage(TickMetadata metadata)
    {
        Type = TickMessageType.Metadata;
        // Tick is left at its default here, so readers must check Type before using it.
        Tick = default;
        Metadata = metadata;
    }

    public static TickMessage FromTick(Tick tick) => new(tick);

    public static TickMessage FromMetadata(TickMetadata meta) => new(meta);
}
