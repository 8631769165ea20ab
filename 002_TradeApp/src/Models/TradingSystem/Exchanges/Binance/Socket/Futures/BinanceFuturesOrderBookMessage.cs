using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

//
// Example message: 
/*
  {
    "e": "depthUpdate",     // Event type
    "E": 123456789,         // Event time
    "T": 123456788,         // Transaction time
    "s": "BTCUSDT",         // Symbol
    "U": 157,               // First update ID in event
    "u": 160,               // Final update ID in event
    "pu": 149,              // Final update Id in last stream(ie `u` in last stram)
    "b": [                  // Bids to be updated
      [
        "0.0024",           // Price level to be updated
        "10"                // Quantity
      ]
    ],
    "a": [                  // Asks to be updated
      [
        "0.0026",           // Price level to be updated
        "100"               // Quantity
      ]
    ]
  }
 */

/// <summary>
/// Represents a Futures Order Book message. 
/// </summary>
[DataContract]
internal sealed record BinanceFuturesOrderBookMessage : BinanceOrderBookMessage
{
    /// <summary>
    /// 'u' from last message.
    /// Note: This field only exists on futures orderbook update events.
    /// </summary>
    [DataMember(Name = "pu")]
    public long LastInStreamUpdateId { get; set; } 
        = 0;

    /// <inheritdoc />
    public override string ToString()
    {
        // Overridden so the printed name is this type, not the base record's name.
        var builder = new StringBuilder();
        builder.Append("BinanceFuturesOrderBookMessage");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // Base fields (from BinanceOrderBookMessage) come first, then ", " and the futures-only
        // field.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        // Compare with the previous message's final update ID: with "pu": 149, the previous
        // message should have ended at "u": 149; any other value means updates were missed.
        builder.Append("LastInStreamUpdateId = ");
        builder.Append(LastInStreamUpdateId.ToString());
        return true;
    }
}
