/*
 * Maps symbol and asset type values to one-letter labels: S for spot, F for futures and U for
 * unified. Any other value maps to an empty string, and both overloads use the same letters.
 */
using Braroro.Enums;

namespace TradeApp.TradingSystem.Extensions;

internal static class SymbolTypeExtension
{
    internal static string GetLabel(this SymbolType symbolType) =>
        symbolType switch
        {
            SymbolType.Spot => "S",
            SymbolType.Future => "F",
            SymbolType.Unified => "U",
            _ => string.Empty
        };

    internal static string GetLabel(this AssetType symbolType) =>
        symbolType switch
        {
            AssetType.Spot => "S",
            AssetType.Future => "F",
            AssetType.Unified => "U",
            _ => string.Empty
        };
}
