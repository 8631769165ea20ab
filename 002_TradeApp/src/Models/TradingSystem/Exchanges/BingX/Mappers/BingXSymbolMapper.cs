/*
 * Builds the app's Symbol objects from BingX spot symbol and futures contract definitions. It
 * returns null for any instrument whose status the code does not accept, so callers can skip that
 * instrument. Spot names are split on '-' into base and quote assets, while futures take their
 * assets directly and derive tick and step sizes from decimal precisions. Both use long.MaxValue
 * as the listing time when none is given, and both grant the default allowed order types mask.
 */
#nullable enable
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Mappers;

internal static class BingXSymbolMapper
{
    public static Symbol? ToSymbol(this BingXSymbol bingxSymbol, IExchange exchange)
    {
        string baseAsset;
        string quoteAsset;

        // Only statuses 1 and 5 are kept; below, 5 maps to CloseOnly and 1 to Trading.
        if (bingxSymbol.Status is not (1 or 5))
            return null;

        // The name must split into exactly two non-empty parts. A name with no dash or with extra
        // dashes gives null, and because empty entries are removed, a trailing dash such as "ABC-"
        // leaves one part and is also rejected.
        var split = bingxSymbol.Symbol.Split('-', StringSplitOptions.RemoveEmptyEntries);

        if (split.Length == 2)
        {
            baseAsset = split[0];
            quoteAsset = split[1];
        }
        else
            return null;
        
        return new Symbol(bingxSymbol.Symbol, exchange.Type, SymbolType.Spot)
        {
            BaseAsset = baseAsset,
            QuoteAsset = quoteAsset,
            Title = $"{baseAsset}/{quoteAsset}",
            StepSize = bingxSymbol.StepSize,
            TickSize = bingxSymbol.TickSize,
            Status = bingxSymbol.Status == 5 ? TradeStatus.CloseOnly : TradeStatus.Trading,
            ListingTime = bingxSymbol.TimeOnline?.Ticks ?? long.MaxValue,
            AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask
        };
    }
    
    public static Symbol? ToSymbol(this BingXContract bingxSymbol, IExchange exchange)
    {
        // Statuses 25, 1 and 5 map to CloseOnly, Trading and PreTrading; anything else yields null
        // and the contract is skipped.
        TradeStatus? tradeStatus = bingxSymbol.Status switch
        {
            25 => TradeStatus.CloseOnly,
            1  => TradeStatus.Trading,
            5  => TradeStatus.PreTrading,
            _  => null
        };

        if (tradeStatus == null)
            return null;
        else
        {
            // Sizes come from precisions: QuantityPrecision 3 with ContractSize 1 gives StepSize
            // 1/1000 × 1 = 0.001, and PricePrecision 2 gives TickSize 0.01. Contract size is
            // folded into StepSize, so ContractValue stays 1.
            return new Symbol(bingxSymbol.Symbol, exchange.Type, SymbolType.Future)
            {
                BaseAsset = bingxSymbol.Asset,
                QuoteAsset = bingxSymbol.Currency,
                Title = $"{bingxSymbol.Asset}{bingxSymbol.Currency}",
                StepSize = 1m / NumericUtility.Pow10Decimal(bingxSymbol.QuantityPrecision) * bingxSymbol.ContractSize,
                TickSize = 1m / NumericUtility.Pow10Decimal(bingxSymbol.PricePrecision),
                ContractType = ContractType.Perpetual,
                Status = tradeStatus.Value,
                ContractValue = 1m,
                ListingTime = bingxSymbol.LaunchTime?.Ticks ?? long.MaxValue,
                AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask
            };
        }
    }
}
