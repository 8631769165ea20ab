/*
 * Mutable holder of value-axis state: a data hash, a manual flag, and min/max pairs for price,
 * volume and custom ranges.
 */
namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class ValueAxisSettings
{
    internal int DataHash { get; set; }
    internal bool IsManual { get; set; }

    internal decimal MaxPrice { get; set; }
    internal decimal MinPrice { get; set; }
    internal decimal MaxVolume { get; set; }
    internal decimal MinVolume { get; set; }
    internal decimal MinCustom { get; set; }
    internal decimal MaxCustom { get; set; }
}
