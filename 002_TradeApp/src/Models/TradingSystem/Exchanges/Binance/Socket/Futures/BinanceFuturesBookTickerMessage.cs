using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

//
// Example Message:
/*
{
  "e":"bookTicker",         // event type
  "u":400900217,            // order book updateId
  "E": 1568014460893,       // event time
  "T": 1568014460891,       // transaction time
  "s":"BNBUSDT",            // symbol
  "b":"25.35190000",        // best bid price
  "B":"31.21000000",        // best bid qty
  "a":"25.36520000",        // best ask price
  "A":"40.66000000"         // best ask qty
}
 */

/// <summary>
/// Represents the Best Bid/Ask data.
/// </summary>
[DataContract]
internal sealed record BinanceFuturesBookTickerMessage
{
    /// <summary>
    /// Symbol (e.g. "ETH/BTC").
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "s")]
    public string Symbol { get; set; }
        = string.Empty;
    
    /// <summary>
    /// Best bid price.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "b")]
    public decimal? BestBidPrice { get; set; }
        = null;
    
    /// <summary>
    /// Best ask price.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "a")]
    public decimal? BestAskPrice { get; set; }
        = null;

    /// <inheritdoc />
    public override string ToString()
    {
        // Output looks like "BinanceFuturesBookTickerMessage { Symbol = BNBUSDT, BestBidPrice =
        // 25.35190000, BestAskPrice = 25.36520000 }".
        var builder = new StringBuilder();
        builder.Append("BinanceFuturesBookTickerMessage");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Private because the record is sealed; the compiler-generated ToString and equality still
    /// treat the record by value.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException rather than overflowing the stack, matching
        // the compiler-generated PrintMembers.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Symbol = ");
        builder.Append(Symbol);
        builder.Append(", BestBidPrice = ");
        // A null price formats as an empty string, so an absent bid prints as "BestBidPrice = ".
        builder.Append(BestBidPrice.ToString());
        builder.Append(", BestAskPrice = ");
        builder.Append(BestAskPrice.ToString());
        return true;
    }
}
