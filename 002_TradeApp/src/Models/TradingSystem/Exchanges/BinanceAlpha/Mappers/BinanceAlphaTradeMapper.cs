/*
 * Maps Binance Alpha trades and tickers, from both REST and socket sources, into the app's Tick
 * and Ticker types. Prices and quantities are scaled to the symbol's tick and step precision. A
 * trade's side starts from the maker flag and is overridden by a price-change rule when a previous
 * tick state is supplied. The methods only read that state; updating it is left to the caller.
 */
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket;
using TradeApp.TradingSystem.Interfaces;
using Braroro;
using Braroro.Enums;
using Braroro.Utils;

using BinanceSpotTradeMessage = TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket.BinanceAlphaTradeMessage;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Mappers;

internal static class BinanceAlphaTradeMapper
{
    /// <summary>
    /// The REST ticker carries only a last price, so volume, trade count, change percent and best
    /// bid/ask are all passed as null.
    /// </summary>
    public static Ticker ToTicker(this BinanceAlphaSpotTicker binanceTicker, Symbol symbol)
    {
        return new Ticker(symbol, binanceTicker.LastPrice.ToScaled(symbol.TickSizeCount), null, null, null, null, null);
    }

    public static Tick ToTick(this BinanceSpotTradeMessage binanceTrade, Symbol symbol, BinanceAlphaTickState? state)
    {
        long tradePrice = binanceTrade.Price.ToScaled(symbol.TickSizeCount);
        var tradeQuantity = binanceTrade.Quantity.ToScaled(symbol.StepSizeCount);
        // When the buyer is the maker, the aggressor sold, so the trade counts as Sell.
        OrderSide orderSide = binanceTrade.IsBuyerMarketMaker ? OrderSide.Sell : OrderSide.Buy;

        if (state != null)
        {
            // With prior state, the side follows the price move: last 100 and trade 101 gives Buy,
            // trade 99 gives Sell. An unchanged price repeats the previous Direction.
            orderSide = state.LastPrice == tradePrice ? state.Direction : tradePrice > state.LastPrice ? OrderSide.Buy : OrderSide.Sell;
        }

        return new Tick(symbol,
            tradePrice,
            tradeQuantity,
            binanceTrade.TradeTime,
            orderSide);
    }

    /// <summary>
    /// Same side logic as the socket overload, applied to a REST trade record.
    /// </summary>
    public static Tick ToTick(this BinanceAlphaSpotTrade binanceTrade, Symbol symbol, BinanceAlphaTickState? state)
    {
        long tradePrice = binanceTrade.Price.ToScaled(symbol.TickSizeCount);
        var tradeQuantity = binanceTrade.Quantity.ToScaled(symbol.StepSizeCount);
        OrderSide orderSide = binanceTrade.IsBuyerMarketMaker ? OrderSide.Sell : OrderSide.Buy;

        if (state != null)
        {
            orderSide = state.LastPrice == tradePrice ? state.Direction : tradePrice > state.LastPrice ? OrderSide.Buy : OrderSide.Sell;
        }

        return new Tick(symbol,
            tradePrice,
            tradeQuantity,
            binanceTrade.TradeTime,
            orderSide);
    }

    public static Ticker? ToTicker(this BinanceAlphaTickerMessage binanceTicker, Symbol symbol)
    {
        return new Ticker(symbol, binanceTicker.LastPrice.ToScaled(symbol.TickSizeCount), binanceTicker.TotalQuoteAssetVolume,
            binanceTicker.TotalTrades, binanceTicker.PriceChangePercent, binanceTicker.BestBidPrice, binanceTicker.BestAskPrice);
    }

    public static Ticker? ToTicker(this BinanceAlphaTickerMessage binanceTicker, IExchange exchange, SymbolType type)
    {
        // Looks the symbol up by name and type in the exchange's storage. An unknown symbol yields
        // null instead of a Ticker.
        Symbol? symbol = exchange.SymbolStorage[binanceTicker.Symbol, type];

        return symbol != null ? binanceTicker.ToTicker(symbol) : null;
    }
}
