/*
 * Converts public trades, tickers and user fills into the app's Tick, Ticker and Trade types.
 * Prices and quantities are turned into the symbol's long form, and exchange side code A always
 * means sell.
 */
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;

internal static class HyperliquidTradeMapper
{
    public static Tick ToTick(
        this HyperliquidTradeMessage hyperliquidTrade,
        Symbol symbol)
    {
        var side = hyperliquidTrade.Side == Enums.HyperliquidOrderSide.A
            ? OrderSide.Sell
            : OrderSide.Buy;

        return new Tick(
            symbol,
            symbol.GetLongPrice(hyperliquidTrade.Price),
            symbol.GetLongQuantity(hyperliquidTrade.Quantity),
            hyperliquidTrade.Timestamp, side);
    }

    public static Ticker? ToTicker(
        this HyperliquidTickerDataMessage hyperliquidTicker,
        Symbol symbol)
    {
        // A missing mid price leaves the price at zero.
        var price = 0m;

        if (hyperliquidTicker.MidPrice != null)
        {
            price = NumericUtility.ParseDecimal(hyperliquidTicker.MidPrice);
        }

        // Tick size is refreshed from the mark price before either price is scaled.
        HyperliquidMarketDataProviderHelper.TryUpdateSymbolTickSize(symbol, hyperliquidTicker.MarkPrice);

        // The daily change is a percentage. For example, a price of 105 against a previous-day
        // price of 100 gives 5. A zero previous-day price yields 0 instead of dividing by zero.
        var ticker = new Ticker(symbol, symbol.GetLongPrice(price), hyperliquidTicker.NotionalVolume, null,
                hyperliquidTicker.PreviousDayPrice == 0 ? 0 : price * 100 / hyperliquidTicker.PreviousDayPrice - 100,
                null, null, UpdateType.Snapshot, symbol.GetLongPrice(hyperliquidTicker.MarkPrice));

        return ticker;
    }

    public static Ticker? ToTicker(
        this HyperliquidTickerMessage hyperliquidTicker,
        Symbol symbol)
    {
        return hyperliquidTicker.Data.ToTicker(symbol);
    }

    public static Trade ToTrade(
        this HyperliquidUserTrade hyperliquidTrade,
        IExchange exchange)
    {
        // Futures are looked up first, then spot. If neither matches, the fill is logged and
        // dropped.
        var symbol = exchange.SymbolStorage[hyperliquidTrade.Symbol, SymbolType.Future];
        if (symbol is null)
        {
            symbol = exchange.SymbolStorage[hyperliquidTrade.Symbol, SymbolType.Spot];

            if (symbol is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol,
                    new object[] { exchange.Type, hyperliquidTrade });

                return null;
            }
        }

        var side = hyperliquidTrade.Side == Enums.HyperliquidOrderSide.A
            ? OrderSide.Sell
            : OrderSide.Buy;

        decimal fee;
        decimal usdtFee;

        // On spot buys the fee is treated as base-asset units: it is subtracted from the credited
        // quantity and multiplied by price. All other fills add the fee unchanged. For example, a
        // quantity of 2, a fee of 0.002 and a price of 50 give a quantity of 1.998 and a Fee of
        // 0.1.
        if (symbol.Type == SymbolType.Spot && side == OrderSide.Buy)
        {
            fee = hyperliquidTrade.Fee;
            usdtFee = 0;
        }
        else
        {
            fee = 0;
            usdtFee = hyperliquidTrade.Fee;
        }

        var trade = new Trade(symbol, symbol.GetLongPrice(hyperliquidTrade.Price),
            symbol.GetLongQuantity(hyperliquidTrade.Quantity - fee), hyperliquidTrade.Timestamp, side)
        {
            Fee = ((fee * hyperliquidTrade.Price) + usdtFee)
        };

        return trade;
    }
}
