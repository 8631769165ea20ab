using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.Socket.Spot;

/// <summary>
/// Represents a trade execution message from Upbit spot WebSocket stream.
/// </summary>
internal sealed record UpBitSpotTradeMessage : UpBitSocketMessage
{
    /// <summary>
    /// Symbol code (e.g. KRW-BTC).
    /// </summary>
    [DataMember(Name = "cd")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    public string Symbol { get; set; }

    /// <summary>
    /// Trade execution timestamp in epoch milliseconds.
    /// </summary>
    [DataMember(Name = "tms")]
    public long Timestamp { get; set; }

    /// <summary>
    /// Trade execution price.
    /// </summary>
    [DataMember(Name = "tp")]
    public decimal Price { get; set; }

    /// <summary>
    /// Trade quantity.
    /// </summary>
    [DataMember(Name = "tv")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Best ask price at time of trade execution.
    /// </summary>
    [DataMember(Name = "bap")]
    public decimal BestAskPrice { get; set; }

    /// <summary>
    /// Best bid price at time of trade execution.
    /// </summary>
    [DataMember(Name = "bbp")]
    public decimal BestBidPrice { get; set; }

    /// <summary>
    /// Trade side.
    /// </summary>
    [DataMember(Name = "ab")]
    public UpBitOrderSide Side { get; set; }

    /// <summary>
    /// Creates a new instance of the <see cref="UpBitSpotTradeMessage"/> record.
    /// </summary>
    public UpBitSpotTradeMessage()
    {
        // Symbol starts empty so a message missing "cd" never carries a null symbol into record
        // equality or lookups keyed by symbol. Timestamp, prices and quantity default to zero when
        // absent, and zero cannot be told apart from a real zero value, so callers should treat a
        // zero Timestamp as unset.
        Symbol = string.Empty;
    }
}
