/*
 * Stores each exchange's spot and futures trading settings as flat key/value rows, and rebuilds
 * them from those rows on load. Each config owns one TradingSettings per market. SaveToDB stages
 * one row for every value and every mode, under keys of the form
 * TradingExchangeConfig.<exchange>.<Spot|Future>.<name>. LoadFromDB reads those keys back through
 * LoadSettings, which also tries older key names. Numbers are written with the invariant culture
 * and enums by name.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using TradeApp.Core.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.Configuration;

internal sealed class TradingExchangeConfig : IDBSettings
{
    private TradingSettings spotSettings;
    private TradingSettings futuresSettings;

    /// <summary>
    /// Set once at construction and used as the middle part of every key, so rows of different
    /// exchanges get distinct keys.
    /// </summary>
    private readonly ExchangeType exchangeType;

    public TradingExchangeConfig(ExchangeType exchangeType)
    {
        this.exchangeType = exchangeType;

        // Both settings start as fresh objects so the properties are never null before a load;
        // LoadFromDB later swaps in new instances rather than filling these.
        SpotSettings = new TradingSettings();
        FuturesSettings = new TradingSettings();
    }

    public TradingSettings SpotSettings
    {
        get => spotSettings;
        set => spotSettings = value;
    }

    public TradingSettings FuturesSettings
    {
        get => futuresSettings;
        set => futuresSettings = value;
    }

    internal ExchangeType ExchangeType => exchangeType;

    /// <summary>
    /// Only keys[0] is used, and an empty call throws IndexOutOfRangeException. A single-string
    /// call such as GetPropertyID("StopPercent") gives the exchange-wide key
    /// TradingExchangeConfig.&lt;exchange&gt;.StopPercent, which is only read as a legacy fallback.
    /// </summary>
    public string GetPropertyID(params object[] keys) => $"{nameof(TradingExchangeConfig)}.{ExchangeType}.{keys[0]}";

    /// <summary>
    /// Only adds sixteen rows (eight per market) to the context; nothing is written until the
    /// context's changes are saved. Only current key names are produced here, never the legacy ones
    /// that LoadSettings also accepts.
    /// </summary>
    public void SaveToDB(DbContext context)
    {
        context.AddRange(
            new DBSettingItem(GetPropertyID(SymbolType.Spot, "StopSlippage"), SpotSettings.StopSlippage.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(SymbolType.Spot, "StopSlippageMode"), SpotSettings.StopSlippageMode.ToString()),

            new DBSettingItem(GetPropertyID(SymbolType.Spot, "TriggerSlippage"), SpotSettings.TriggerSlippage.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(SymbolType.Spot, "TriggerSlippageMode"), SpotSettings.TriggerSlippageMode.ToString()),

            new DBSettingItem(GetPropertyID(SymbolType.Spot, "AutoStop"), SpotSettings.AutoStop.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(SymbolType.Spot, "AutoStopMode"), SpotSettings.AutoStopMode.ToString()),

            new DBSettingItem(GetPropertyID(SymbolType.Spot, "AutoTake"), SpotSettings.AutoTake.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(SymbolType.Spot, "AutoTakeMode"), SpotSettings.AutoTakeMode.ToString()),

            new DBSettingItem(GetPropertyID(SymbolType.Future, "StopSlippage"), FuturesSettings.StopSlippage.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(SymbolType.Future, "StopSlippageMode"), FuturesSettings.StopSlippageMode.ToString()),

            new DBSettingItem(GetPropertyID(SymbolType.Future, "TriggerSlippage"), FuturesSettings.TriggerSlippage.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(SymbolType.Future, "TriggerSlippageMode"), FuturesSettings.TriggerSlippageMode.ToString()),

            new DBSettingItem(GetPropertyID(SymbolType.Future, "AutoStop"), FuturesSettings.AutoStop.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(SymbolType.Future, "AutoStopMode"), FuturesSettings.AutoStopMode.ToString()),

            new DBSettingItem(GetPropertyID(SymbolType.Future, "AutoTake"), FuturesSettings.AutoTake.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem(GetPropertyID(SymbolType.Future, "AutoTakeMode"), FuturesSettings.AutoTakeMode.ToString())
            );
    }

    /// <summary>
    /// Replaces both objects wholesale, so a value with no stored row becomes zero or its fallback
    /// mode, not the previous in-memory value.
    /// </summary>
    public void LoadFromDB(DbContext context)
    {
        SpotSettings = LoadSettings(context, SymbolType.Spot);
        FuturesSettings = LoadSettings(context, SymbolType.Future);
    }

    /// <summary>
    /// A missing row, or text that Enum.TryParse rejects, falls back to Percent; TryParse also
    /// accepts numeric text, including numbers that have no named member.
    /// </summary>
    static AutoTakeStopMode ParseAutotakeStopMode(DBSettingItem a)
    {
        if (a is null || !Enum.TryParse<AutoTakeStopMode>(a.Data, out AutoTakeStopMode b))
        {
            return AutoTakeStopMode.Percent;
        }
        return b;
    }

    /// <summary>
    /// Same fallback for SlippageMode, so a missing mode row loads as Percent, even though a
    /// freshly built TradingSettings keeps its slippage modes at the enum's default value.
    /// </summary>
    static SlippageMode ParseShippageMode(DBSettingItem a)
    {
        if (a is null || !Enum.TryParse<SlippageMode>(a.Data, out SlippageMode b))
        {
            return SlippageMode.Percent;
        }
        return b;
    }

    /// <summary>
    /// Each value is looked up by primary key with Find, trying names from newest to oldest and
    /// taking the first row found. Example for Spot: StopSlippage tries ...Spot.StopSlippage, then
    /// ...Spot.StopPercent, then the exchange-wide ...StopPercent. That last key is shared by Spot
    /// and Future, so old data gives both markets the same value.
    /// </summary>
    TradingSettings LoadSettings(DbContext a, SymbolType b)
    {
        DBSettingItem stopSlippageItem = a.Find<DBSettingItem>(GetPropertyID(b, "StopSlippage")) // new unified key
            ?? a.Find<DBSettingItem>(GetPropertyID(b, "StopPercent")) // fallback old SPOT/FUT key
            ?? a.Find<DBSettingItem>(GetPropertyID("StopPercent")); // legacy older key

        DBSettingItem triggerSlippageItem = a.Find<DBSettingItem>(GetPropertyID(b, "TriggerSlippage")) // new unified key
            ?? a.Find<DBSettingItem>(GetPropertyID(b, "TriggerPercent")) // fallback old SPOT/FUT key
            ?? a.Find<DBSettingItem>(GetPropertyID("TriggerPercent")); // legacy older key

        DBSettingItem stopModeItem = a.Find<DBSettingItem>(GetPropertyID(b, "StopSlippageMode")); // no legacy besides enum default

        DBSettingItem triggerModeItem = a.Find<DBSettingItem>(GetPropertyID(b, "TriggerSlippageMode")); // no legacy besides enum default

        // Auto stop/take values and modes fall back straight to the exchange-wide key, with no
        // per-market legacy name in between.
        DBSettingItem autoStopItem = a.Find<DBSettingItem>(GetPropertyID(b, "AutoStop"))
            ?? a.Find<DBSettingItem>(GetPropertyID("AutoStop"));

        DBSettingItem autoStopMode = a.Find<DBSettingItem>(GetPropertyID(b, "AutoStopMode"))
            ?? a.Find<DBSettingItem>(GetPropertyID("AutoStopMode"));

        DBSettingItem autoTakeItem = a.Find<DBSettingItem>(GetPropertyID(b, "AutoTake"))
            ?? a.Find<DBSettingItem>(GetPropertyID("AutoTake"));

        DBSettingItem autoTakeMode = a.Find<DBSettingItem>(GetPropertyID(b, "AutoTakeMode"))
            ?? a.Find<DBSettingItem>(GetPropertyID("AutoTakeMode"));

        // A value with no row under any of its keys becomes decimal.Zero; text that is found is
        // handed to NumericUtility.ParseDecimal.
        return new TradingSettings
        {
            StopSlippage = stopSlippageItem is not null ? NumericUtility.ParseDecimal(stopSlippageItem.Data) : decimal.Zero,
            StopSlippageMode = ParseShippageMode(stopModeItem),

            TriggerSlippage = triggerSlippageItem is not null ? NumericUtility.ParseDecimal(triggerSlippageItem.Data) : decimal.Zero,
            TriggerSlippageMode = ParseShippageMode(triggerModeItem),

            AutoStop = autoStopItem is not null ? NumericUtility.ParseDecimal(autoStopItem.Data) : decimal.Zero,
            AutoStopMode = ParseAutotakeStopMode(autoStopMode),

            AutoTake = autoTakeItem is not null ? NumericUtility.ParseDecimal(autoTakeItem.Data) : decimal.Zero,
            AutoTakeMode = ParseAutotakeStopMode(autoTakeMode),
        };
    }

    /// <summary>
    /// Joins the market and the name before calling the public overload, e.g. (Future, "AutoTake")
    /// becomes TradingExchangeConfig.&lt;exchange&gt;.Future.AutoTake.
    /// </summary>
    string GetPropertyID(SymbolType symbolType, string key) => GetPropertyID($"{symbolType}.{key}");
}

internal sealed class TradingSettings
{
    private decimal autoStop;
    private AutoTakeStopMode autoStopMode;

    private decimal autoTake;
    private AutoTakeStopMode autoTakeMode;

    private decimal stopSlippage;
    private SlippageMode stopSlippageMode;

    private decimal triggerSlippage;
    private SlippageMode triggerSlippageMode;

    /// <summary>
    /// Only the auto stop/take modes are set to Percent; both slippage modes keep the enum's
    /// default value.
    /// </summary>
    public TradingSettings()
    {
        autoStopMode = AutoTakeStopMode.Percent;
        autoTakeMode = AutoTakeStopMode.Percent;
    }

    public decimal AutoStop
    {
        get => autoStop;
        set => autoStop = value;
    }

    public AutoTakeStopMode AutoStopMode
    {
        get => autoStopMode;
        set => autoStopMode = value;
    }

    public decimal AutoTake
    {
        get => autoTake;
        set => autoTake = value;
    }

    public AutoTakeStopMode AutoTakeMode
    {
        get => autoTakeMode;
        set => autoTakeMode = value;
    }

    public decimal StopSlippage
    {
        get => stopSlippage;
        set => stopSlippage = value;
    }

    public SlippageMode StopSlippageMode
    {
        get => stopSlippageMode;
        set => stopSlippageMode = value;
    }

    public decimal TriggerSlippage
    {
        get => triggerSlippage;
        set => triggerSlippage = value;
    }

    public SlippageMode TriggerSlippageMode
    {
        get => triggerSlippageMode;
        set => triggerSlippageMode = value;
    }
}
