/*
 * Groups the colors used to draw trading overlays: long and short limit orders, stop, SL and TP
 * orders, text colors for limits, positions and strategies, and backgrounds for positive and
 * negative PnL and positions. None of the properties has an initializer, so each starts as
 * default(SKColor) until something assigns it.
 */
using System.Runtime.Serialization;
using SkiaSharp;

namespace TradeApp.Windows.ChartNew.Settings.Theme;

internal sealed class TradingSettings
{
    /// <summary>
    /// Each serialized key is given explicitly, so renaming a property keeps the stored key as long
    /// as its Name string stays the same.
    /// </summary>
    [DataMember(Name = "LongLimitOrderColor")]
    internal SKColor LongLimitOrderColor { get; set; }
    [DataMember(Name = "ShortLimitOrderColor")]
    internal SKColor ShortLimitOrderColor { get; set; }
    [DataMember(Name = "StopOrderColor")]
    internal SKColor StopOrderColor { get; set; }
    [DataMember(Name = "SLOrderColor")]
    internal SKColor SLOrderColor { get; set; }
    [DataMember(Name = "TPOrderColor")]
    internal SKColor TPOrderColor { get; set; }
    [DataMember(Name = "ForeLimitColor")]
    internal SKColor ForeLimitColor { get; set; }
    [DataMember(Name = "ForePositionColor")]
    internal SKColor ForePositionColor { get; set; }
    [DataMember(Name = "ForePositionColor2")]
    internal SKColor ForePositionColor2 { get; set; }
    [DataMember(Name = "ForeStrategicColor")]
    internal SKColor ForeStrategicColor { get; set; }
    [DataMember(Name = "BackPnlNegativeColor")]
    internal SKColor BackPnlNegativeColor { get; set; }
    [DataMember(Name = "BackPositionPositiveColor")]
    internal SKColor BackPositionPositiveColor { get; set; }
    [DataMember(Name = "BackPositionNegativeColor")]
    internal SKColor BackPositionNegativeColor { get; set; }
    [DataMember(Name = "BackPnlPositiveColor")]
    internal SKColor BackPnlPositiveColor { get; set; }
}
