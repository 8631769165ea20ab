/*
 * Converts Kucoin trade, tick and ticker payloads into the app's Trade, Tick and Ticker objects
 * through extension methods. The user-trade and ticker mappers resolve the Symbol from the
 * exchange's SymbolStorage by name and type, and return null when it is missing. The tick mappers
 * receive the Symbol from the caller. Prices and quantities go through the symbol's GetLongPrice
 * and GetLongQuantity, and futures quantities first pass through ApplyContractValue with the
 * symbol's ContractValue.
 */
using Braroro.Shared.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Models.Notification;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;

internal static class KucoinTradeMapper
{
    public static Trade ToTrade(this KucoinSpotUserTrade kucoinTrade, IExchange exchange)
    {
        // A missing symbol is logged with the exchange type and the raw trade, and null is
        // returned, so callers receive null rather than a Trade.
        var symbol = exchange.SymbolStorage[kucoinTrade.Symbol, SymbolType.Spot];
        
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, kucoinTrade]);
            return null;
        }

        // Any side other than buy becomes Sell.
        var newOrderSide = kucoinTrade.Side == KucoinOrderSide.buy ? OrderSide.Buy : OrderSide.Sell;

        // The fee is copied without conversion.
        return new Trade(symbol,
            symbol.GetLongPrice(kucoinTrade.Price),
            symbol.GetLongQuantity(kucoinTrade.TradeQuantity),
            kucoinTrade.DateTime,
            newOrderSide)
        {
            Fee = kucoinTrade.Fee
        };
    }
    public static Trade ToTrade(this KucoinFuturesUserTrade kucoinTrade, IExchange exchange)
    {
        var symbol = exchange.SymbolStorage[kucoinTrade.Symbol, SymbolType.Future];
        
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, kucoinTrade]);
            return null;
        }

        var newOrderSide = kucoinTrade.Side == KucoinOrderSide.buy ? OrderSide.Buy : OrderSide.Sell;

        // ContractQuantity is cast to decimal before ApplyContractValue, then converted with
        // GetLongQuantity.
        return new Trade(symbol,
            symbol.GetLongPrice(kucoinTrade.Price),
            symbol.GetLongQuantity(((decimal)kucoinTrade.ContractQuantity).ApplyContractValue(symbol.ContractValue)),
            kucoinTrade.DateTime,
            newOrderSide)
        {
            Fee = kucoinTrade.Fee
        };
    }
    /// <summary>
    /// Socket message types compare Side with KucoinOrderSide.buy directly; the REST-shaped
    /// overloads use ConvertOrderSide instead.
    /// </summary>
    public static Tick ToTick(this KucoinSpotTradeMessage kucoinTrade, Symbol symbol)
    {
        return new Tick(symbol,
            symbol.GetLongPrice(kucoinTrade.Price),
            symbol.GetLongQuantity(kucoinTrade.Quantity),
            kucoinTrade.Timestamp,
            kucoinTrade.Side == KucoinOrderSide.buy ? OrderSide.Buy : OrderSide.Sell
        );
    }
    public static Tick ToTick(this KucoinSpotTrade kucoinTrade, Symbol symbol)
    {
        return new Tick(symbol,
            symbol.GetLongPrice(kucoinTrade.Price),
            symbol.GetLongQuantity(kucoinTrade.Quantity),
            kucoinTrade.Timestamp,
            kucoinTrade.Side.ConvertOrderSide()
        );
    }
    /// <summary>
    /// Quantity is scaled with the symbol's ContractValue before conversion, as in the futures user
    /// trade.
    /// </summary>
    public static Tick ToTick(this KucoinFuturesTradeMessage kucoinTrade, Symbol symbol)
    {
        return new Tick(symbol,
            symbol.GetLongPrice(kucoinTrade.Price),
            symbol.GetLongQuantity(kucoinTrade.Quantity.ApplyContractValue(symbol.ContractValue)),
            kucoinTrade.Timestamp,
            kucoinTrade.Side == KucoinOrderSide.buy ? OrderSide.Buy : OrderSide.Sell
        );
    }
    public static Tick ToTick(this KucoinFuturesTrade kucoinTrade, Symbol symbol)
    {
        return new Tick(symbol,
            symbol.GetLongPrice(kucoinTrade.Price),
            symbol.GetLongQuantity(kucoinTrade.Quantity.ApplyContractValue(symbol.ContractValue)),
            kucoinTrade.Timestamp,
            kucoinTrade.Side.ConvertOrderSide()
        );
    }

    public static Ticker? ToTicker(this KucoinSpotSymbolSnapshotMessage kucoinTicker, IExchange exchange, SymbolType type)
    {
        const decimal percentModifier = 100;
        // A snapshot without Data, or with an unknown symbol, yields null without logging, unlike
        // ToTrade.
        if (kucoinTicker.Data == null)
            return null;
        
        var symbol = exchange.SymbolStorage[kucoinTicker.Data.Symbol, type];

        if (symbol == null)
            return null;
        
        // ChangeRate is scaled by percentModifier, so 0.025 becomes 2.5. A null MarketChange24h
        // leaves both Turnover and PriceChangePercent null. Best bid and ask are passed as raw
        // decimals, not through GetLongPrice.
        return new Ticker(
            Symbol: symbol,
            LastPrice: symbol.GetLongPrice(kucoinTicker.Data.LastPrice),
            Turnover: kucoinTicker.Data.MarketChange24h?.VolumeValue,
            TotalTrades: null,
            PriceChangePercent: kucoinTicker.Data.MarketChange24h?.ChangeRate * percentModifier,
            BestBid: kucoinTicker.Data.BestBidPrice,
            BestAsk: kucoinTicker.Data.BestAskPrice,
            UpdateType: UpdateType.Snapshot,
            MarkPrice: null
            );
    }

    public static Ticker? ToTicker(this KucoinFuturesSymbolSnapshotMessage kucoinTicker, IExchange exchange, SymbolType type)
    {
        var symbol = exchange.SymbolStorage[kucoinTicker.Symbol, type];

        if (symbol == null)
            return null;

        // The percent change is derived from Price24: LastPrice 110 and Price24 100 give (110 /
        // 100 - 1) * 100 = 10. A Price24 of zero or below gives null, and best bid and ask are
        // left null.
        return new Ticker(
            Symbol: symbol,
            LastPrice: symbol.GetLongPrice(kucoinTicker.LastPrice),
            Turnover: kucoinTicker.Turnover,
            TotalTrades: null,
            PriceChangePercent: kucoinTicker.Price24 > 0 ? 
                    ((kucoinTicker.LastPrice / kucoinTicker.Price24) - 1) * 100 
                    : null,
            BestBid: null,
            BestAsk: null,
            UpdateType: UpdateType.Snapshot,
            MarkPrice: null
        );
    }
}
