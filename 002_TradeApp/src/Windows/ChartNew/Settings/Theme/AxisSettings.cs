/*
 * Holds the nine SkiaSharp colors of the chart axis theme, which ThemeSettings exposes as its Axis
 * member and copies one by one in Clone. Each property carries a DataMember name equal to its own
 * name.
 */
using SkiaSharp;
using SpanJson;

namespace TradeApp.Windows.ChartNew.Settings.Theme
{
    internal sealed class AxisSettings
    {
        #region Public and private properties, variables
        [System.Runtime.Serialization.DataMember(Name = "BackColor")] internal SKColor BackColor { get; set; }    
        [System.Runtime.Serialization.DataMember(Name = "ForeColor")] internal SKColor ForeColor { get; set; }   

        /// <summary>
        /// The Up and Down groups each pair a background color with a text color, and Clone copies
        /// all four.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "UpBackColor")] internal SKColor UpBackColor { get; set; }  
        [System.Runtime.Serialization.DataMember(Name = "UpTextColor")] internal SKColor UpTextColor { get; set; }  
        
        [System.Runtime.Serialization.DataMember(Name = "DownBackColor")] internal SKColor DownBackColor { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "DownTextColor")] internal SKColor DownTextColor { get; set; }
        
        [System.Runtime.Serialization.DataMember(Name = "CrossColor")] internal SKColor CrossColor { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "ScaleColor")] internal SKColor ScaleColor { get; set; }
        
        [System.Runtime.Serialization.DataMember(Name = "CrossTextColor")] internal SKColor CrossTextColor { get; set; }
        #endregion
    }
}
