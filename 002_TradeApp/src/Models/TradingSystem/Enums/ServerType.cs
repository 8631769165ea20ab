/*
 * Server selection: Default (0) or Alternative1 (1), each with a Description string.
 */
using System.ComponentModel;

namespace TradeApp.Models.TradingSystem.Enums;

public enum ServerType
{
    [Description("DefaultServerType")]
    Default = 0,
    [Description("AlternativeServerType")]
    Alternative1 = 1
}
