/*
 * Builds the app's Symbol list from a Binance Alpha spot exchange-info response. Each raw symbol
 * is mapped by ToSymbol, and symbols that are not trading or about to trade are dropped. Base
 * assets are renamed through a caller-supplied token map. The price, lot-size and market lot-size
 * filters are then attached to the new Symbol.
 */
using System.Collections.Generic;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Enums;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

using BinanceFilterModel = TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.BinanceAlphaFilterModel;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Mappers;

internal static class BinanceAlphaSymbolMapper
{
    public static List<Symbol> ToSymbols(this BinanceAlphaSpotExchangeInfo binanceSymbols,
        IExchange exchange, 
        Dictionary<string, string> tokens)
    {
        List<Symbol> result = new();

        foreach (BinanceAlphaSpotSymbol symbol in binanceSymbols.Symbols)
        {
            // ToSymbol returns null for post-trading symbols, and those are skipped, so the result
            // may be shorter than the input.
            Symbol? exchangeSymbol = symbol.ToSymbol(exchange, tokens);

            if (exchangeSymbol != null)
            {
                result.Add(exchangeSymbol);
            }
        }

        return result;
    }

    public static Symbol? ToSymbol(this BinanceAlphaSpotSymbol binanceSymbol,
        IExchange exchange, 
        Dictionary<string, string> tokens)
    {
        // Only the three listed status strings count as tradable; PENDING_TRADING is folded into
        // PreTrading. Any other string, including an unknown one, becomes PostTrading and causes
        // the symbol to be dropped below.
        TradeStatus status = binanceSymbol.Status switch
        {
            "TRADING" => TradeStatus.Trading,
            "PRE_TRADING" => TradeStatus.PreTrading,
            "PENDING_TRADING" => TradeStatus.PreTrading,
            _ => TradeStatus.PostTrading,
        };

        if (status == TradeStatus.PostTrading)
        {
            return null;
        }

        // If the raw base asset is a key in tokens, its mapped value replaces it in both Title and
        // BaseAsset. For example, tokens["X1"] = "ABC" with quote "USDT" gives the title
        // "ABC/USDT". An unmapped asset keeps its raw name.
        if (!tokens.TryGetValue(binanceSymbol.BaseAsset, out string? baseAsset))
        {
            baseAsset = binanceSymbol.BaseAsset;
        }

        Symbol symbol = new(binanceSymbol.Name, exchange.Type, SymbolType.Spot)
        {
            Title = baseAsset + '/' + binanceSymbol.QuoteAsset,
            BaseAsset = baseAsset ?? binanceSymbol.BaseAsset,
            QuoteAsset = binanceSymbol.QuoteAsset,
            Status = status,
            ListingTime = long.MaxValue
        };

        AttachFilters(binanceSymbol, symbol);

        return symbol;
    }

    /// <summary>
    /// Only the three filter types named below are used; others are ignored. If a type appears more
    /// than once, the last occurrence wins. A missing filter is simply not attached, and the rest
    /// are applied in price, lot-size, market-lot order.
    /// </summary>
    private static void AttachFilters(BinanceAlphaSpotSymbol source, Symbol target)
    {
        BinanceFilterModel? priceFilter = null;
        BinanceFilterModel? lotSizeFilter = null;
        BinanceFilterModel? marketLotFilter = null;

        foreach (BinanceFilterModel filter in source.Filters)
        {
            switch (filter.FilterType)
            {
                case "PRICE_FILTER":
                    priceFilter = filter;
                    break;
                case "LOT_SIZE":
                    lotSizeFilter = filter;
                    break;
                case "MARKET_LOT_SIZE":
                    marketLotFilter = filter;
                    break;
            }
        }

        priceFilter?.Attach(target, BinanceAlphaSymbolFilterType.PRICE_FILTER);
        lotSizeFilter?.Attach(target, BinanceAlphaSymbolFilterType.LOT_SIZE);
        marketLotFilter?.Attach(target, BinanceAlphaSymbolFilterType.MARKET_LOT_SIZE);
    }
}
