using System.Runtime.InteropServices;
using V2 = global::Braroro.Enums;

namespace TradeApp.TradingSystem.Prop.History;

/// <summary>
/// History time cycle: a base unit (day, hour, minute or second) and a repeat count, built from a kline
/// interval given in seconds.
/// </summary>
[StructLayout(LayoutKind.Auto)]
internal readonly record struct PropHistoryCycle : IEquatable<PropHistoryCycle>
{
    /// <summary>
    /// Base holds the enum's integer value.
    /// </summary>
    internal PropHistoryCycle(PropHistoryCycleBase baseValue, int repeat)
    {
        Base = (int)baseValue;
        Repeat = repeat;
    }

    internal int Base { get; }

    internal int Repeat { get; }

    /// <summary>
    /// Picks the largest unit that divides the interval evenly. Example: 7200 seconds gives 2
    /// hours; 90 seconds gives 90 seconds, not 1.5 minutes.
    /// </summary>
    internal static PropHistoryCycle FromInterval(V2.KlineIntervalType intervalType)
    {
        var seconds = (int)intervalType;
        if (seconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(intervalType), intervalType, "History interval must be positive.");

        // Units are tried largest first, so 86400 becomes 1 day, not 24 hours.
        if (seconds % 86400 == 0) return new PropHistoryCycle(PropHistoryCycleBase.Day, seconds / 86400);
        if (seconds % 3600 == 0) return new PropHistoryCycle(PropHistoryCycleBase.Hour, seconds / 3600);
        if (seconds % 60 == 0) return new PropHistoryCycle(PropHistoryCycleBase.Minute, seconds / 60);
        return new PropHistoryCycle(PropHistoryCycleBase.Second, seconds);
    }
}
