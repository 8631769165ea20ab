/*
 * Builds Symbol definitions from Gate.io futures contracts and spot pairs. It returns null for
 * entries that are not kept: futures names that do not split into exactly two parts, and any
 * market whose status resolves to PostTrading. Futures limits are given in contracts and are
 * multiplied by the contract value. Spot step and tick sizes are derived from decimal precision
 * counts.
 */
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;

internal static class GateSymbolMapper
{
    public static Symbol ToSymbol(this GateIoFuturesContract gateSymbol, IExchange exchange)
    {
        // Splitting on NameSeparator with empty entries removed must leave exactly the base and
        // quote parts.
        string[] splittedName = gateSymbol.Name.Split(GateIoFuturesContract.NameSeparator,
            StringSplitOptions.RemoveEmptyEntries);
        if (splittedName.Length != 2) return null;

        // prelaunch maps to PreTrading and trading maps to Trading; any other status becomes
        // PostTrading and the contract is skipped.
        TradeStatus tradeStatus = gateSymbol.Status switch
        {
            GateIo.Enums.GateIoContractStatus.prelaunch => TradeStatus.PreTrading,
            GateIo.Enums.GateIoContractStatus.trading => TradeStatus.Trading,
            _ => TradeStatus.PostTrading
        };
        if (tradeStatus == TradeStatus.PostTrading) return null;

        string baseAsset = splittedName[0];
        string quoteAsset = splittedName[1];
        // A multiplier of zero is treated as 1, so that the quantity limits below and the order
        // mappers' scaling have a usable contract value.
        decimal contractValue = gateSymbol.Multiplier == 0 ? 1 : gateSymbol.Multiplier;
        // With decimal support the step is a tenth of the contract value; for example, a
        // multiplier of 0.01 gives a step of 0.001.
        decimal stepSize = !gateSymbol.IsDecimalSupport ? contractValue : contractValue * 0.1m;

        // The futures Title joins base and quote with no separator, while the spot Title uses "/".
        Symbol symbol = new Symbol(gateSymbol.Name, exchange.Type, SymbolType.Future)
        {
            BaseAsset = baseAsset,
            QuoteAsset = quoteAsset,
            Title = baseAsset + quoteAsset,
            StepSize = stepSize,
            MinQuantity = gateSymbol.MinOrderQuantity * contractValue,
            TickSize = gateSymbol.OrderPriceStep,
            MaxQuantity = gateSymbol.MaxOrderQuantity * contractValue,
            ContractValue = contractValue,
            Status = tradeStatus,
            MinLeverage = gateSymbol.MinLeverage,
            MaxLeverage = gateSymbol.MaxLeverage
        };
        const long milToTick = 1_000;
        // The interval is multiplied by 1000; a null interval makes the product null, and
        // 28,800,000 is used instead. For example, 28800 becomes 28,800,000.
        symbol.FundingInterval = gateSymbol.FundingInterval * milToTick ?? 28_800_000;
        symbol.AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask;
        // A missing launch time gives long.MaxValue as the listing time.
        symbol.ListingTime = gateSymbol.LaunchTime?.Ticks ?? long.MaxValue;
        return symbol;
    }
    
    public static Symbol ToSymbol(this GateIoSpotSymbol gateSymbol, IExchange exchange)
    {
        // The listing time is the later of the buy and sell start times when both exist, whichever
        // one exists otherwise, and long.MaxValue when neither does. For example, buy at tick 100
        // and sell at tick 200 give 200.
        long listingTime = gateSymbol.BuyTime?.Ticks ?? long.MaxValue;
        listingTime = listingTime == long.MaxValue
            ? gateSymbol.SellTime?.Ticks ?? long.MaxValue
            : gateSymbol.SellTime.HasValue ? Math.Max(gateSymbol.SellTime.Value.Ticks, listingTime) : listingTime;
        // A non-tradable pair whose listing time has already passed is PostTrading and dropped,
        // while one still ahead, including long.MaxValue, is PreTrading.
        TradeStatus tradeStatus = gateSymbol.TradeStatus != GateIo.Enums.GateIoTradeStatusType.tradable
            ? listingTime <= DateTime.UtcNow.Ticks ? TradeStatus.PostTrading : TradeStatus.PreTrading
            : TradeStatus.Trading;
        if (tradeStatus == TradeStatus.PostTrading) return null;

        Symbol symbol = new Symbol(gateSymbol.Name, exchange.Type, SymbolType.Spot)
        {
            BaseAsset = gateSymbol.BaseAsset,
            QuoteAsset = gateSymbol.QuoteAsset,
            Title = gateSymbol.BaseAsset + @"/" + gateSymbol.QuoteAsset,
            StepSize = 1m / gateSymbol.QuantityPrecision.Pow10Decimal(),
            MinQuantity = gateSymbol.MinBaseQuantity,
            MinQuoteQuantity = gateSymbol.MinQuoteQuantity,
            TickSize = 1m / gateSymbol.PricePrecision.Pow10Decimal(),
            AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask,
            ListingTime = listingTime,
            Status = tradeStatus,
        };
        // MaxQuantity is assigned only when Gate provides a maximum base quantity.
        if (gateSymbol.MaxBaseQuantity.HasValue) symbol.MaxQuantity = gateSymbol.MaxBaseQuantity.Value;
        return symbol;
    }
}
