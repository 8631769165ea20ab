/*
 * Converts Bybit spot and futures instrument descriptions into the app's Symbol objects, and
 * returns null when Bybit reports an instrument as Closed so callers can skip it. Each overload
 * first maps the Bybit status to a TradeStatus. It then builds the Symbol with its identity fields
 * and the default order-type mask. Finally it copies lot and price limits, and leverage limits for
 * futures, only when the matching filter is present.
 */
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;

internal static class BybitSymbolMapper
{
    public static Symbol? ToSymbol(this BybitSpotSymbol bybitSymbol, IExchange exchange)
    {
        // Spot PreLaunch counts as Trading, the same as Trading, and any status other than these
        // and Closed becomes PreTrading.
        var status = bybitSymbol.Status switch
        {
            BybitSymbolStatus.PreLaunch => TradeStatus.Trading,
            BybitSymbolStatus.Trading => TradeStatus.Trading,
            BybitSymbolStatus.Closed => TradeStatus.PostTrading,
            _ => TradeStatus.PreTrading
        };

        if (status == TradeStatus.PostTrading)
            return null;

        var symbol = new Symbol(bybitSymbol.Name, exchange.Type, SymbolType.Spot)
        {
            BaseAsset = bybitSymbol.BaseAsset,
            QuoteAsset = bybitSymbol.QuoteAsset,
            Title = bybitSymbol.BaseAsset + "/" + bybitSymbol.QuoteAsset,
            Status = status,
            AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask
        };

        // Spot data gives no listing time here, so long.MaxValue is stored.
        symbol.ListingTime = long.MaxValue;

        if (bybitSymbol.LotSizeFilter != null)
        {
            // The spot step size comes from BasePrecision, while futures use QuantityStep.
            symbol.StepSize = bybitSymbol.LotSizeFilter.BasePrecision;
            symbol.MinQuantity = bybitSymbol.LotSizeFilter.MinOrderQuantity;
            symbol.MaxQuantity = bybitSymbol.LotSizeFilter.MaxOrderQuantity;
        }

        if (bybitSymbol.PriceFilter != null)
        {
            symbol.TickSize = bybitSymbol.PriceFilter.TickSize;
        }

        return symbol;

    }

    public static Symbol? ToSymbol(this BybitFuturesSymbol bybitSymbol, IExchange exchange)
    {
        // A pre-launch future counts as Trading only once its prelisting auction has reached
        // Finished or ContinuousTrading; with no prelisting info or an earlier phase it stays
        // PreTrading.
        var status = bybitSymbol.Status switch
        {
            BybitSymbolStatus.PreLaunch => bybitSymbol.PrelistingInfo is 
            {
                CurrentPhase: BybitAuctionPhase.Finished or BybitAuctionPhase.ContinuousTrading 
            } ? TradeStatus.Trading : TradeStatus.PreTrading,

            BybitSymbolStatus.Trading => TradeStatus.Trading,
            BybitSymbolStatus.Closed => TradeStatus.PostTrading,
            _ => TradeStatus.PreTrading
        };

        if (status == TradeStatus.PostTrading)
            return null;

        // A delivery time makes the contract Timed, except for UXLINKUSDT, which is always treated
        // as Perpetual.
        var contractType = bybitSymbol.DeliveryTime.HasValue
                           && !string.Equals(bybitSymbol.Name, "UXLINKUSDT", StringComparison.Ordinal)
            ? ContractType.Timed
            : ContractType.Perpetual;

        var symbol = new Symbol(bybitSymbol.Name, exchange.Type, SymbolType.Future)
        {
            BaseAsset = bybitSymbol.BaseAsset,
            QuoteAsset = bybitSymbol.QuoteAsset,
            ContractType = contractType,
            Status = status,
            AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask
        };

        if (bybitSymbol.ListingTime.HasValue)
        {
            symbol.ListingTime = bybitSymbol.ListingTime.Value.Ticks;
        }
        else
        {
            // Without a listing time, the start of the first prelisting phase that is Finished or
            // ContinuousTrading is used; if there is no prelisting info, no such phase or no start
            // time, long.MaxValue is stored.
            symbol.ListingTime = bybitSymbol.PrelistingInfo?
                                     .Phases.FirstOrDefault(x => x.Phase is BybitAuctionPhase.Finished or BybitAuctionPhase.ContinuousTrading)?.StartTime?.Ticks
                                 ?? long.MaxValue;
        }

        if (bybitSymbol.PriceFilter != null)
        {
            symbol.TickSize = bybitSymbol.PriceFilter.TickSize;
            // Price limits are stored as long values converted through the symbol, while TickSize
            // is kept as given.
            symbol.MaxPrice = symbol.GetLongPrice(bybitSymbol.PriceFilter.MaxPrice);
            symbol.MinPrice = symbol.GetLongPrice(bybitSymbol.PriceFilter.MinPrice);
        }

        if (bybitSymbol.LotSizeFilter != null)
        {
            symbol.StepSize = bybitSymbol.LotSizeFilter.QuantityStep;
            symbol.MaxQuantity = bybitSymbol.LotSizeFilter.MaxOrderQuantity;
            symbol.MinQuantity = bybitSymbol.LotSizeFilter.MinOrderQuantity;
            // MinNotional goes through GetLongPrice, the same conversion used for prices.
            symbol.MinNotional = symbol.GetLongPrice(bybitSymbol.LotSizeFilter.MinNotional);
        }

        if (bybitSymbol.LeverageFilter != null)
        {
            symbol.MinLeverage = bybitSymbol.LeverageFilter.MinLeverage;
            symbol.MaxLeverage = bybitSymbol.LeverageFilter.MaxLeverage;
            symbol.LeverageStep = bybitSymbol.LeverageFilter.LeverageStep;
        }

        return symbol;
    }
}
