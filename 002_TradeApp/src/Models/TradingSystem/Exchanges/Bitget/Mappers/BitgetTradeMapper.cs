/*
 * Converts Bitget fills, public trades and tickers into the app's Trade, Tick and Ticker models.
 * The fill mappers look up the symbol by market type, and log and return null when it is missing.
 * Spot fills split the fee into a base part and a quote part, while futures fills negate the fee.
 * Tick mappers receive the symbol directly, and ticker mappers return null without logging when
 * the symbol is unknown. Prices and quantities are scaled to long through the symbol, while some
 * ticker values stay as decimals.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;

using TradeApp.Core;
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Platform naming")]
[SuppressMessage("Naming", "CA1707:Identifiers should not contain underscores")]
internal static class BitgetTradeMapper
{
    /// <summary>
    /// Maps a spot fill pushed over the socket; the REST spot fill below uses the same fee logic.
    /// </summary>
    public static Trade? ToTrade(this BitgetSpotFillMessage bitgetTrade, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[bitgetTrade.Symbol, SymbolType.Spot];

        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, exchange.Type, bitgetTrade);
            return null;
        }

        OrderSide side = bitgetTrade.Side == Enums.BitgetOrderSide.buy ? OrderSide.Buy : OrderSide.Sell;

        decimal fee = default;
        string feeCoin = string.Empty;

        // With no fee detail, fee stays zero, so the base and quote fee parts below are both zero.
        if (bitgetTrade.FeeDetail != null)
        {
            fee = bitgetTrade.FeeDetail.TotalFee;
            feeCoin = bitgetTrade.FeeDetail.Coin;
        }

        // The fee coin is matched against the start and end of the raw symbol string to decide
        // whether the fee was charged in the base or the quote asset.
        decimal feeBase = bitgetTrade.Symbol.StartsWith(feeCoin, System.StringComparison.OrdinalIgnoreCase) ? fee : 0m;
        decimal feeQuote = bitgetTrade.Symbol.EndsWith(feeCoin, System.StringComparison.OrdinalIgnoreCase) ? fee : 0m;

        // A base-coin fee is subtracted from the filled quantity, and Fee is given in quote terms.
        // E.g. BTCUSDT with a fee of 0.001 BTC, quantity 0.5 and price 20000 gives quantity 0.499
        // and Fee 20.
        var trade = new Trade(symbol, symbol.GetLongPrice(bitgetTrade.Price), symbol.GetLongQuantity(bitgetTrade.Quantity - feeBase), bitgetTrade.CreateTime, side)
        {
            Fee = feeBase * bitgetTrade.Price + feeQuote,
        };

        return trade;
    }

    /// <summary>
    /// Maps a spot fill from a REST response, with the same symbol lookup and fee split as the
    /// socket version.
    /// </summary>
    public static Trade? ToTrade(this BitgetSpotFill bitgetTrade, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[bitgetTrade.Symbol, SymbolType.Spot];

        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, exchange.Type, bitgetTrade);
            return null;
        }

        OrderSide side = bitgetTrade.Side == Enums.BitgetOrderSide.buy ? OrderSide.Buy : OrderSide.Sell;

        decimal fee = default;
        string feeCoin = string.Empty;

        if (bitgetTrade.FeeDetail != null)
        {
            fee = bitgetTrade.FeeDetail.TotalFee;
            feeCoin = bitgetTrade.FeeDetail.Coin;
        }

        decimal feeBase = bitgetTrade.Symbol.StartsWith(feeCoin, System.StringComparison.OrdinalIgnoreCase) ? fee : 0m;
        decimal feeQuote = bitgetTrade.Symbol.EndsWith(feeCoin, System.StringComparison.OrdinalIgnoreCase) ? fee : 0m;

        var trade = new Trade(symbol, symbol.GetLongPrice(bitgetTrade.Price), symbol.GetLongQuantity(bitgetTrade.Quantity - feeBase), bitgetTrade.CreateTime, side)
        {
            Fee = feeBase * bitgetTrade.Price + feeQuote,
        };

        return trade;
    }

    /// <summary>
    /// Maps a futures fill pushed over the socket; the quantity is not reduced by the fee, and
    /// TradeState comes from the Bitget trade type.
    /// </summary>
    public static Trade? ToTrade(this BitgetFuturesFillMessage bitgetTrade, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[bitgetTrade.Symbol, SymbolType.Future];

        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, exchange.Type, bitgetTrade);
            return null;
        }

        OrderSide side = bitgetTrade.Side == Enums.BitgetOrderSide.buy ? OrderSide.Buy : OrderSide.Sell;

        decimal fee = default;

        if (bitgetTrade.FeeDetail != null)
        {
            // The total fee is negated, e.g. a TotalFee of -0.5 becomes a Fee of 0.5.
            fee = bitgetTrade.FeeDetail.TotalFee * -1;
        }

        var trade = new Trade(symbol, symbol.GetLongPrice(bitgetTrade.Price), symbol.GetLongQuantity(bitgetTrade.Quantity), bitgetTrade.CreateTime, side)
        {
            Fee = fee,
            TradeState = BitgetEnumConverters.ConvertToTradeState(bitgetTrade.TradeType),
        };

        return trade;
    }

    public static Tick ToTick(this BitgetTradeMessage bitgetTrade, Symbol symbol)
    {
        var side = bitgetTrade.Side != Enums.BitgetOrderSide.buy ? OrderSide.Buy : OrderSide.Sell;

        // The symbol is passed in, so there is no lookup and no null return; price and quantity
        // are scaled to long through it.
        var tick = new Tick(symbol, symbol.GetLongPrice(bitgetTrade.Price), symbol.GetLongQuantity(bitgetTrade.Quantity), bitgetTrade.Timestamp, side);

        return tick;
    }

    public static Tick ToTick(this BitgetTrade bitgetTrade, Symbol symbol)
    {
        var side = bitgetTrade.Side == Enums.BitgetOrderSide.buy ? OrderSide.Buy : OrderSide.Sell;

        var tick = new Tick(symbol, symbol.GetLongPrice(bitgetTrade.Price), symbol.GetLongQuantity(bitgetTrade.Quantity), bitgetTrade.Timestamp, side);

        return tick;
    }

    public static Ticker? ToTicker(this BitgetSpotTickerMessage bitgetTicker, IExchange exchange, SymbolType type)
    {
        const int PERCENTAGE_MULTIPLIER = 100;

        // The market type comes from the caller, and an unknown symbol returns null without any
        // log entry.
        var symbol = exchange.SymbolStorage[bitgetTicker.Symbol, type];

        if (symbol is null)
        {
            return null;
        }

        // The 24-hour change is multiplied by 100, e.g. 0.0235 becomes 2.35.
        var priceChangePercent24H = bitgetTicker.ChangePercentage24H * PERCENTAGE_MULTIPLIER;

        // Only the last price is scaled to long; quote volume and the best bid and ask are passed
        // as decimals, and the fourth argument is null.
        var ticker = new Ticker(
            symbol,
            symbol.GetLongPrice(bitgetTicker.LastPrice),
            bitgetTicker.QuoteVolume,
            null,
            priceChangePercent24H,
            bitgetTicker.BestBidPrice,
            bitgetTicker.BestAskPrice);

        return ticker;
    }

    public static Ticker? ToTicker(this BitgetFuturesTickerMessage bitgetTicker, IExchange exchange, SymbolType type)
    {
        const int PERCENTAGE_MULTIPLIER = 100;

        var symbol = exchange.SymbolStorage[bitgetTicker.Symbol, type];

        if (symbol is null)
        {
            return null;
        }

        var priceChangePercent24H = bitgetTicker.ChangePercentage24H * PERCENTAGE_MULTIPLIER;

        // Same as the spot ticker, with a mark price added that is scaled when present and left
        // null otherwise.
        var ticker = new Ticker(
            symbol,
            symbol.GetLongPrice(bitgetTicker.LastPrice),
            bitgetTicker.QuoteVolume,
            null,
            priceChangePercent24H,
            bitgetTicker.BestBidPrice,
            bitgetTicker.BestAskPrice,
            MarkPrice: bitgetTicker.MarkPrice.HasValue ? symbol.GetLongPrice(bitgetTicker.MarkPrice.Value) : null);

        return ticker;
    }
}
