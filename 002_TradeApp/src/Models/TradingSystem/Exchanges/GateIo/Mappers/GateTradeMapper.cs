/*
 * Extension methods that turn Gate spot and futures REST and socket payloads into the app's Trade,
 * Ticker and Tick objects. The user-trade and ticker conversions resolve the symbol from the
 * exchange's symbol storage and return null when it is unknown, and only the user-trade
 * conversions log that case. The tick conversions receive a symbol that is already resolved.
 * Prices and quantities are converted to the symbol's long representation, and futures quantities
 * are scaled from contracts by the symbol's ContractValue.
 */
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Interfaces;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;

internal static class GateTradeMapper
{
    public static Trade? ToTrade(this GateIoSpotUserTrade gateTrade, IExchange exchange, SymbolType symbolType)
    {
        var symbol = exchange.SymbolStorage[gateTrade.Symbol, symbolType];

        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, gateTrade]);
            return null;
        }

        // For user trades, a raw side value of 0 means Buy and any other value means Sell.
        OrderSide side = (int)gateTrade.Side == 0 ? OrderSide.Buy : OrderSide.Sell;

        // Mimics the logic from the CCXT library to extract fees for each coin separately.
        // https://github.com/ccxt/python/blob/02e93f792c5e79d33804c4fb5ed0e0972aa50809/ccxt/async_support/gate.py#L5877
        var baseFee = gateTrade.Symbol.StartsWith(gateTrade.FeeAsset, StringComparison.OrdinalIgnoreCase) ? gateTrade.Fee : 0;
        var quoteFee = gateTrade.Symbol.EndsWith(gateTrade.FeeAsset, StringComparison.OrdinalIgnoreCase) ? gateTrade.Fee : 0;

        // Example for BTC_USDT at price 50000 and quantity 0.1: a 0.001 BTC fee gives quantity
        // 0.099 and a Fee of 50 in quote terms; a 2 USDT fee leaves quantity 0.1 and a Fee of 2; a
        // fee in a third asset matches neither end of the symbol, so Fee is 0.
        return new Trade(symbol, symbol.GetLongPrice(gateTrade.Price), symbol.GetLongQuantity(gateTrade.Quantity - baseFee), gateTrade.CreateTime, side)
        {
            Fee = baseFee * gateTrade.Price + quoteFee
        };
    }

    public static Trade? ToTrade(this GateIoFuturesUserTradeMessage gateTrade, IExchange exchange) => ToTradeInternal(exchange, gateTrade);
    public static Trade? ToTrade(this GateIoFuturesUserTrade gateTrade, IExchange exchange) => ToTradeInternal(exchange, gateTrade);

    public static Trade? ToTrade(this GateIoSpotUserTradeMessage gateTrade, IExchange exchange, SymbolType symbolType)
    {
        var symbol = exchange.SymbolStorage[gateTrade.Symbol, symbolType];

        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, gateTrade]);
            return null;
        }

        OrderSide side = (int)gateTrade.Side == 0 ? OrderSide.Buy : OrderSide.Sell;

        decimal baseFee, quoteFee;

        // For spot messages, the fee currency is inferred from the side, base for buys and quote
        // for sells, rather than read from the message; for non-spot trades the whole fee is
        // treated as quote.
        if (symbolType == SymbolType.Spot)
        {
            // Mimics the logic from the CCXT library to extract fees for each coin separately.
            // https://github.com/ccxt/python/blob/02e93f792c5e79d33804c4fb5ed0e0972aa50809/ccxt/async_support/gate.py#L5877
            var feeCurrency = side == OrderSide.Buy ? symbol.BaseAsset : symbol.QuoteAsset;
            baseFee = gateTrade.Symbol.StartsWith(feeCurrency, StringComparison.OrdinalIgnoreCase) ? gateTrade.Fee : 0;
            quoteFee = gateTrade.Symbol.EndsWith(feeCurrency, StringComparison.OrdinalIgnoreCase) ? gateTrade.Fee : 0;
        }
        else
        {
            baseFee = 0;
            quoteFee = gateTrade.Fee;
        }

        // Price is forced non-null, so a message without a price throws here.
        return new Trade(symbol, symbol.GetLongPrice(gateTrade.Price!.Value), symbol.GetLongQuantity(gateTrade.Quantity - baseFee), gateTrade.CreateTime, side)
        {
            Fee = baseFee * gateTrade.Price!.Value + quoteFee
        };
    }

    public static Ticker? ToTicker(this GateIoFuturesTickerMessage gateTicker, IExchange exchange, SymbolType type)
    {
        var symbol = exchange.SymbolStorage[gateTicker.Contract, type];

        if (symbol is null)
        {
            return null;
        }

        // Futures tickers carry no best bid or ask, and the mark price is converted only when it
        // is present. Both ticker kinds are tagged as snapshots.
        return new Ticker(symbol, LastPrice: symbol.GetLongPrice(gateTicker.LastPrice), Turnover: gateTicker.QuoteVolume,
            TotalTrades: null, PriceChangePercent: gateTicker.ChangePercentage24h, BestBid: null, BestAsk: null,
            UpdateType: UpdateType.Snapshot, MarkPrice: gateTicker.MarkPrice is null ? null : symbol.GetLongPrice(gateTicker.MarkPrice.Value));
    }

    public static Ticker? ToTicker(this GateIoSpotTickerMessage gateTicker, IExchange exchange, SymbolType type)
    {
        var symbol = exchange.SymbolStorage[gateTicker.Symbol, type];

        if (symbol is null)
        {
            return null;
        }

        // Spot tickers pass best bid and best ask through without conversion and never set a mark
        // price.
        return new Ticker(symbol, LastPrice: symbol.GetLongPrice(gateTicker.LastPrice), Turnover: gateTicker.QuoteVolume,
            TotalTrades: null, PriceChangePercent: gateTicker.ChangePercentage24h,
            BestBid: gateTicker.BestBidPrice, BestAsk: gateTicker.BestAskPrice,
            UpdateType: UpdateType.Snapshot, MarkPrice: null);
    }

    public static Tick ToTick(this GateIoFuturesTrade gateTicker, Symbol symbol)
    {
        // For public futures trades, a positive size maps to Sell, and the size is made unsigned
        // before scaling; for example, -3 contracts with a ContractValue of 0.0001 gives a Buy of
        // 0.0003. ContractValue must be set, or the forced access throws.
        var tradeSide = gateTicker.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy;
        var quantity = Math.Abs(gateTicker.Quantity) * symbol.ContractValue!.Value;
        return new Tick(symbol, symbol.GetLongPrice(gateTicker.Price), symbol.GetLongQuantity(quantity), gateTicker.CreateTime, tradeSide);
    }

    public static Tick ToTick(this GateIoSpotTrade gateTrade, Symbol symbol)
    {
        // For public spot trades, a raw side of 0 maps to Sell, the reverse of the user-trade
        // mapping above.
        var side = (int)gateTrade.Side == 0 ? OrderSide.Sell : OrderSide.Buy;
        return new Tick(symbol, symbol.GetLongPrice(gateTrade.Price), symbol.GetLongQuantity(gateTrade.Quantity), gateTrade.CreateTime, side);
    }

    public static Tick ToTick(this GateIoSpotTradeMessage gateTrade, Symbol symbol)
    {
        var side = (int)gateTrade.Side == 0 ? OrderSide.Sell : OrderSide.Buy;
        return new Tick(symbol, symbol.GetLongPrice(gateTrade.Price), symbol.GetLongQuantity(gateTrade.Quantity), gateTrade.CreateTime, side);
    }

    public static Tick ToTick(this GateIoFuturesTradeMessage gateTrade, Symbol symbol)
    {
        var tradeSide = gateTrade.Quantity > 0 ? OrderSide.Sell : OrderSide.Buy;
        var quantity = Math.Abs(gateTrade.Quantity) * symbol.ContractValue!.Value;
        return new Tick(symbol, symbol.GetLongPrice(gateTrade.Price), symbol.GetLongQuantity(quantity), gateTrade.CreateTime, tradeSide);
    }

    /// <summary>
    /// Shared by both futures user-trade types through their common interface; the contract is
    /// always looked up as a Future symbol.
    /// </summary>
    private static Trade? ToTradeInternal(IExchange exchange, IGateIoFuturesUserTrade gateTrade)
    {
        var symbol = exchange.SymbolStorage[gateTrade.Contract, SymbolType.Future];

        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, gateTrade]);
            return null;
        }

        // Here a positive size means Buy, and the fee is cast to decimal and used as it is, with
        // no base/quote split.
        var tradeSide = gateTrade.Quantity > 0 ? OrderSide.Buy : OrderSide.Sell;
        var quantity = Math.Abs(gateTrade.Quantity) * symbol.ContractValue!.Value;
        return new Trade(symbol, symbol.GetLongPrice(gateTrade.Price), symbol.GetLongQuantity(quantity), gateTrade.CreateTime, tradeSide)
        {
            Fee = (decimal)gateTrade.Fee
        };
    }
}
