/*
 * Mutable chart settings: strings start empty, bools false and ints zero, and StorageSettings
 * starts as an empty dictionary.
 */
using System;
using System.Collections.Generic;

namespace TradeApp.Windows.Chart;

public sealed class TradingViewSettings
{
    public string Symbol { get; set; } = string.Empty;

    public string TimeFrame { get; set; } = string.Empty;

    public bool MainPanelVisibility { get; set; }

    public string Theme { get; set; } = string.Empty;

    public string LoadedLayout { get; set; } = string.Empty;

    public string Lang { get; set; } = string.Empty;

    /// <summary>
    /// Ordinal keys are case-sensitive, so Key and key are separate entries.
    /// </summary>
    public Dictionary<string, string> StorageSettings { get; set; } = new(StringComparer.Ordinal);

    public bool Connected { get; set; }

    public string Timezone { get; set; } = string.Empty;

    /// <summary>
    /// Anyone can read this flag, but only code in the same assembly can set it.
    /// </summary>
    public bool NeedAutoSave { get; internal set; }

    public int ChartType { get; set; }

    public bool OiShowWicks { get; set; }

    public bool OiShowOnSeconds { get; set; }

    public bool OiShowArea { get; set; }
}
