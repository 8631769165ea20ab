/*
 * Holds the two bar colors, long and short, that ThemeSettings exposes as Bars and copies in
 * Clone.
 */
using SkiaSharp;
using SpanJson;

namespace TradeApp.Windows.ChartNew.Settings.Theme
{
    internal sealed class BarsSettings
    {
        #region Public and private properties, variables
        [System.Runtime.Serialization.DataMember(Name = "LongColor")] internal SKColor LongColor { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "ShortColor")] internal SKColor ShortColor { get; set; }
        #endregion
    }
}
