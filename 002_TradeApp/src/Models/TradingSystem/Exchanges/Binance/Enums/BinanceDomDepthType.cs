/*
 * Depth choice: FiveHundred (0) or OneThousand (1), each paired with a Description string.
 */
using System.ComponentModel;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

enum BinanceDomDepthType
{
    [Description("BinanceDepthFiveHundred")]
    FiveHundred = 0,
    [Description("BinanceDepthOneThousand")]
    OneThousand = 1,
}
