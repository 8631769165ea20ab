using static TradeApp.Core.ProgramCore;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Mappers;

/// <summary>
/// Provides extension methods for mapping Kucoin symbol entities
/// into internal <see cref="Symbol"/> objects.
/// </summary>
internal static class KucoinSymbolMapper
{
    /// <summary>
    /// Converts a Kucoin spot symbol instance into a unified internal <see cref="Symbol"/> representation.
    /// </summary>
    /// <param name="kucoinSymbol">The Kucoin spot symbol to convert.</param>
    /// <param name="exchange">The associated exchange instance providing contextual information.</param>
    /// <returns>A <see cref="Symbol"/> instance representing the Kucoin spot symbol.</returns>
    public static Symbol? ToSymbol(this KucoinSymbol kucoinSymbol, IExchange exchange)
    {
        // A call auction counts as pre-trading; a disabled symbol is pre-trading before its start
        // time and on break after it.
        TradeStatus status = kucoinSymbol.IsCallAuction
            ? TradeStatus.PreTrading
            : kucoinSymbol.EnableTrading
                ? TradeStatus.Trading
                : kucoinSymbol.TradingStartTime > DateTime.UtcNow
                    ? TradeStatus.PreTrading
                    : TradeStatus.Break;
        // The status here is never PostTrading, so this check does not drop spot symbols.
        if (status == TradeStatus.PostTrading)
            return null;

        // Spot symbols have no contract value; step and tick sizes come straight from the base and
        // price increments.
        Symbol symbol = new(kucoinSymbol.Symbol, exchange.Type, SymbolType.Spot)
        {
            BaseAsset = kucoinSymbol.BaseAsset,
            QuoteAsset = kucoinSymbol.QuoteAsset,
            Title = kucoinSymbol.BaseAsset + "/" + kucoinSymbol.QuoteAsset,
            StepSize = kucoinSymbol.BaseIncrement,
            TickSize = kucoinSymbol.PriceIncrement,
            MinQuantity = kucoinSymbol.BaseMinQuantity,
            MaxQuantity = kucoinSymbol.BaseMaxQuantity,
            Status = status,
            ListingTime = kucoinSymbol.TradingStartTime?.Ticks ?? long.MaxValue,
        };

        // Display settings
        symbol.AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask;

        return symbol;
    }
    /// <summary>
    /// Converts a Kucoin futures contract instance into a unified internal <see cref="Symbol"/> representation.
    /// </summary>
    /// <param name="kucoinSymbol">The Kucoin futures contract to convert.</param>
    /// <param name="exchange">The associated exchange instance providing contextual information.</param>
    /// <returns>A <see cref="Symbol"/> instance representing the Kucoin futures contract.</returns>
    public static Symbol? ToSymbol(this KucoinContract kucoinSymbol, IExchange exchange)
    {
        // Inverse contracts are skipped and never become symbols.
        if (kucoinSymbol.IsInverse)
            return null;

        // Any contract status other than Init or Open is treated as PostTrading and dropped.
        TradeStatus status = kucoinSymbol.Status switch
        {
            KucoinContractStatus.Init => TradeStatus.PreTrading,
            KucoinContractStatus.Open => TradeStatus.Trading,
            _ => TradeStatus.PostTrading
        };
        if (status == TradeStatus.PostTrading)
            return null;

        // Step size and quantity limits are converted from contracts to base units by Multiplier,
        // e.g. lot size 1 with multiplier 0.001 gives step 0.001.
        Symbol symbol = new(kucoinSymbol.Symbol, exchange.Type, SymbolType.Future)
        {
            BaseAsset = kucoinSymbol.BaseAsset,
            QuoteAsset = kucoinSymbol.QuoteAsset,
            Title = kucoinSymbol.BaseAsset + kucoinSymbol.QuoteAsset,
            StepSize = kucoinSymbol.LotSize * kucoinSymbol.Multiplier,
            TickSize = kucoinSymbol.TickSize,
            ContractValue = kucoinSymbol.Multiplier,
            MinQuantity = kucoinSymbol.LotSize * kucoinSymbol.Multiplier,
            MaxQuantity = kucoinSymbol.MaxOrderQuantity * kucoinSymbol.Multiplier,
            ContractType = kucoinSymbol.ExpireDate == null ? ContractType.Perpetual : ContractType.Timed,
            Status = status,
            ListingTime = kucoinSymbol.FirstOpenDate?.Ticks ?? long.MaxValue,
            FundingInterval = kucoinSymbol.FundingInterval ?? 28800000L, // 8h by default
            KCoef = kucoinSymbol.KCoef == null ? 1 : kucoinSymbol.KCoef.Value,
        };
        
        // Display settings
        symbol.AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask;

        return symbol;
    }
}
