using System.Globalization;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.TradingSystem.Extensions;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// What a chart keeps of itself between sessions, relinks and reloads: its symbol (by hash, with the
/// titles shown before the symbols load), connection, link, filter, panel and trade flags, time
/// frame and the chart's layout. Every property is a string, as ChartViewModel stores and reads
/// them one database item a property.
/// </summary>
internal sealed class ChartSaveSettings
{
    public string SymbolHash { get; set; } = string.Empty;
    public string SymbolName { get; set; } = string.Empty;
    public string SymbolType { get; set; } = string.Empty;
    public string SymbolTitle { get; set; } = string.Empty;
    public string SymbolBaseAsset { get; set; } = string.Empty;
    public string SymbolQuoteAsset { get; set; } = string.Empty;
    public string SymbolTypeTitle { get; set; } = string.Empty;
    public string Exchange { get; set; } = string.Empty;
    public string ActiveConnection { get; set; } = string.Empty;
    public string LinkedSenderID { get; set; } = string.Empty;
    public string TimeFrame { get; set; } = string.Empty;
    public string SymbolFilterType { get; set; } = string.Empty;
    public string MainPanelVisibility { get; set; } = string.Empty;
    public string ShowTrades { get; set; } = string.Empty;
    public string Layout { get; set; } = string.Empty;

    /// <summary>The layout the chart last reported.</summary>
    internal static string GetLayout(ChartViewModel chart) => chart.LastLayout;

    /// <summary>A snapshot of the chart as it is now; without its layout when the layout is not to be kept.</summary>
    internal static ChartSaveSettings CreateFrom(ChartViewModel chart, bool withoutLayout = false)
    {
        var settings = new ChartSaveSettings
        {
            ActiveConnection = chart.ActiveConnection?.ID.ToString() ?? string.Empty,
            LinkedSenderID = chart.LinkedSenderID,
            TimeFrame = chart.TimeFrame.GetDescription(),
            SymbolFilterType = chart.SymbolFilterType.GetDescription(),
            MainPanelVisibility = chart.MainPanelVisibility.ToString(),
            ShowTrades = chart.ShowTrades.ToString(),
            Layout = withoutLayout ? string.Empty : GetLayout(chart)
        };

        if (chart.Symbol is { } symbol)
        {
            settings.SymbolHash = symbol.GetHashCode().ToString(CultureInfo.InvariantCulture);
            settings.SymbolName = symbol.Name;
            settings.SymbolType = symbol.Type.GetDescription();
            settings.SymbolTitle = symbol.Title;
            settings.SymbolBaseAsset = symbol.BaseAsset + (symbol.Type == Braroro.Enums.SymbolType.Spot ? "/" : string.Empty);
            settings.SymbolQuoteAsset = symbol.QuoteAsset;
            settings.SymbolTypeTitle = symbol.Type.GetLabel();
            settings.Exchange = symbol.Exchange.GetDescription();
        }

        return settings;
    }
}
