/*
 * Indicator kinds, with Price at 0. Description holds a text key, written in lowercase for price
 * and volume.
 */
using System.ComponentModel;


namespace TradeApp.Windows.ChartNew.Elements
{
    internal enum IndicatorType
    {
        [Description("price")]
        Price = 0,
        [Description("volume")]
        Volume,
        [Description("LazyScalpBoard")]
        LazyScalpBoard,
        [Description("OpenInterest")]
        OpenInterest
    }
}
