using System.Runtime.CompilerServices;
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.Models.TradingSystem;
using TradeApp.Windows.TradeTape.Enums;

namespace TradeApp.Windows.TradeTape.Elements;

/// <summary>
/// Volume-threshold filter: decides whether a trade is shown on the tape.
/// </summary>
internal static class TradeTapeFilter
{
    /// <summary>
    /// Returns true if the trade passes the volume filter (within [MinVolumeLong, MaxVolumeLong],
    /// in instrument lots if <see cref="TradeTapeVolumeUnit.Lots"/> or USDT if
    /// <see cref="TradeTapeVolumeUnit.Usdt"/>).
    /// </summary>
    public static bool IsVisible(in TradeTapeItem item, TradeTapeUserConfig config)
    {
        // fast path: both volume bounds set to zero
        if (config.MinVolume == 0m && config.MaxVolume == 0m)
            return true;

        // Compares raw long amounts against the long form of the bounds, so both must use the same
        // scale.
        var amount = config.VolumeUnit == TradeTapeVolumeUnit.Usdt
            ? item.QuantityInUsd
            : item.Quantity;

        // A minimum of zero lets every non-negative amount through.
        if (amount < config.MinVolumeLong)
            return false;

        // A maximum of zero means no upper bound.
        if (config.MaxVolumeLong != 0 && amount > config.MaxVolumeLong)
            return false;

        return true;
    }
}
