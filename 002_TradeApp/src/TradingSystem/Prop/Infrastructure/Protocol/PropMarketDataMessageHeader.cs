/*
 * Holds the message type, data type, symbol id and sequence read from the start of a market-data
 * message, plus the offset where the body specific to that data type begins.
 */
using System.Runtime.InteropServices;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

/// <summary>
/// Fixed header shared by Security and MarketDepth messages after transport unframing.
/// </summary>
[StructLayout(LayoutKind.Auto)]
internal readonly struct PropMarketDataMessageHeader
{
    internal PropMarketDataMessageHeader(
        byte messageType,
        byte dataType,
        int symbolId,
        long sequence,
        int payloadOffset)
    {
        MessageType = messageType;
        DataType = dataType;
        SymbolId = symbolId;
        Sequence = sequence;
        PayloadOffset = payloadOffset;
    }

    internal byte MessageType { get; }

    internal byte DataType { get; }

    internal int SymbolId { get; }

    internal long Sequence { get; }

    /// <summary>
    /// PayloadOffset indexes the same byte array the header was read from.
    /// </summary>
    internal int PayloadOffset { get; }
}
