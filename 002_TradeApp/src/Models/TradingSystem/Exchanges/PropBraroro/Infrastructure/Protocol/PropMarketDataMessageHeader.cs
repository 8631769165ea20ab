/*
 * Holds what is read from the front of a market-data message: message type, data type, symbol id,
 * sequence number, and the offset where the body begins. PayloadOffset lets a decoder continue in
 * the same byte array just past the header.
 */
using System.Runtime.InteropServices;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;

[StructLayout(LayoutKind.Auto)]
internal readonly struct PropMarketDataMessageHeader
{
    private readonly byte messageType;
    private readonly byte dataType;
    private readonly int symbolId;
    private readonly long sequence;
    private readonly int payloadOffset;

    internal PropMarketDataMessageHeader(byte messageType, byte dataType, int symbolId, long sequence, int payloadOffset)
    {
        this.messageType = messageType;
        this.dataType = dataType;
        this.symbolId = symbolId;
        this.sequence = sequence;
        this.payloadOffset = payloadOffset;
    }

    internal byte MessageType => messageType;

    internal byte DataType => dataType;

    internal int SymbolId => symbolId;

    internal long Sequence => sequence;

    internal int PayloadOffset => payloadOffset;
}
