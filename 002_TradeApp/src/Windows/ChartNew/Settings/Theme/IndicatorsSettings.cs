/*
 * Theme settings for indicators, holding only a background color serialized as "BackColor".
 */
using System.Runtime.Serialization;
using SkiaSharp;

namespace TradeApp.Windows.ChartNew.Settings.Theme;

internal sealed class IndicatorsSettings
{
    [DataMember(Name = "BackColor")]
    internal SKColor BackColor { get; set; }
}
