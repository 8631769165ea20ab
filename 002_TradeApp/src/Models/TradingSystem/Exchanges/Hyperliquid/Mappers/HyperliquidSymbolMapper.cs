/*
 * Builds the app's Symbol list from futures and spot metadata. Futures come per dex, and spot
 * pairs are resolved through an asset table. Each symbol gets an Index that keeps sources apart:
 * plain positions for the first futures dex, 100_000 + dex*10_000 offsets for later dexes, and
 * +10_000 for spot. TickSize starts at 1 and StepSize comes from the asset's quantity decimals.
 * Tick sizes are later refreshed from observed prices by the other mappers.
 */
using TradeApp.TradingSystem.Exchanges.Hyperliquid;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST.Spot;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;

internal static class HyperliquidSymbolMapper
{
    public static List<Symbol> ToSymbols(
        this HyperliquidFuturesSymbolsInfo hyperliquidSymbols,
        IExchange exchange,
        int dexIndex = 0)
    {
        var index = -1;
        var symbols = new List<Symbol>();
        if (hyperliquidSymbols.Symbols != null)
            foreach (var hyperliquidSymbol in hyperliquidSymbols.Symbols)
            {
                // The counter advances before the delisted check, so indices keep the position in
                // the source list even when some entries are skipped.
                index++;

                var symbol = hyperliquidSymbol.ToSymbol(exchange);
                if (symbol != null)
                {
                    symbol.Index = index;
                    // For example, dex 2 at position 5 gets 5 + 100_000 + 20_000 = 120_005. Dex 0
                    // keeps the bare position.
                    if(dexIndex > 0)
                        symbol.Index += 100_000 + (dexIndex * 10_000);

                    symbols.Add(symbol);
                }
            }

        return symbols;
    }

    public static List<Symbol> ToSymbols(
        this List<HyperliquidFuturesSymbolsInfo> hyperliquidSymbols,
        IExchange exchange)
    {
        // The list position becomes the dex index, so only the first list entry is left without an
        // offset.
        var index = -1;
        var symbols = new List<Symbol>();
        foreach (var hyperliquidSymbol in hyperliquidSymbols)
        {
            index++;
            var hyperliquidDormantSymbols = hyperliquidSymbol.ToSymbols(exchange, index);
            symbols.AddRange(hyperliquidDormantSymbols);
        }

        return symbols;
    }

    public static List<Symbol> ToSymbols(
        this HyperliquidSpotSymbolsInfo hyperliquidSymbols,
        IExchange exchange)
    {
        var symbols = new List<Symbol>();
        if (hyperliquidSymbols.Symbols is null)
        {
            return symbols;
        }

        var assetsByIndex = new Dictionary<int, HyperLiquidSpotAsset>(hyperliquidSymbols.Assets.Length);
        foreach (var asset in hyperliquidSymbols.Assets)
        {
            // A later asset with the same index overwrites an earlier one.
            assetsByIndex[asset.Index] = asset;
        }

        foreach (var hyperliquidSymbol in hyperliquidSymbols.Symbols)
        {
            // Pairs that do not reference at least two assets, or whose base or quote index is not
            // in the table, are skipped.
            if (hyperliquidSymbol.Assets.Length < 2)
            {
                continue;
            }

            if (!assetsByIndex.TryGetValue(hyperliquidSymbol.QuoteAssetIndex, out var quoteAsset) ||
                !assetsByIndex.TryGetValue(hyperliquidSymbol.BaseAssetIndex, out var baseAsset))
            {
                continue;
            }

            var baseName = baseAsset.Name;
            // Explicit name exceptions win. Otherwise, assets whose full name starts with "Unit"
            // lose the first character of their short name, so "UXYZ" becomes "XYZ".
            if (HyperliquidSpotSymbolsInfo.SymbolNameExceptions.TryGetValue(baseName, out var mappedBaseName))
            {
                baseName = mappedBaseName;
            }
            else if (baseAsset.FullName != null &&
                     baseAsset.FullName.StartsWith("Unit", StringComparison.OrdinalIgnoreCase) &&
                     baseName.Length > 1)
            {
                baseName = baseName.Substring(1);
            }

            symbols.Add(new Symbol(hyperliquidSymbol.Name, exchange.Type, SymbolType.Spot)
            {
                BaseAsset = baseName,
                QuoteAsset = quoteAsset.Name,
                Title = baseName + "/" + quoteAsset.Name,

                StepSize = 1m / NumericUtility.Pow10Decimal(baseAsset.QuantityDecimals),
                TickSize = 1,
                Status = TradeStatus.Trading,
                ContractValue = baseAsset.QuantityDecimals,

                Index = hyperliquidSymbol.Index + 10_000
            });
        }

        return symbols;
    }

    public static Symbol? ToSymbol(
        this HyperliquidFuturesSymbol hyperliquidSymbol,
        IExchange exchange)
    {
        if (hyperliquidSymbol.IsDelisted)
        {
            return null;
        }

        var baseAsset = hyperliquidSymbol.Name;
        // The name is split on colons, and the first segment is the deployer prefix, or the whole
        // name if it has no colon. A known prefix picks the quote asset, otherwise USDC is used.
        var colonIndex = hyperliquidSymbol.Name.Split(":");
        var deployerAsset = colonIndex[0];

        var quoteAsset = HyperliquidConsts.DeployerAssets.TryGetValue(deployerAsset, out var known)
            ? known
            : "USDC";

        return new Symbol(hyperliquidSymbol.Name, exchange.Type, SymbolType.Future)
        {
            BaseAsset = baseAsset,
            QuoteAsset = quoteAsset,
            Title = baseAsset + quoteAsset,

            StepSize = 1m / NumericUtility.Pow10Decimal(hyperliquidSymbol.QuantityDecimals),

            TickSize = 1,
            MaxLeverage = hyperliquidSymbol.MaxLeverage,
            ContractValue = hyperliquidSymbol.QuantityDecimals,
            Status = TradeStatus.Trading
        };
    }
}
