/*
 * Maps UpBit trades, candles and tickers into Tick, Kline and Ticker. REST and socket trades go
 * through the same steps: the side, the price scaled by the symbol's rate, the raw quantity and a
 * millisecond timestamp. Klines take the rate as an argument and keep decimal prices. Tickers look
 * up their symbol in the exchange's storage first.
 */
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.Socket.Spot;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.Mappers;

internal static class UpBitTradeMapper
{
    public static Tick ToTick(this UpBitSpotTrade upbitTrade, Symbol symbol)
    {
        // ASK becomes Sell; every other side value becomes Buy.
        var orderSide = upbitTrade.Side == UpBit.Enums.UpBitOrderSide.ASK ? OrderSide.Sell : OrderSide.Buy;
        return new Tick(symbol, symbol.GetLongPrice(upbitTrade.Price * symbol.ConversionRate),
            symbol.GetLongQuantity(upbitTrade.Quantity),
            DateTimeUtility.ConvertFromMilliseconds(upbitTrade.Timestamp), orderSide);
    }

    public static Kline ToKline(this UpBitKlineSpot upbitKline, decimal conversionRate)
    {
        // Every mapped candle is marked closed.
        return new Kline
        {
            StartTime = DateTimeUtility.ConvertToMilliseconds(upbitKline.OpenTime).Value,
            OpenPrice = upbitKline.OpenPrice * conversionRate,
            HighPrice = upbitKline.HighPrice * conversionRate,
            LowPrice = upbitKline.LowPrice * conversionRate,
            ClosePrice = upbitKline.ClosePrice * conversionRate,
            Volume = upbitKline.QuoteVolume * conversionRate,
            IsClosed = true
        };
    }

    public static Tick ToTick(this UpBitSpotTradeMessage upbitTrade, Symbol symbol)
    {
        var orderSide = upbitTrade.Side == UpBit.Enums.UpBitOrderSide.ASK ? OrderSide.Sell : OrderSide.Buy;
        return new Tick(symbol, symbol.GetLongPrice(upbitTrade.Price * symbol.ConversionRate),
            symbol.GetLongQuantity(upbitTrade.Quantity),
            DateTimeUtility.ConvertFromMilliseconds(upbitTrade.Timestamp), orderSide);
    }

    public static Ticker? ToTicker(this UpBitSpotTickerMessage upbitTicker, TradeApp.TradingSystem.Interfaces.IExchange exchange, SymbolType type)
    {
        // An unknown market and type pair gives a null ticker rather than an exception.
        var symbol = exchange.SymbolStorage[upbitTicker.Symbol, type];

        if (symbol is null)
            return null;

        // A missing LastPrice becomes 0 before scaling; ChangeRate is multiplied by 100, so 0.0125
        // becomes a 1.25 percent change.
        return new Ticker(
            symbol,
            symbol.GetLongPrice(upbitTicker.LastPrice.GetValueOrDefault() * symbol.ConversionRate),
            Turnover: upbitTicker.Volume24h * symbol.ConversionRate,
            PriceChangePercent: upbitTicker.ChangeRate * 100m,
            UpdateType: Braroro.Enums.UpdateType.Snapshot);
    }
}
