/*
 * Leverage setup mode. Each Description holds a lowercase string: user, max or optimum.
 */
using System.ComponentModel;

namespace TradeApp.Models.TradingSystem.Enums;

enum LeverageSetupType
{
    [Description("user")]
    User = 0,
    [Description("max")]
    Max = 1,
    [Description("optimum")]
    Optimum = 2,
}
