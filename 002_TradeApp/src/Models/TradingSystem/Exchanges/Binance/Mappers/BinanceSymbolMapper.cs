/*
 * Converts Binance spot and futures exchange-info responses into the app's Symbol list. Each
 * ToSymbols call first filters which raw symbols to keep, then calls the matching ToSymbol, which
 * maps trading status, builds the Symbol and attaches its exchange filters. It then ORs every
 * supported order type into AllowedOrderTypes. Symbols whose status maps to PostTrading come back
 * as null and are left out of the list.
 */
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using static TradeApp.Models.TradingSystem.Exchanges.Binance.BinanceEnumConverters;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;

internal static class BinanceSymbolMapper
{
    /// <summary>
    /// Keeps only spot symbols that are in TRADING status and allow spot trading. The result may
    /// still shrink further if ToSymbol returns null.
    /// </summary>
    public static List<Symbol> ToSymbols(this BinanceSpotExchangeInfo binanceSymbols, IExchange exchange)
    {
        var symbols = new List<Symbol>();

        foreach (var binanceSymbol in binanceSymbols.Symbols)
        {
            if (binanceSymbol.Status != Binance.Enums.BinanceSymbolStatus.TRADING || !binanceSymbol.IsSpotTradingAllowed)
            {
                continue;
            }

            var symbol = binanceSymbol.ToSymbol(exchange);
            if (symbol != null)
            {
                symbols.Add(symbol);
            }
        }

        return symbols;
    }
    
    /// <summary>
    /// Keeps futures symbols with no contract type or a perpetual or TradFi perpetual contract, and
    /// only those accepting GTC orders. Delivery contracts, including PERPETUAL_DELIVERING, are
    /// skipped here even though ToSymbol could map them.
    /// </summary>
    public static List<Symbol> ToSymbols(this BinanceFuturesExchangeInfo binanceSymbols, IExchange exchange)
    {
        var symbols = new List<Symbol>();

        foreach (var binanceSymbol in binanceSymbols.Symbols)
        {
            if (binanceSymbol.ContractType is not null and not BinanceContractType.PERPETUAL and not BinanceContractType.TRADIFI_PERPETUAL)
            {
                continue;
            }

            if (!binanceSymbol.TimeInForce.Contains(BinanceTimeInForce.GTC))
            {
                continue;
            }

            var symbol = binanceSymbol.ToSymbol(exchange);
            if (symbol != null)
            {
                symbols.Add(symbol);
            }
        }

        return symbols;
    }

    public static Symbol ToSymbol(this BinanceFuturesSymbol binanceSymbol, IExchange exchange)
    {
        // PENDING_TRADING counts as PreTrading, and every delivery stage becomes CloseOnly. Any
        // other status maps to PostTrading, which rejects the symbol.
        TradeStatus tradeStatus = binanceSymbol.Status switch
        {
            BinanceSymbolStatus.TRADING => TradeStatus.Trading,
            BinanceSymbolStatus.PRE_TRADING => TradeStatus.PreTrading,
            BinanceSymbolStatus.PENDING_TRADING => TradeStatus.PreTrading,
            BinanceSymbolStatus.PRE_DELIVERING or BinanceSymbolStatus.DELIVERING or BinanceSymbolStatus.DELIVERED => TradeStatus.CloseOnly,
            _ => TradeStatus.PostTrading
        };

        if(tradeStatus is TradeStatus.PostTrading) 
        {
            return null;
        }
        
        // A missing contract type is treated as perpetual, as are both perpetual variants and
        // PERPETUAL_DELIVERING. Every other contract type becomes Timed.
        var contractType = binanceSymbol.ContractType is null or BinanceContractType.PERPETUAL or BinanceContractType.PERPETUAL_DELIVERING or BinanceContractType.TRADIFI_PERPETUAL ? ContractType.Perpetual : ContractType.Timed;

        var symbol = new Symbol(binanceSymbol.Name, exchange.Type, SymbolType.Future)
        {
            BaseAsset = binanceSymbol.BaseAsset,
            QuoteAsset = binanceSymbol.QuoteAsset,
            ContractType = contractType,
            Status = tradeStatus
        };

        // Without a listing time, long.MaxValue is used as the "not known" value.
        symbol.ListingTime = binanceSymbol.ListingTime?.Ticks ?? long.MaxValue;

        BigFuturesFilterAttaching(binanceSymbol, symbol);

        // The mask starts at Invalid and collects each converted type with OR. Binance types that
        // convert to Invalid add nothing.
        symbol.AllowedOrderTypes = OrderType.Invalid;
        foreach (var orderType in binanceSymbol.OrderTypes)
        {
            var type = ConvertOrderType(orderType);
            if (type != OrderType.Invalid)
            {
                symbol.AllowedOrderTypes |= type;
            }
        }

        return symbol;
    }

    public static Symbol ToSymbol(this BinanceSpotSymbol binanceSymbol, IExchange exchange)
    {
        // Spot info carries no listing time here, so it stays long.MaxValue.
        long listingTime = long.MaxValue;

        // Because listingTime is long.MaxValue, the comparison is never true, so PENDING_TRADING
        // maps to Trading.
        TradeStatus tradeStatus = binanceSymbol.Status switch
        {
            BinanceSymbolStatus.TRADING => TradeStatus.Trading,
            BinanceSymbolStatus.PRE_TRADING => TradeStatus.PreTrading,
            BinanceSymbolStatus.PENDING_TRADING => listingTime < DateTime.UtcNow.Ticks ? TradeStatus.PreTrading : TradeStatus.Trading,
            _ => TradeStatus.PostTrading
        };

        if (tradeStatus is TradeStatus.PostTrading)
        {
            return null;
        }

        var symbol = new Symbol(binanceSymbol.Name, exchange.Type, SymbolType.Spot)
        {
            BaseAsset = binanceSymbol.BaseAsset,
            QuoteAsset = binanceSymbol.QuoteAsset,
            Title = binanceSymbol.BaseAsset + "/" + binanceSymbol.QuoteAsset,
            ListingTime = listingTime,
            Status = tradeStatus
        };
        
        CommonFiltersAttaching(binanceSymbol, symbol);

        symbol.AllowedOrderTypes = OrderType.Invalid;
        foreach (var orderType in binanceSymbol.OrderTypes)
        {
            var type = ConvertOrderType(orderType);
            if (type != OrderType.Invalid)
            {
                symbol.AllowedOrderTypes |= type;
            }
        }

        return symbol;
    }

    /// <summary>
    /// Collects the known spot filters by their FilterType string. A repeated type keeps its last
    /// occurrence, and unknown types are ignored. The filters are then attached in a fixed order,
    /// skipping any that are absent.
    /// </summary>
    private static void CommonFiltersAttaching(BinanceSpotSymbol binanceSymbol, Symbol symbol)
    {
        BinanceFilterModel? priceFilter = null;
        BinanceFilterModel? lotSize = null;
        BinanceFilterModel? marketLotSize = null;
        BinanceFilterModel? percentPrice = null;
        BinanceFilterModel? notional = null;

        foreach (var filter in binanceSymbol.Filters)
        {
            switch (filter.FilterType)
            {
                case "PRICE_FILTER":
                    priceFilter = filter;
                    break;
                case "LOT_SIZE":
                    lotSize = filter;
                    break;
                case "MARKET_LOT_SIZE":
                    marketLotSize = filter;
                    break;
                case "PERCENT_PRICE":
                    percentPrice = filter;
                    break;
                case "NOTIONAL":
                    notional = filter;
                    break;
            }
        }

        priceFilter?.Attach(symbol, BinanceSymbolFilterType.PRICE_FILTER);
        lotSize?.Attach(symbol, BinanceSymbolFilterType.LOT_SIZE);
        marketLotSize?.Attach(symbol, BinanceSymbolFilterType.MARKET_LOT_SIZE);
        percentPrice?.Attach(symbol, BinanceSymbolFilterType.PERCENT_PRICE);
        notional?.Attach(symbol, BinanceSymbolFilterType.NOTIONAL);
    }

    /// <summary>
    /// Works like the spot routine, except that futures use MIN_NOTIONAL where spot uses NOTIONAL.
    /// </summary>
    private static void BigFuturesFilterAttaching(BinanceFuturesSymbol binanceSymbol, Symbol symbol)
    {
        BinanceFilterModel? priceFilter = null;
        BinanceFilterModel? lotSize = null;
        BinanceFilterModel? marketLotSize = null;
        BinanceFilterModel? percentPrice = null;
        BinanceFilterModel? minNotional = null;

        foreach (var filter in binanceSymbol.Filters)
        {
            switch (filter.FilterType)
            {
                case "PRICE_FILTER":
                    priceFilter = filter;
                    break;
                case "LOT_SIZE":
                    lotSize = filter;
                    break;
                case "MARKET_LOT_SIZE":
                    marketLotSize = filter;
                    break;
                case "PERCENT_PRICE":
                    percentPrice = filter;
                    break;
                case "MIN_NOTIONAL":
                    minNotional = filter;
                    break;
            }
        }

        priceFilter?.Attach(symbol, BinanceSymbolFilterType.PRICE_FILTER);
        lotSize?.Attach(symbol, BinanceSymbolFilterType.LOT_SIZE);
        marketLotSize?.Attach(symbol, BinanceSymbolFilterType.MARKET_LOT_SIZE);
        percentPrice?.Attach(symbol, BinanceSymbolFilterType.PERCENT_PRICE);
        minNotional?.Attach(symbol, BinanceSymbolFilterType.MIN_NOTIONAL);
    }
}
