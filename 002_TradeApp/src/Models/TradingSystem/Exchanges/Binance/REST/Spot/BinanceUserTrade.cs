/*
 * Turns one executed spot trade from Binance user data into the application's Trade. SpanJson
 * fills the properties by their DataMember names, and custom converters parse the decimals and the
 * millisecond time. Convert finds the spot symbol in the exchange's storage, scales the amounts to
 * it and takes the side from the buyer flag.
 */
using System;
using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

/// <summary>
/// Modified spot trade from Binance user data that are executed.
/// </summary>
internal sealed record BinanceUserTrade : IAppDataSymbolByTypeConvertable<Trade>
{
    /// <summary>
    /// Convert maps true to a buy trade and false to a sell trade.
    /// </summary>
    [DataMember(Name = "isBuyer")]
    public bool Buyer { get; set; }

    [DataMember(Name = "commission")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Commission { get; set; }

    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "qty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Qty { get; set; }

    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "time")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime DateTime { get; set; }

    public Trade Convert(IExchange exchange, SymbolType type)
    {
        // The lookup always uses SymbolType.Spot, ignoring the type argument.
        Symbol? symbol = exchange.SymbolStorage[Symbol, SymbolType.Spot];
        if (symbol is null)
        {
            // Logs the exchange type with this record and returns null; callers must handle that.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, new object[] { exchange.Type, this });
            return null;
        }

        return new Trade(symbol, symbol.GetLongPrice(Price), symbol.GetLongQuantity(Qty), DateTime, Buyer ? OrderSide.Buy : OrderSide.Sell)
        {
            //Commission added to Fee. 
            Fee = Commission,
        };
    }
}
