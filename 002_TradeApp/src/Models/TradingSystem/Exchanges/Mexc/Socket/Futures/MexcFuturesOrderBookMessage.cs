/*
 * Carries one futures order-book update: a begin/end sequence range plus the ask and bid levels as
 * nested decimal arrays mapped from JSON.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Futures;

internal sealed class MexcFuturesOrderBookMessage
{
    /// <summary>
    /// Nullable, so a message without sequence fields yields null rather than zero.
    /// </summary>
    private long? sequenceEnd;
    private long? sequenceStart;
    private decimal[][] asks;
    private decimal[][] bids;

    [DataMember(Name = "end")]
    public long? SequenceEnd
    {
        get => sequenceEnd;
        set => sequenceEnd = value;
    }

    [DataMember(Name = "begin")]
    public long? SequenceStart
    {
        get => sequenceStart;
        set => sequenceStart = value;
    }

    [DataMember(Name = "asks")]
    public decimal[][] Asks
    {
        get => asks;
        set => asks = value;
    }

    [DataMember(Name = "bids")]
    public decimal[][] Bids
    {
        get => bids;
        set => bids = value;
    }
}
