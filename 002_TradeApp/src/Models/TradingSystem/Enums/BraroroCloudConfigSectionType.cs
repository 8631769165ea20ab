/*
 * Flags naming config sections. Each value is a single bit, so LEVELS | WATCHLISTS equals 3.
 */
using System;

namespace TradeApp.Models.TradingSystem.Enums;

[Flags]
public enum BraroroCloudConfigSectionType
{
    None = 0,
    LEVELS = 1 << 0,
    WATCHLISTS = 1 << 1
}
