/*
 * Converts BingX spot and futures trade and ticker payloads into the app's Tick and Ticker
 * records. Each trade conversion derives the aggressor side from the buyer-is-maker flag and
 * scales price and quantity into longs through the symbol the caller passes in. The ticker
 * conversions instead look the symbol up in the exchange's symbol storage themselves and return
 * null when it is not registered.
 */
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using Braroro.Shared.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Mappers;

internal static class BingXTradeMapper
{
    public static Tick ToTick(this BingXFuturesTrade bingTrade, Symbol symbol)
    {
        var price = bingTrade.Price;
        var quantity = bingTrade.Quantity;

        // If the buyer was the resting maker, the seller took liquidity, so the trade is recorded
        // as a Sell; otherwise it is recorded as a Buy.
        var orderSide = bingTrade.BuyerIsMaker ? OrderSide.Sell : OrderSide.Buy;

        // Price is scaled directly, while quantity first goes through ApplyContractValue with the
        // symbol's contract value.
        return new Tick(symbol, symbol.GetLongPrice(price), symbol.GetLongQuantity(SymbolUtility.ApplyContractValue(quantity, symbol.ContractValue)), bingTrade.Timestamp, orderSide);
    }
    
    public static Tick ToTick(this BingXSpotTrade bingTrade, Symbol symbol)
    {
        var price = bingTrade.Price;
        var quantity = bingTrade.Quantity;

        var orderSide = bingTrade.BuyerIsMaker ? OrderSide.Sell : OrderSide.Buy;

        return new Tick(symbol, symbol.GetLongPrice(price), symbol.GetLongQuantity(SymbolUtility.ApplyContractValue(quantity, symbol.ContractValue)), bingTrade.Timestamp, orderSide);
    }
    
    public static Tick ToTick(this BingXSpotTradeMessage bingTrade, Symbol symbol)
    {
        var price = bingTrade.Price;
        var quantity = bingTrade.Quantity;

        var orderSide = bingTrade.BuyerIsMaker ? OrderSide.Sell : OrderSide.Buy;

        // Here the quantity is scaled directly, with no contract-value step, and TradeTime
        // supplies the timestamp.
        return new Tick(symbol, symbol.GetLongPrice(price), symbol.GetLongQuantity(quantity), bingTrade.TradeTime, orderSide);
    }
    
    public static Tick ToTick(this BingXFuturesTradeMessage bingxTrade, Symbol symbol)
    {
        var price = bingxTrade.Price;
        var quantity = bingxTrade.Quantity;

        var orderSite = bingxTrade.BuyerIsMaker ? OrderSide.Sell : OrderSide.Buy;

        return new Tick(symbol, symbol.GetLongPrice(price), symbol.GetLongQuantity(SymbolUtility.ApplyContractValue(quantity, symbol.ContractValue)), bingxTrade.TradeTime, orderSite);
    }
    
    public static Ticker? ToTicker(this BingXFuturesTickerMessage bingxTicker, IExchange exchange, SymbolType type)
    {
        // The lookup uses the ticker's symbol name together with the requested type, so the same
        // name can resolve differently for spot and futures; a miss returns null and the ticker is
        // dropped.
        var symbol = exchange.SymbolStorage[bingxTicker.Symbol, type];
        if (symbol == null)
            return null;

        // Only the last price is scaled to a long; turnover, change percent and best bid and ask
        // are passed as received, and TotalTrades is left null.
        return new Ticker(symbol, symbol.GetLongPrice(bingxTicker.LastPrice), Turnover: bingxTicker.Turnover, TotalTrades: null, PriceChangePercent: bingxTicker.PriceChangePercent, BestBid: bingxTicker.BestBid, BestAsk: bingxTicker.BestAsk);
    }
    
    public static Ticker? ToTicker(this BingXSpotTickerMessage bingxTicker, IExchange exchange, SymbolType type)
    {
        var symbol = exchange.SymbolStorage[bingxTicker.Symbol, type];
        if (symbol == null)
            return null;

        return new Ticker(symbol, symbol.GetLongPrice(bingxTicker.LastPrice), Turnover: bingxTicker.Turnover, TotalTrades: null, PriceChangePercent: bingxTicker.PriceChangePercentage, BestBid: bingxTicker.BestBid, BestAsk: bingxTicker.BestAsk);
    }
}
