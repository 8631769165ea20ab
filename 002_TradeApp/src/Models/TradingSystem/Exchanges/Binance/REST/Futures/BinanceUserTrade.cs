/*
 * Turns one executed futures trade from Binance user data into the application's Trade. SpanJson
 * fills the properties by their DataMember names, reading the decimal fields and the millisecond
 * time through custom converters. Convert then looks the symbol up in the exchange's storage and
 * scales price and quantity to that symbol's integer units.
 */
using System;
using System.Runtime.Serialization;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

/// <summary>
/// Modified future trade from Binance user data that are executed.
/// </summary>
internal sealed record BinanceUserTrade : IAppDataSymbolByTypeConvertable<Trade>
{
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "commission")]
    public decimal Commission { get; set; }

    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "qty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Qty { get; set; }

    [DataMember(Name = "side")]
    public BinanceOrderSide Side { get; set; }

    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    [DataMember(Name = "time")]
    public DateTime DateTime { get; set; }

    /// <summary>
    /// Stays null when the payload has no "id"; Convert does not pass it on to the Trade.
    /// </summary>
    [DataMember(Name = "id")]
    public long? TradeId { get; set; }

    public Trade Convert(IExchange exchange, SymbolType type)
    {
        // The lookup always uses SymbolType.Future, whatever type is passed in, and yields null
        // for a name not in storage.
        Symbol? symbol = exchange.SymbolStorage[Symbol, SymbolType.Future];
        if (symbol is null)
        {
            // Logs the exchange type with this record, then returns null, so callers must check
            // the result.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, new object[] { exchange.Type, this });
            return null;
        }

        // The side comes from BinanceEnumConverters, and the commission is kept as the trade's
        // Fee.
        return new Trade(symbol, symbol.GetLongPrice(Price), symbol.GetLongQuantity(Qty), DateTime, BinanceEnumConverters.ConvertOrderSide(Side))
        {
            Fee = Commission,
        };
    }
}
