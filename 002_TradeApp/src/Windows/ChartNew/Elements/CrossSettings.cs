/*
 * Plain mutable holder of an active flag, a long time, a decimal value and a Symbol, with no
 * logic.
 */
using System.Runtime.CompilerServices;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class CrossSettings
{
    internal bool Active { get; set; }
    internal long Time { get; set; }
    internal decimal Value { get; set; }
    internal Symbol Symbol { get; set; }
}
