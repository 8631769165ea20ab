/*
 * Defines combinable flags for futures or spot DOM and chart groups, and which side spot sits on.
 */
using System;
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App;

/// <summary>
/// Powers of two combine by bitwise OR, e.g. FuturesDom | SpotChart = 9.
/// </summary>
[Flags]
public enum GroupConfigurationType
{
    FuturesDom = 1,
    SpotDom = 2,
    FuturesChart = 4,
    SpotChart = 8,
}

public enum GroupSpotLocation
{
    [Description("SpotLocationRight")]
    Right,

    [Description("SpotLocationLeft")]
    Left,
}
