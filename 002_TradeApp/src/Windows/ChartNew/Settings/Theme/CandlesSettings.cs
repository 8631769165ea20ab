/*
 * Holds the candle look that ThemeSettings exposes as Candles. It has a border, fill and wick
 * color for up candles and the same three for down candles, plus a border width.
 */
using SkiaSharp;
using SpanJson;

namespace TradeApp.Windows.ChartNew.Settings.Theme
{
    internal sealed class CandlesSettings
    {
        #region Public and private properties, variables
        /// <summary>
        /// WidthBorder starts at 1 and, unlike the colors below, carries no DataMember name.
        /// </summary>
        internal int WidthBorder { get; set; } =  1;
        
        [System.Runtime.Serialization.DataMember(Name = "UpBorder")] internal SKColor UpBorder { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "UpFill")] internal SKColor UpFill { get; set; }           
        [System.Runtime.Serialization.DataMember(Name = "UpWick")] internal SKColor UpWick { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "DownBorder")] internal SKColor DownBorder { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "DownFill")] internal SKColor DownFill { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "DownWick")] internal SKColor DownWick { get; set; }
        #endregion
    }
}
