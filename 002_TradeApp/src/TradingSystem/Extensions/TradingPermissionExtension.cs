/*
 * Converts a pair of permission flags into a TradingPermissionType, and checks whether a
 * permission covers a given symbol type.
 */
using Braroro.Enums;

namespace TradeApp.TradingSystem.Extensions;

internal static class TradingPermissionExtension
{
    /// <summary>
    /// All allows every symbol type, and Disabled or any unlisted value allows none. Futures
    /// matches only SymbolType.Future, so Unified symbols pass only under All.
    /// </summary>
    internal static bool HasPermission(this TradingPermissionType tradingPermission, SymbolType symbolType) =>
        tradingPermission switch
        {
            TradingPermissionType.Spot => symbolType == SymbolType.Spot,
            TradingPermissionType.Futures => symbolType == SymbolType.Future,
            TradingPermissionType.All => true,
            _ => false
        };

    /// <summary>
    /// Both flags give All, one flag gives its own type, and neither gives Disabled.
    /// </summary>
    internal static TradingPermissionType GetPermissions(bool hasSpotPermission, bool hasFuturesPermission)
    {
        if (hasSpotPermission && hasFuturesPermission)
            return TradingPermissionType.All;
        if (hasSpotPermission)
            return TradingPermissionType.Spot;
        if (hasFuturesPermission)
            return TradingPermissionType.Futures;
        return TradingPermissionType.Disabled;
    }
}
