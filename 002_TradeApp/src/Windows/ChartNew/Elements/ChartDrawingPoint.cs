/*
 * Anchor point of a chart drawing: price and date as longs, plus a timeframe.
 */
using Braroro.Enums;

namespace TradeApp.Windows.ChartNew.Elements;

internal struct ChartDrawingPoint{
    public long Price;
    public long Date;
    public KlineIntervalType TimeFrame;
}
