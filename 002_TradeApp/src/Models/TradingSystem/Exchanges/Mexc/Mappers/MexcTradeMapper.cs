/*
 * Maps MEXC public trades, user trades and tickers into the app's Tick, Trade and Ticker objects.
 * Prices and quantities are converted to the symbol's long form through Symbol helpers. Futures
 * quantities first pass through ApplyContractValue with the symbol's ContractValue. The symbol is
 * either passed in or looked up in the exchange's SymbolStorage by name, and an unknown name
 * yields null.
 */
using Braroro.Shared.Utils;
using Braroro.Enums;
using TradeApp.Core;
using Braroro.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Futures;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Mappers;

internal static class MexcTradeMapper
{
    public static Tick ToTick(this MexcFuturesTradeMessage mexcTrade, Symbol symbol)
    {
        // In the socket message, Side 1 means Sell. The REST futures trade below encodes it the
        // other way round, with 1 meaning Buy.
        var side = mexcTrade.Side == 1 ? OrderSide.Sell : OrderSide.Buy;
        var longPrice = symbol.GetLongPrice(mexcTrade.Price);
        var longQuantity = symbol.GetLongQuantity(mexcTrade.Quantity.ApplyContractValue(symbol.ContractValue));
        var time = DateTimeUtility.ConvertNixDateTime(mexcTrade.Timestamp);
        return new Tick(symbol, longPrice, longQuantity, time, side);
    }
    
    /// <summary>
    /// Side is mapped with Side 1 as Buy, the opposite of the socket message above.
    /// </summary>
    public static Tick ToTick(this MexcFuturesTrade mexcTrade, Symbol symbol)
    {
        var longPrice = symbol.GetLongPrice(mexcTrade.Price);
        var longQuantity = symbol.GetLongQuantity(mexcTrade.Quantity.ApplyContractValue(symbol.ContractValue));
        var time = DateTimeUtility.ConvertNixDateTime(mexcTrade.Timestamp);
        var side = mexcTrade.Side == 1 ? OrderSide.Buy : OrderSide.Sell;
        return new Tick(symbol, longPrice, longQuantity, time, side);
    }
    
    public static Tick ToTick(this MexcSpotTrade mexcTrade, Symbol symbol)
    {
        var longPrice = symbol.GetLongPrice(mexcTrade.Price);
        var longQuantity = symbol.GetLongQuantity(mexcTrade.Quantity);
        var time = DateTimeUtility.ConvertNixDateTime(mexcTrade.Timestamp);
        // When the buyer is the maker, the aggressor sold, so the tick side is Sell.
        var side = mexcTrade.IsBuyerMaker ? OrderSide.Sell : OrderSide.Buy;
        return new Tick(symbol, longPrice, longQuantity, time, side);
    }

    public static Trade? ToTrade(this MexcSpotUserTrade mexcTrade,
        IExchange exchange, SymbolType symbolType)
    {
        // Unlike the ticker lookup, a missing symbol here is logged before null is returned.
        var symbol = exchange.SymbolStorage[mexcTrade.Symbol, symbolType];
        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol,
                [exchange.Type, mexcTrade]);
            return null;
        }
    
        var longPrice = symbol.GetLongPrice(mexcTrade.Price);
        // A fee is deducted from the quantity when the symbol name starts with the fee asset. For
        // example, BTCUSDT with quantity 1 and fee 0.001 BTC gives 0.999.
        var feeAppliedQuantity = mexcTrade.Quantity - (mexcTrade.Symbol.StartsWith(mexcTrade.FeeAsset, StringComparison.OrdinalIgnoreCase)
            ? mexcTrade.Fee
            : decimal.Zero);
        var longQuantity = symbol.GetLongQuantity(feeAppliedQuantity);
        var takerSide = mexcTrade.IsBuyer ? OrderSide.Buy : OrderSide.Sell;
        // A fee charged in the asset the symbol name ends with, such as USDT for BTCUSDT, is
        // recorded as Fee and leaves the quantity unchanged. A fee in any other asset is neither
        // deducted nor recorded.
        var feeQuantity = mexcTrade.Symbol.EndsWith(mexcTrade.FeeAsset, StringComparison.OrdinalIgnoreCase) ? mexcTrade.Fee : decimal.Zero;
    
        return new Trade(
            symbol, longPrice, longQuantity, mexcTrade.Timestamp, takerSide)
        {
            Fee = feeQuantity
        };
    } 
    
    public static Ticker? ToTicker(this MexcFuturesTickerMessage mexcTicker, IExchange exchange, SymbolType type)
    {
        // An unknown symbol returns null without logging.
        var symbol = exchange.SymbolStorage[mexcTicker.Symbol, type];
        if (symbol is null)
            return null;

        return ToTicker(mexcTicker, symbol);
    }
    
    public static Ticker ToTicker(this MexcFuturesTickerMessage mexcTicker, Symbol symbol)
    {
        // The 24h change is multiplied by 100, so 0.035 becomes 3.5. Bid, ask and volume are
        // passed as raw decimals, while last and fair price are converted to long form; a null
        // fair price stays null.
        return new Ticker(
            symbol,
            symbol.GetLongPrice(mexcTicker.LastPrice),
            mexcTicker.QuoteVolume,
            null,
            mexcTicker.ChangePercentage24H * 100,
            mexcTicker.BestBidPrice,
            mexcTicker.BestAskPrice,
            UpdateType.Delta,
            mexcTicker.FairPrice is not null ? symbol.GetLongPrice(mexcTicker.FairPrice.Value) : null);
    }
}
