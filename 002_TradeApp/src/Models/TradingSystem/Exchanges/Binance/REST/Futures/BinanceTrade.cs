using System;
using System.Runtime.Serialization;
using Braroro.Enums;
using Braroro.JSON;
using Braroro.Utils;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

/// <summary>
/// Represents the trade data received from future Binance.
/// </summary>
internal sealed record BinanceTrade : BinanceSocketMessage, IAppDataSymbolConvertable<Tick>
{
    [DataMember(Name = "s")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "p")]
    public string Price { get; set; } = string.Empty;

    [DataMember(Name = "q")]
    public string Quantity { get; set; } = string.Empty;

    [DataMember(Name = "T")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime TradeTime { get; set; }

    /// <summary>
    /// True when the buyer was the maker, which makes the seller the aggressor; Convert maps
    /// true to a sell tick.
    /// </summary>
    [DataMember(Name = "m")]
    public bool IsBuyerMarketMaker { get; set; }

    /// <summary>
    /// Price and quantity stay strings here and are parsed straight to scaled longs, skipping any
    /// decimal step.
    /// </summary>
    public Tick Convert(Symbol symbol)
    {
        // The symbol's tick size count and step size count set the scale; a tick or step change on
        // the symbol changes the stored integers for the same text.
        long priceLong = NumericUtility.ParseLongFromDecimal(Price, symbol.TickSizeCount);
        long quantityLong = NumericUtility.ParseLongFromDecimal(Quantity, symbol.StepSizeCount);

        return new Tick(symbol, priceLong, quantityLong, TradeTime, IsBuyerMarketMaker ? OrderSide.Sell : OrderSide.Buy);
    }
}
