/*
 * Converts MEXC futures contracts and spot symbols into the app's Symbol, returning null when the
 * exchange status number is not a defined enum value or the market is past trading. Hidden futures
 * contracts are also dropped. Futures step size is scaled by the contract size, while spot step
 * and tick sizes are derived from decimal precision counts. Both paths set AllowedOrderTypes to
 * the default mask from SymbolsManager.
 */
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Enums;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Futures;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Mappers;

internal static class MexcSymbolMapper
{
    /// <summary>
    /// A status outside MexcContractStatus gives null. Completed and Offline become PostTrading and
    /// are dropped, while Delivering and Paused are kept as PreTrading.
    /// </summary>
    public static Symbol? ToSymbol(this MexcContract mexcSymbol, IExchange exchange)
    {
        if (!Enum.IsDefined(typeof(MexcContractStatus), mexcSymbol.Status))
            return null;
        var exchangeSymbolStatus = (MexcContractStatus)mexcSymbol.Status;

        var status = exchangeSymbolStatus switch
        {
            MexcContractStatus.Completed or MexcContractStatus.Offline => TradeStatus.PostTrading,
            MexcContractStatus.Delivering or MexcContractStatus.Paused => TradeStatus.PreTrading,
            _ => TradeStatus.Trading
        };
        
        if (status == TradeStatus.PostTrading || mexcSymbol.IsHidden)
            return null;
            
        // StepSize is expressed in base units; for example, VolumeStep 1 and ContractSize 0.001
        // give 0.001. An OpeningTime that is null or 0 becomes long.MaxValue. Futures symbols are
        // always marked browser-only.
        return new Symbol(mexcSymbol.Symbol, exchange.Type, SymbolType.Future)
        {
            BaseAsset = mexcSymbol.BaseAsset,
            QuoteAsset = mexcSymbol.QuoteAsset,
            Title = mexcSymbol.BaseAsset + mexcSymbol.QuoteAsset,
            StepSize = mexcSymbol.VolumeStep * mexcSymbol.ContractSize,
            TickSize = mexcSymbol.PriceStep,
            ContractValue = mexcSymbol.ContractSize,
            Status = status,
            MinQuantity = mexcSymbol.MinQuantity,
            MaxQuantity = mexcSymbol.MaxQuantity,
            ListingTime = mexcSymbol.OpeningTime == null || mexcSymbol.OpeningTime == 0
                ? long.MaxValue
                : mexcSymbol.OpeningTime.Value,
            IsBrowserOnly = true,
            AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask
        };
    }

    public static Symbol? ToSymbol(this REST.Spot.MexcSymbol mexcSymbol,
        IExchange exchange)
    {
        // Unlike futures, Paused is treated as PostTrading here, so a paused spot symbol is
        // dropped rather than kept.
        if (!Enum.IsDefined(typeof(MexcSymbolStatus), mexcSymbol.Status))
            return null;
        var exchangeSymbolStatus = (MexcSymbolStatus)mexcSymbol.Status;
    
        var status = exchangeSymbolStatus switch
        {
            MexcSymbolStatus.Paused or MexcSymbolStatus.Offline => TradeStatus.PostTrading,
            _ => TradeStatus.Trading
        };
        
        if (status == TradeStatus.PostTrading)
            return null;
    
        // Precision counts become step values; for example, precision 3 gives 1 / 1000 = 0.001.
        var stepAsset = 1m / NumericUtility.Pow10Decimal(mexcSymbol.BaseAssetPrecision);
        var stepQuote = 1m / NumericUtility.Pow10Decimal(mexcSymbol.QuoteAssetPrecision);
        
        // The spot title uses a slash between the assets, whereas the futures title joins them
        // directly. A symbol is browser-only when spot trading is not allowed.
        return new Symbol(mexcSymbol.Name, exchange.Type, SymbolType.Spot)
        {
            BaseAsset = mexcSymbol.BaseAsset,
            QuoteAsset = mexcSymbol.QuoteAsset,
            Title = mexcSymbol.BaseAsset + "/" + mexcSymbol.QuoteAsset,
            StepSize = stepAsset,
            TickSize = stepQuote,
            Status = status,
            ListingTime = long.MaxValue, // Mexc не предоставляет такой информации;
            IsBrowserOnly = !mexcSymbol.IsSpotTradingAllowed,
            AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask
        };
    }
}
