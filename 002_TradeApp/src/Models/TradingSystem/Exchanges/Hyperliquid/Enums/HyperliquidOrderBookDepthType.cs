/*
 * Hyperliquid order-book depth settings, where GoldRushDepth exists in both enums with different
 * values: 6 in the inner enum and 1 in the outer one.
 */
using System.ComponentModel;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;

internal enum HyperliquidOrderBookDepthInnerType
{
    FirstScale,
    SecondScale,
    FifthScale,
    TenthScale,
    HundredthScale,
    ThousandthScale,
    GoldRushDepth,
}

internal enum HyperliquidOrderBookDepthType
{
    /// <summary>
    /// Description attributes attach a fixed string to each depth mode.
    /// </summary>
    [Description("HyperliquidDepthStandart")]
    StandartDepth,
    [Description("HyperliquidDepthGoldRush")]
    GoldRushDepth,
}
