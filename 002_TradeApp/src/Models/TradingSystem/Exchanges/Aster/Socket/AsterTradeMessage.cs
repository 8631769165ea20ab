/*
 * Maps a trade push message from the socket. The symbol is interned, price and quantity are read
 * as RawDecimal, the trade time goes through a DateTime converter, and the buyer-maker flag is
 * read as a plain bool.
 */
using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;
using Braroro;


namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;

internal sealed record AsterTradeMessage : AsterSocketMessage
{
    /// <summary>
    /// Symbol, interned for canonical reference
    /// </summary>
    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Uses a RawDecimal converter rather than the SpanDecimalConverter that the ticker and balance
    /// values use.
    /// </summary>
    [DataMember(Name = "p")]
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    public RawDecimal Price { get; set; }

    [DataMember(Name = "q")]
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    public RawDecimal Quantity { get; set; }

    /// <summary>
    /// Trade time in UTC
    /// </summary>
    [DataMember(Name = "T")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime TradeTime { get; set; }

    [DataMember(Name = "m")]
    public bool IsBuyerMarketMaker { get; set; }
}
