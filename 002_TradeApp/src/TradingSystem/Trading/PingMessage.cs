/*
 * Immutable value holding a ping reading tagged as order or market data, plus a symbol hash code.
 */
namespace TradeApp.TradingSystem.Trading;

internal readonly struct PingMessage(PingMessage.PingType type, double total, int symbolHashCode)
{
    public PingType Type { get; init; } = type;

    /// <summary>
    /// The cast drops the fraction, so a total of 12.9 becomes 12.
    /// </summary>
    public uint Ping { get; init; } = (uint)total;

    public int SymbolHashCode { get; init; } = symbolHashCode;


    internal enum PingType
    {
        Order,
        MarketData
    }
}
