/*
 * OKX order-book depth modes, each tagged with a Description string.
 */
using System.ComponentModel;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

internal enum OKXDomDepthType
{
    [Description("OXKDepthCombined")]
    Combined,
    [Description("OXKDepthFourHundred")]
    FourHundred
}
