/*
 * Builds app Symbol objects from Bitget spot symbol and futures contract listings, skipping
 * anything that is not trading or about to trade. Each mapper first turns the Bitget status into a
 * TradeStatus and returns null for PostTrading. It then fills in the assets, title, step and tick
 * sizes from decimal-precision counts, the quantity limits, and the listing time, and it gives
 * every symbol the default allowed-order-type mask from SymbolsManager.
 */
using System.Diagnostics.CodeAnalysis;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;

[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Platform naming")]
internal static class BitgetSymbolMapper
{
    public static Symbol? ToSymbol(this BitgetSpotSymbol bitgetSymbol, IExchange exchange)
    {
        // Spot status gray becomes PreTrading and online becomes Trading; every other status
        // becomes PostTrading, and the symbol is then dropped.
        var tradeStatus = bitgetSymbol.Status switch
        {
            BitgetSymbolStatus.gray => TradeStatus.PreTrading,
            BitgetSymbolStatus.online => TradeStatus.Trading,
            _ => TradeStatus.PostTrading,
        };

        if (tradeStatus is TradeStatus.PostTrading)
        {
            return null;
        }

        // Spot titles put a slash between the base and quote assets.
        var symbol = new Symbol(bitgetSymbol.Symbol, exchange.Type, SymbolType.Spot)
        {
            BaseAsset = bitgetSymbol.BaseAsset,
            QuoteAsset = bitgetSymbol.QuoteAsset,
            Title = bitgetSymbol.BaseAsset + "/" + bitgetSymbol.QuoteAsset,
        };

        // Step and tick sizes are one divided by Pow10Decimal of the precision count, and a
        // missing precision falls back to 1 before the conversion.
        symbol.StepSize = decimal.One / bitgetSymbol.QuantityPrecision.GetValueOrDefault(1).Pow10Decimal();
        symbol.TickSize = decimal.One / bitgetSymbol.PricePrecision.GetValueOrDefault(1).Pow10Decimal();

        symbol.MinQuantity = bitgetSymbol.MinOrderQuantity;
        symbol.MaxQuantity = bitgetSymbol.MaxOrderQuantity;
        symbol.Status = tradeStatus;
        symbol.AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask;
        // A missing listing time is stored as long.MaxValue ticks.
        symbol.ListingTime = bitgetSymbol.ListingTime?.Ticks ?? long.MaxValue;

        return symbol;
    }

    public static Symbol? ToSymbol(this BitgetContract bitgetSymbol, IExchange exchange)
    {
        // Contract status normal becomes Trading and listed becomes PreTrading; any other status
        // becomes PostTrading, and the contract is skipped with null.
        var tradeStatus = bitgetSymbol.Status switch
        {
            BitgetContractStatus.normal => TradeStatus.Trading,
            BitgetContractStatus.listed => TradeStatus.PreTrading,
            _ => TradeStatus.PostTrading,
        };

        if (tradeStatus is TradeStatus.PostTrading)
        {
            return null;
        }

        // Futures titles join base and quote with no separator, unlike spot titles. Here the
        // precision counts are not nullable, so there is no fallback.
        var symbol = new Symbol(bitgetSymbol.Symbol, exchange.Type, SymbolType.Future)
        {
            BaseAsset = bitgetSymbol.BaseAsset,
            QuoteAsset = bitgetSymbol.QuoteAsset,
            Title = bitgetSymbol.BaseAsset + bitgetSymbol.QuoteAsset,
            StepSize = decimal.One / bitgetSymbol.QuantityDecimals.Pow10Decimal(),
            TickSize = decimal.One / bitgetSymbol.PriceDecimals.Pow10Decimal(),
            MinQuantity = bitgetSymbol.MinOrderQuantity,
        };

        // Only perpetual contracts map to Perpetual; every other Bitget contract type becomes
        // Timed.
        symbol.ContractType = bitgetSymbol.ContractType == BitgetContractType.perpetual ? ContractType.Perpetual : ContractType.Timed;
        symbol.Status = tradeStatus;
        // Missing leverage bounds are stored as -1, and a missing taker fee rate is stored as
        // zero.
        symbol.MinLeverage = bitgetSymbol.MinLeverage ?? -1m;
        symbol.MaxLeverage = bitgetSymbol.MaxLeverage ?? -1m;
        symbol.TakerFeeRate = bitgetSymbol.TakerFeeRate ?? 0m;
        symbol.AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask;
        symbol.ListingTime = bitgetSymbol.ListingTime?.Ticks ?? long.MaxValue;

        return symbol;
    }
}
