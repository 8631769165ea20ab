/*
 * Settings for the chart's volume indicator whose up and down fill colors double as shared
 * defaults. Setting either color on any instance also updates the static default, and new
 * instances, including those from Clone, start from that default. The indicator requests no extra
 * kline or open-interest subscriptions. It returns the same shared empty dictionaries for every
 * symbol and interval.
 */
using TradeApp.Models.Configuration.App;
using System.Text.Json.Nodes;
using SkiaSharp;
using SpanJson;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.Models.Configuration.VChart;

[JsonCustomSerializer(typeof(IndicatorSettingsCustomSerializer))]
internal sealed class VolumeIndicatorSettings : IIndicatorSettings
{
    private static readonly Dictionary<Symbol, Dictionary<KlineIntervalType, int>> _emptySubscribes = [];
    private static readonly Dictionary<Symbol, KlineIntervalType> _oiSubs = [];
    internal static SKColor DefaultUpFillColor { get; set; } = ColorsUtility.ToSKColor(ColorsUtility.GetColor("vchart_volume_up"));
    internal static SKColor DefaultDownFillColor { get; set; } = ColorsUtility.ToSKColor(ColorsUtility.GetColor("vchart_volume_down"));
    internal static bool ShowLabels { get; set; }

    /// <summary>
    /// Цвет области объема, если цена выросла
    /// </summary>
    internal SKColor UpFillColor
    {
        get;
        set
        {
            // Because the static default is updated as well, a later Clone or new instance gets
            // this color even when the color was set on another instance.
            DefaultUpFillColor = value;
            field = value;
        }
    } = DefaultUpFillColor;
    /// <summary>
    /// Цвет области объема, если цена упала
    /// </summary>
    internal SKColor DownFillColor
    {
        get;
        set
        {
            DefaultDownFillColor = value;
            field = value;
        }
    } = DefaultDownFillColor;

    public bool OnlyLabel => false;

    public IIndicatorSettings Clone()
    {
        return new VolumeIndicatorSettings();
    }

    public Dictionary<Symbol, Dictionary<KlineIntervalType, int>> GetSubscribes(Symbol symbol, KlineIntervalType timeFrame)
    {
        return _emptySubscribes;
    }

    public Dictionary<Symbol, KlineIntervalType> GetOISubscribes(Symbol symbol, KlineIntervalType timeFrame)
    {
        return _oiSubs;
    }
}
