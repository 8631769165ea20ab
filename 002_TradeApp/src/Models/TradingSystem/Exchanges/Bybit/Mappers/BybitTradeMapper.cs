/*
 * Turns Bybit public trades, the user's own executions and ticker messages into the app's Tick,
 * Trade and Ticker objects, converting prices and quantities to long values through the Symbol.
 * Public trades and tickers receive an already resolved Symbol. User trades look the symbol up in
 * the exchange's storage by name and type, and log and return null when it is not found. For spot
 * user trades the fee is moved between the quantity and the fee amount, depending on which asset
 * it was charged in.
 */
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;

using TradeApp.Core;
internal static class BybitTradeMapper
{
    public static Tick ToTick(this BybitTradeMessage bybitTrade, Symbol symbol)
    {
        // The tick side is the opposite of the Bybit side: Buy becomes Sell, and anything else
        // becomes Buy.
        var side = bybitTrade.Side == BybitOrderSide.Buy
            ? OrderSide.Sell
            : OrderSide.Buy;

        return new Tick(
            symbol,
            symbol.GetLongPrice(bybitTrade.Price),
            symbol.GetLongQuantity(bybitTrade.Quantity),
            bybitTrade.Timestamp,
            side);
    }

    public static Tick ToTick(this BybitTrade bybitTrade, Symbol symbol)
    {
        // This uses the same inverted side mapping as the socket overload above.
        var side = bybitTrade.Side == BybitOrderSide.Buy
            ? OrderSide.Sell
            : OrderSide.Buy;

        return new Tick(
            symbol,
            symbol.GetLongPrice(bybitTrade.Price),
            symbol.GetLongQuantity(bybitTrade.Quantity),
            bybitTrade.Timestamp,
            side);
    }

    public static Trade? ToTrade(this BybitUserTrade bybitTrade, IExchange exchange, SymbolType symbolType)
    {
        // На споте ставящий и атакующий ордер в комиссии находятся в разных валютах,
        // из-за чего комиссию и количество в распарсенном трейде необходимо корректировать
        var symbol = exchange.SymbolStorage[bybitTrade.Symbol, symbolType];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, bybitTrade]);
            return null;
        }

        var side = bybitTrade.Side == BybitOrderSide.Buy
            ? OrderSide.Buy
            : OrderSide.Sell;

        decimal feeInQuoteCurrency = 0;
        // Futures keep these defaults, so the whole fee goes into Fee and the quantity is not
        // reduced.
        decimal feeInBaseCurrency = bybitTrade.Fee;

        if (symbolType == SymbolType.Spot)
        {
            // Example BTCUSDT: a buy takes the fee in BTC, which the symbol starts with, so
            // feeInQuoteCurrency holds it, the quantity shrinks by it and Fee becomes fee times
            // price. A sell takes the fee in USDT, which the symbol ends with, so
            // feeInBaseCurrency holds it and Fee equals it unchanged.
            var feeCurrency = side == OrderSide.Buy ? symbol.BaseAsset : symbol.QuoteAsset;

            feeInQuoteCurrency = bybitTrade.Symbol.StartsWith(feeCurrency, StringComparison.OrdinalIgnoreCase)
                ? bybitTrade.Fee
                : 0;

            feeInBaseCurrency = bybitTrade.Symbol.EndsWith(feeCurrency, StringComparison.OrdinalIgnoreCase)
                ? bybitTrade.Fee
                : 0;
        }
        return new Trade(
            symbol,
            symbol.GetLongPrice(bybitTrade.Price),
            symbol.GetLongQuantity(bybitTrade.Quantity - feeInQuoteCurrency),
            bybitTrade.Timestamp,
            side)
        {
            Fee = feeInQuoteCurrency * bybitTrade.Price + feeInBaseCurrency,
            TradeState = BybitEnumConverters.ConvertToTradeState(bybitTrade.TradeType)
        };
    }

    public static Ticker? ToTicker(this BybitSpotTickerMessage bybitTicker, Symbol symbol, BybitTopicType topicType)
    {
        // Bybit's fractional change is scaled by 100, so 0.0123 becomes 1.23.
        const int pricePercentage24hFracPart = 100;
        return new Ticker(
            symbol,
            LastPrice: bybitTicker.LastPrice.HasValue ? symbol.GetLongPrice(bybitTicker.LastPrice.Value) : null,
            Turnover: bybitTicker.Turnover24h,
            TotalTrades: null,
            PriceChangePercent: bybitTicker.PricePercentage24h * pricePercentage24hFracPart,
            BestBid: null,
            BestAsk: null,
            UpdateType: topicType == BybitTopicType.delta ? UpdateType.Delta : UpdateType.Snapshot,
            MarkPrice: null
        );
    }

    public static Ticker? ToTicker(this BybitFuturesTickerMessage bybitTicker, Symbol symbol, BybitTopicType topicType)
    {
        const int pricePercentage24hFracPart = 100;
        return new Ticker(
            symbol,
            LastPrice: bybitTicker.LastPrice.HasValue ? symbol.GetLongPrice(bybitTicker.LastPrice.Value) : null,
            Turnover: bybitTicker.Turnover24h,
            TotalTrades: null,
            PriceChangePercent: bybitTicker.PricePercentage24h * pricePercentage24hFracPart,
            BestBid: bybitTicker.BestBidPrice,
            BestAsk: bybitTicker.BestAskPrice,
            UpdateType: topicType == BybitTopicType.snapshot ? UpdateType.Snapshot : UpdateType.Delta,
            MarkPrice: bybitTicker.MarkPrice.HasValue ? symbol.GetLongPrice(bybitTicker.MarkPrice.Value) : null
        );
    }
}
