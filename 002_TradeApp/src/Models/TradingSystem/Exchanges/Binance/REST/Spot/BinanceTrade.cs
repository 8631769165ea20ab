using SpanJson;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using Braroro.JSON;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

/// <summary>
/// Represents individual trade.
/// </summary>
[DataContract]
internal sealed record BinanceTrade : BinanceSocketMessage, IAppDataSymbolConvertable<Tick>
{
    /// <summary>
    /// The order symbol.
    /// </summary>
    [DataMember(Name = "s")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// The order price.
    /// </summary>
    [DataMember(Name = "p")]
    public string Price { get; set; } = string.Empty;

    /// <summary>
    /// The order quantity.
    /// </summary>
    [DataMember(Name = "q")]
    public string Quantity { get; set; } = string.Empty;

    /// <summary>
    /// The order transaction time.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    [DataMember(Name = "T")]
    public DateTime TradeTime { get; set; }

    /// <summary>
    /// Indicate whether or not IsBuyerMarketMaker.
    /// </summary>
    [DataMember(Name = "m")]
    public bool IsBuyerMarketMaker { get; set; }

    /// <inheritdoc cref="IAppDataSymbolConvertable{T}.Convert(Symbol)"/>
    public Tick Convert(Symbol symbol)
    {
        // Decimal strings become scaled integers. With a TickSizeCount of 2, a price of "12.34"
        // becomes 1234; the same holds for quantity with StepSizeCount.
        long price = NumericUtility.ParseLongFromDecimal(Price, symbol.TickSizeCount);
        long quantity = NumericUtility.ParseLongFromDecimal(Quantity, symbol.StepSizeCount);

        // When the buyer is the maker, this maps to Sell. An empty Price or Quantity, which is the
        // default, is passed straight to the parser.
        return new Tick(
            symbol,
            price,
            quantity,
            TradeTime,
            IsBuyerMarketMaker ? OrderSide.Sell : OrderSide.Buy);
    }
}
