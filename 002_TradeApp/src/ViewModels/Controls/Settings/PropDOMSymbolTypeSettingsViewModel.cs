/*
 * Edits one symbol type's order-book display settings for the prop exchange and pushes each change
 * out to the open DOM windows. Property setters write the new value into the per-type config
 * (source), or into the exchange-wide config for the two big-volume multipliers, and then call one
 * of the Apply overloads. Apply walks every DOM from the docking manager and keeps only prop
 * symbols whose settings symbol type matches source. It skips values a DOM has overridden locally,
 * then calls SaveCurrentSettings to persist every prop DOM's settings. The isPropagating flag lets
 * full-scale volume, big volumes and multipliers update each other without cascading back.
 */
using System;
using System.Globalization;
using System.Linq;
using TradeApp.Core;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.TradingSystem.Exchanges.PropBraroro;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.ViewModels.Controls.Settings;

/// <summary>
/// Setters mutate the two config objects handed to the constructor in place, so other holders of
/// those objects see the edits immediately.
/// </summary>
internal sealed class PropDOMSymbolTypeSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Lower bound used only by EnsureMultiplier1IsInRange and EnsureMultiplier2IsInRange; the
    /// multiplier setters themselves accept smaller values.
    /// </summary>
    private const decimal MinMultiplier = 0.1m;

    /// <summary>
    /// The multiplier setters cap the factor by this when computing a big volume, and the Ensure
    /// methods clamp the stored multiplier to it.
    /// </summary>
    private const decimal MaxMultiplier = 50m;

    /// <summary>
    /// Holds BigVolume1Multiplier and BigVolume2Multiplier; the multiplier properties read and
    /// write them here rather than on source.
    /// </summary>
    private readonly PropBraroroDOMExchangeConfig exchangeConfig;

    /// <summary>
    /// Holds every other value, plus the SettingsSymbolType that both Apply overloads match DOMs
    /// against.
    /// </summary>
    private readonly PropDOMExchangeBySymbolTypeConfig source;

    /// <summary>
    /// True while one setter writes a dependent property. The dependent setter then stores and
    /// applies its value but does not cascade: a big-volume setter keeps its multiplier, and a
    /// multiplier setter neither recomputes the big volume nor rejects null.
    /// </summary>
    private bool isPropagating;

    public PropDOMSymbolTypeSettingsViewModel(
        PropBraroroDOMExchangeConfig exchangeConfig,
        PropDOMExchangeBySymbolTypeConfig source)
    {
        this.exchangeConfig = exchangeConfig;
        this.source = source;
    }

    public decimal? FullScaleVolume
    {
        get => this.source.FullScaleVolume;
        set
        {
            if (value == this.source.FullScaleVolume)
                return;

            // A cleared field is stored as 0, and that 0 is what gets applied to the DOMs.
            value ??= 0;
            this.source.FullScaleVolume = value.Value;
            // Rescales both big volumes from their multipliers. Example: a new full scale of 200
            // with BigVolume1Multiplier 1.5 sets BigVolume1 to 300, while a null multiplier leaves
            // that big volume unchanged. Unlike in the multiplier setters, the factor is not
            // capped by MaxMultiplier here.
            if (!this.isPropagating)
            {
                // Set so the BigVolume setters do not clear the multipliers being used to compute
                // them.
                this.isPropagating = true;
                if (this.BigVolume1Multiplier.HasValue)
                    this.BigVolume1 = value.Value * this.BigVolume1Multiplier.Value;

                if (this.BigVolume2Multiplier.HasValue)
                    this.BigVolume2 = value.Value * this.BigVolume2Multiplier.Value;

                this.isPropagating = false;
            }

            // Runs after the big volumes have already applied and saved their own values through
            // their setters, so one full-scale edit can save settings up to three times.
            this.Apply(DOMExchangeSettingsType.FullScaleVolume, value.Value);
            this.RaisePropertyChanged(nameof(this.FullScaleVolume));
        }
    }

    public decimal? BigVolume1Multiplier
    {
        get => this.exchangeConfig.BigVolume1Multiplier;
        set
        {
            if (value == this.exchangeConfig.BigVolume1Multiplier)
                return;

            // Kept to restore a rejected null, and passed to Apply so DOMs still holding this old
            // multiplier are updated even if their big volume is set locally.
            var oldValue = this.exchangeConfig.BigVolume1Multiplier;
            this.exchangeConfig.BigVolume1Multiplier = value;
            // A user edit to null is rejected by restoring oldValue. When BigVolume1 calls this
            // setter with isPropagating set, null is accepted, which detaches the multiplier.
            if (!this.isPropagating)
            {
                if (value.HasValue)
                {
                    this.isPropagating = true;
                    decimal? fullScaleVolume = this.FullScaleVolume;
                    // Only the computed volume is capped: a multiplier of 60 with full scale 100
                    // gives BigVolume1 5000, while 60 stays stored until
                    // EnsureMultiplier1IsInRange clamps it.
                    var multiplier = Math.Min(value.Value, MaxMultiplier);
                    // A null full scale yields null, which the BigVolume1 setter turns into 0.
                    this.BigVolume1 = fullScaleVolume.HasValue ? fullScaleVolume.GetValueOrDefault() * multiplier : null;
                    this.isPropagating = false;
                }
                else
                {
                    this.exchangeConfig.BigVolume1Multiplier = oldValue;
                    // Raising the change makes the bound view re-read the restored value and drop
                    // the empty input. Nothing is applied or saved on this path.
                    this.RaisePropertyChanged(nameof(this.BigVolume1Multiplier));
                    return;
                }
            }

            // Resolves to the object overload because value is a decimal?, and that overload
            // recomputes each DOM's USD big volume from its own full scale.
            this.Apply(DOMExchangeSettingsType.BigVolume1Multiplier, value, oldValue);
            this.RaisePropertyChanged(nameof(this.BigVolume1Multiplier));
        }
    }

    public decimal? BigVolume1
    {
        get => this.source.BigVolume1;
        set
        {
            if (value == this.source.BigVolume1)
                return;

            value ??= 0;
            this.source.BigVolume1 = value.Value;
            // A big volume typed in directly detaches it from its multiplier: with isPropagating
            // set, the multiplier setter stores null and applies that null to the DOMs.
            if (!this.isPropagating)
            {
                this.isPropagating = true;
                this.BigVolume1Multiplier = null;
                this.isPropagating = false;
            }

            // Resolves to the decimal overload, which writes lots and USD together.
            this.Apply(DOMExchangeSettingsType.BigVolume1, value.Value);
            this.RaisePropertyChanged(nameof(this.BigVolume1));
        }
    }

    /// <summary>
    /// Mirrors BigVolume1Multiplier for the second threshold, with the same null rejection, cap and
    /// oldValue handling.
    /// </summary>
    public decimal? BigVolume2Multiplier
    {
        get => this.exchangeConfig.BigVolume2Multiplier;
        set
        {
            if (value == this.exchangeConfig.BigVolume2Multiplier)
                return;

            var oldValue = this.exchangeConfig.BigVolume2Multiplier;
            this.exchangeConfig.BigVolume2Multiplier = value;
            if (!this.isPropagating)
            {
                if (value.HasValue)
                {
                    this.isPropagating = true;
                    decimal? fullScaleVolume = this.FullScaleVolume;
                    var multiplier = Math.Min(value.Value, MaxMultiplier);
                    this.BigVolume2 = fullScaleVolume.HasValue ? fullScaleVolume.GetValueOrDefault() * multiplier : null;
                    this.isPropagating = false;
                }
                else
                {
                    this.exchangeConfig.BigVolume2Multiplier = oldValue;
                    this.RaisePropertyChanged(nameof(this.BigVolume2Multiplier));
                    return;
                }
            }

            this.Apply(DOMExchangeSettingsType.BigVolume2Multiplier, value, oldValue);
            this.RaisePropertyChanged(nameof(this.BigVolume2Multiplier));
        }
    }

    /// <summary>
    /// Mirrors BigVolume1, clearing BigVolume2Multiplier when edited directly.
    /// </summary>
    public decimal? BigVolume2
    {
        get => this.source.BigVolume2;
        set
        {
            if (value == this.source.BigVolume2)
                return;

            value ??= 0;
            this.source.BigVolume2 = value.Value;
            if (!this.isPropagating)
            {
                this.isPropagating = true;
                this.BigVolume2Multiplier = null;
                this.isPropagating = false;
            }

            this.Apply(DOMExchangeSettingsType.BigVolume2, value.Value);
            this.RaisePropertyChanged(nameof(this.BigVolume2));
        }
    }

    public bool IcebergDetection
    {
        get => this.source.IcebergDetection;
        set
        {
            if (value == this.source.IcebergDetection)
                return;

            this.source.IcebergDetection = value;
            this.Apply(DOMExchangeSettingsType.IcebergDetection, value);
            this.RaisePropertyChanged(nameof(this.IcebergDetection));
            // IsIcebergSettingsVisible reads the same field, so the view is told to re-read it as
            // well.
            this.RaisePropertyChanged(nameof(this.IsIcebergSettingsVisible));
        }
    }

    public int? IcebergMultiplier
    {
        get => this.source.IcebergMultiplier;
        set
        {
            if (value == this.source.IcebergMultiplier)
                return;

            var oldValue = this.source.IcebergMultiplier;
            // A cleared multiplier falls back to 2, and the stored value rather than the raw input
            // is applied.
            this.source.IcebergMultiplier = value ?? 2;
            this.Apply(DOMExchangeSettingsType.IcebergMultiplier, this.source.IcebergMultiplier, oldValue);
            this.RaisePropertyChanged(nameof(this.IcebergMultiplier));
        }
    }

    public long? IcebergMinVolume
    {
        get => this.source.IcebergMinVolume;
        set
        {
            if (value == this.source.IcebergMinVolume)
                return;

            // Both values go through int casts because the IcebergMinVolume case in Apply unboxes
            // newValue as int and compares the DOM's value against oldValue as int?.
            var oldValue = (int)this.source.IcebergMinVolume;
            this.source.IcebergMinVolume = value ?? 0;
            this.Apply(DOMExchangeSettingsType.IcebergMinVolume, (int)this.source.IcebergMinVolume, oldValue);
            this.RaisePropertyChanged(nameof(this.IcebergMinVolume));
        }
    }

    /// <summary>
    /// This and the next five setters share one shape: null becomes 0, the value is stored in
    /// source and pushed through the decimal Apply overload.
    /// </summary>
    public decimal? MinVolumeToHideDeals
    {
        get => this.source.MinVolumeToHideDeals;
        set
        {
            if (value == this.source.MinVolumeToHideDeals)
                return;

            value ??= 0;
            this.source.MinVolumeToHideDeals = value.Value;
            this.Apply(DOMExchangeSettingsType.MinVolumeToHideDeals, value.Value);
            this.RaisePropertyChanged(nameof(this.MinVolumeToHideDeals));
        }
    }

    public decimal? MinVolumeToHideVolumes
    {
        get => this.source.MinVolumeToHideVolumes;
        set
        {
            if (value == this.source.MinVolumeToHideVolumes)
                return;

            value ??= 0;
            this.source.MinVolumeToHideVolumes = value.Value;
            this.Apply(DOMExchangeSettingsType.MinVolumeToHideVolumes, value.Value);
            this.RaisePropertyChanged(nameof(this.MinVolumeToHideVolumes));
        }
    }

    public decimal? MinVolumeToRemoveDeals
    {
        get => this.source.MinVolumeToRemoveDeals;
        set
        {
            if (value == this.source.MinVolumeToRemoveDeals)
                return;

            value ??= 0;
            this.source.MinVolumeToRemoveDeals = value.Value;
            this.Apply(DOMExchangeSettingsType.MinVolumeToRemoveDeals, value.Value);
            this.RaisePropertyChanged(nameof(this.MinVolumeToRemoveDeals));
        }
    }

    public decimal? FullScaleVolumeByVolume
    {
        get => this.source.FullScaleVolumeByVolume;
        set
        {
            if (value == this.source.FullScaleVolumeByVolume)
                return;

            value ??= 0;
            this.source.FullScaleVolumeByVolume = value.Value;
            // Note the settings type here is ClustersByVolumeFullScale, which routes to the
            // clusters-by-volume config.
            this.Apply(DOMExchangeSettingsType.ClustersByVolumeFullScale, value.Value);
            this.RaisePropertyChanged(nameof(this.FullScaleVolumeByVolume));
        }
    }

    public decimal? FullScaleVolumeByDelta
    {
        get => this.source.FullScaleVolumeByDelta;
        set
        {
            if (value == this.source.FullScaleVolumeByDelta)
                return;

            value ??= 0;
            this.source.FullScaleVolumeByDelta = value.Value;
            this.Apply(DOMExchangeSettingsType.ClustersByDeltaFullScale, value.Value);
            this.RaisePropertyChanged(nameof(this.FullScaleVolumeByDelta));
        }
    }

    public decimal? FullScaleVolumeByBidAsk
    {
        get => this.source.FullScaleVolumeByBidAsk;
        set
        {
            if (value == this.source.FullScaleVolumeByBidAsk)
                return;

            value ??= 0;
            this.source.FullScaleVolumeByBidAsk = value.Value;
            this.Apply(DOMExchangeSettingsType.ClustersByBidAskFullScale, value.Value);
            this.RaisePropertyChanged(nameof(this.FullScaleVolumeByBidAsk));
        }
    }

    /// <summary>
    /// View-only state that is neither stored in a config nor applied to DOMs; it only toggles
    /// IsManualSettingsVisible.
    /// </summary>
    private bool isAutoPopulateVolumesEnabled;
    public bool IsAutoPopulateVolumesEnabled
    {
        get => this.isAutoPopulateVolumesEnabled;
        set
        {
            if (this.isAutoPopulateVolumesEnabled == value) return;
            this.isAutoPopulateVolumesEnabled = value;
            this.RaisePropertyChanged(nameof(this.IsAutoPopulateVolumesEnabled));
            this.RaisePropertyChanged(nameof(this.IsManualSettingsVisible));
        }
    }

    public bool IsManualSettingsVisible => !this.IsAutoPopulateVolumesEnabled;

    public bool IsIcebergSettingsVisible => this.source.IcebergDetection;

    /// <summary>
    /// Clamps the stored multiplier to the range 0.1 to 50 and rounds it to one decimal: 0.04
    /// becomes 0.1, 75 becomes 50, 2.34 becomes 2.3, and null stays null. Midpoints round to even,
    /// Math.Round's default, so 2.25 becomes 2.2. The result goes through the setter, so a changed
    /// value also recomputes BigVolume1 and is applied.
    /// </summary>
    public void EnsureMultiplier1IsInRange()
    {
        this.BigVolume1Multiplier = this.BigVolume1Multiplier switch
        {
            not null when this.BigVolume1Multiplier.GetValueOrDefault() < MinMultiplier => MinMultiplier,
            > MaxMultiplier => MaxMultiplier,
            _ => this.BigVolume1Multiplier != null ? Math.Round(this.BigVolume1Multiplier.Value, 1) : null
        };
    }

    /// <summary>
    /// Same clamping and rounding as EnsureMultiplier1IsInRange, for the second multiplier.
    /// </summary>
    public void EnsureMultiplier2IsInRange()
    {
        this.BigVolume2Multiplier = this.BigVolume2Multiplier switch
        {
            not null when this.BigVolume2Multiplier.GetValueOrDefault() < MinMultiplier => MinMultiplier,
            > MaxMultiplier => MaxMultiplier,
            _ => this.BigVolume2Multiplier != null ? Math.Round(this.BigVolume2Multiplier.Value, 1) : null
        };
    }

    /// <summary>
    /// Persists settings for every DOM on the prop exchange regardless of symbol type, keyed by the
    /// symbol's hash code.
    /// </summary>
    private static void SaveCurrentSettings()
    {
        foreach (var dom in ProgramCore.DockingManager.GetDOMs())
        {
            var symbol = dom.Symbol;
            // Filters only by exchange, so DOMs of other symbol types are saved too.
            if (symbol == null || symbol.Exchange != Braroro.Enums.ExchangeType.Prop)
                continue;

            var symbolHashCode = symbol.GetHashCode();
            // The key is also passed to Clone as an invariant-culture string, so its text does not
            // depend on the user's locale.
            Models.Configuration.DOM.DOMUserConfig.AddOrUpdateSettings(
                symbolHashCode,
                dom.UserSettings.Clone(symbolHashCode.ToString(CultureInfo.InvariantCulture)),
                needSave: true);
        }
    }

    /// <summary>
    /// Leaves a clusters config untouched if either its lot or USD full scale was set locally;
    /// otherwise writes both.
    /// </summary>
    private static void SetFullScaleVolumeIfNotOverridden(
        Models.TradingSystem.Symbol symbol,
        Models.Configuration.DOM.ClustersConfig subConfig,
        decimal lots)
    {
        if (subConfig.IsFullScaleVolumeSetLocally || subConfig.IsFullScaleVolumeInUSDSetLocally)
            return;

        subConfig.FullScaleVolume = lots;
        // USD is rounded up to a whole unit: if the conversion gives 130.4, 131 is stored.
        subConfig.FullScaleVolumeInUSD = Math.Ceiling(symbol.GetUSDFromLots(lots));
    }

    /// <summary>
    /// Handles the lot-valued settings. Each case writes the lot field and its USD twin, and skips
    /// DOMs where either one was set locally. The three general-config cases also skip DOMs with
    /// AutoPopulateVolumes, whereas the deals and clusters cases do not check it.
    /// </summary>
    private void Apply(DOMExchangeSettingsType settingsType, decimal newValueInLots)
    {
        foreach (var dom in ProgramCore.DockingManager.GetDOMs())
        {
            var symbol = dom.Symbol;
            // Only prop symbols of the same settings symbol type as source are affected; every
            // other DOM is skipped.
            if (symbol == null ||
                symbol is not Models.TradingSystem.Exchanges.PropBraroro.Instruments.PropBraroroSymbol propSymbol ||
                PropBraroroDOMExchangeConfig.GetPropSettingsSymbolType(propSymbol) != this.source.SettingsSymbolType)
            {
                continue;
            }

            switch (settingsType)
            {
                case DOMExchangeSettingsType.FullScaleVolume:
                    // The property pattern skips DOMs that have no GeneralConfig.
                    if (dom.UserSettings.GeneralConfig is not { } fsConfig) continue;
                    if (fsConfig.IsFullScaleVolumeSetLocally || fsConfig.IsFullScaleVolumeInUSDSetLocally) continue;
                    if (fsConfig.AutoPopulateVolumes) continue;
                    dom.UserSettings.GeneralConfig.FullScaleVolume = newValueInLots;
                    // Rounded up like the clusters helper, so a conversion of 130.4 is stored as
                    // 131.
                    dom.UserSettings.GeneralConfig.FullScaleVolumeInUSD = Math.Ceiling(symbol.GetUSDFromLots(newValueInLots));
                    break;

                case DOMExchangeSettingsType.BigVolume1:
                    if (dom.UserSettings.GeneralConfig is not { } bv1Config) continue;
                    if (bv1Config.IsBigVolume1SetLocally || bv1Config.IsBigVolume1InUSDSetLocally) continue;
                    if (bv1Config.AutoPopulateVolumes) continue;
                    dom.UserSettings.GeneralConfig.BigVolume1 = newValueInLots;
                    dom.UserSettings.GeneralConfig.BigVolume1InUSD = Math.Ceiling(symbol.GetUSDFromLots(newValueInLots));
                    break;

                case DOMExchangeSettingsType.BigVolume2:
                    if (dom.UserSettings.GeneralConfig is not { } bv2Config) continue;
                    if (bv2Config.IsBigVolume2SetLocally || bv2Config.IsBigVolume2InUSDSetLocally) continue;
                    if (bv2Config.AutoPopulateVolumes) continue;
                    dom.UserSettings.GeneralConfig.BigVolume2 = newValueInLots;
                    dom.UserSettings.GeneralConfig.BigVolume2InUSD = Math.Ceiling(symbol.GetUSDFromLots(newValueInLots));
                    break;

                case DOMExchangeSettingsType.MinVolumeToHideDeals:
                    // Deals settings do not depend on auto-populated volumes, so only the
                    // local-override flags are checked.
                    if (dom.UserSettings.DealsConfig is not { } mthdConfig) continue;
                    if (mthdConfig.IsMinVolumeToHideDealsSetLocally || mthdConfig.IsMinVolumeToHideDealsInUSDSetLocally) continue;
                    dom.UserSettings.DealsConfig.MinVolumeToHideDeals = newValueInLots;
                    dom.UserSettings.DealsConfig.MinVolumeToHideDealsInUSD = Math.Ceiling(symbol.GetUSDFromLots(newValueInLots));
                    break;

                case DOMExchangeSettingsType.MinVolumeToHideVolumes:
                    if (dom.UserSettings.DealsConfig is not { } mthvConfig) continue;
                    if (mthvConfig.IsMinVolumeToHideVolumesSetLocally || mthvConfig.IsMinVolumeToHideVolumesInUSDSetLocally) continue;
                    dom.UserSettings.DealsConfig.MinVolumeToHideVolumes = newValueInLots;
                    dom.UserSettings.DealsConfig.MinVolumeToHideVolumesInUSD = Math.Ceiling(symbol.GetUSDFromLots(newValueInLots));
                    break;

                case DOMExchangeSettingsType.MinVolumeToRemoveDeals:
                    if (dom.UserSettings.DealsConfig is not { } mtrdConfig) continue;
                    if (mtrdConfig.IsMinVolumeToRemoveDealsSetLocally || mtrdConfig.IsMinVolumeToRemoveDealsInUSDSetLocally) continue;
                    dom.UserSettings.DealsConfig.MinVolumeToRemoveDeals = newValueInLots;
                    dom.UserSettings.DealsConfig.MinVolumeToRemoveDealsInUSD = Math.Ceiling(symbol.GetUSDFromLots(newValueInLots));
                    break;

                // The three clusters full scales share SetFullScaleVolumeIfNotOverridden,
                // differing only in which sub-config is passed.
                case DOMExchangeSettingsType.ClustersByDeltaFullScale:
                    SetFullScaleVolumeIfNotOverridden(symbol, dom.UserSettings.ClustersByDeltaConfig, newValueInLots);
                    break;

                case DOMExchangeSettingsType.ClustersByBidAskFullScale:
                    SetFullScaleVolumeIfNotOverridden(symbol, dom.UserSettings.ClustersByBidAskConfig, newValueInLots);
                    break;

                case DOMExchangeSettingsType.ClustersByVolumeFullScale:
                    SetFullScaleVolumeIfNotOverridden(symbol, dom.UserSettings.ClustersByVolumeConfig, newValueInLots);
                    break;
            }
        }

        // Saves once per call, after all matching DOMs have been updated.
        SaveCurrentSettings();
    }

    /// <summary>
    /// Handles the non-lot settings by unboxing newValue, and oldValue where used, to the exact
    /// type each case expects; a boxed value of another type would fail the cast.
    /// </summary>
    private void Apply(DOMExchangeSettingsType settingsType, object newValue, object oldValue = null)
    {
        foreach (var dom in ProgramCore.DockingManager.GetDOMs())
        {
            var symbol = dom.Symbol;
            if (symbol == null ||
                symbol is not Models.TradingSystem.Exchanges.PropBraroro.Instruments.PropBraroroSymbol propSymbol ||
                PropBraroroDOMExchangeConfig.GetPropSettingsSymbolType(propSymbol) != this.source.SettingsSymbolType)
            {
                continue;
            }

            switch (settingsType)
            {
                // The settings from here to IsDeltaColorizing are skipped only when their own
                // local flag is set, and the value is copied as is.
                case DOMExchangeSettingsType.Accuracy:
                    if (dom.UserSettings.GeneralConfig.IsAccuracySetLocally)
                        continue;

                    dom.UserSettings.GeneralConfig.Accuracy = (byte)newValue;
                    break;

                case DOMExchangeSettingsType.MinimizeVolume:
                    if (dom.UserSettings.GeneralConfig.IsMinimizeVolumeSetLocally)
                        continue;

                    dom.UserSettings.GeneralConfig.MinimizeVolume = (bool)newValue;
                    break;

                case DOMExchangeSettingsType.AggregateDeals:
                    if (dom.UserSettings.DealsConfig.IsAggregateDealsSetLocally)
                        continue;

                    dom.UserSettings.DealsConfig.AggregateDeals = (bool)newValue;
                    break;

                case DOMExchangeSettingsType.AggregateDealsRange:
                    if (dom.UserSettings.DealsConfig.IsAggregateDealsRangeSetLocally)
                        continue;

                    dom.UserSettings.DealsConfig.AggregateDealsRange = (int)newValue;
                    break;

                case DOMExchangeSettingsType.IsDeltaColorizing:
                    if (dom.UserSettings.ClustersByVolumeConfig.IsDeltaColorizingSetLocally)
                        continue;

                    dom.UserSettings.ClustersByVolumeConfig.IsDeltaColorizing = (bool)newValue;
                    break;

                case DOMExchangeSettingsType.BigVolume1Multiplier:
                    // A DOM is skipped only when a big-volume value is set locally and its
                    // multiplier differs from the old shared one. Example: a DOM with BigVolume1
                    // set locally but multiplier still 1.5, the old shared value, is updated to
                    // the new multiplier.
                    if (dom.UserSettings.GeneralConfig is not { IsBigVolume1InUSDSetLocally: false, IsBigVolume1SetLocally: false } &&
                        dom.UserSettings.GeneralConfig.BigVolume1Multiplier != (decimal?)oldValue)
                    {
                        continue;
                    }

                    dom.UserSettings.GeneralConfig.BigVolume1Multiplier = (decimal?)newValue;
                    // A USD value is recomputed only when a multiplier exists or volumes are
                    // auto-populated. Example: FullScaleVolumeInUSD 1000 with multiplier 1.5 gives
                    // 1500, and with a null multiplier under auto-populate it gives 1000.
                    if (dom.UserSettings.GeneralConfig.AutoPopulateVolumes || dom.UserSettings.GeneralConfig.BigVolume1Multiplier.HasValue)
                    {
                        dom.UserSettings.GeneralConfig.BigVolume1InUSD =
                            dom.UserSettings.GeneralConfig.FullScaleVolumeInUSD * (dom.UserSettings.GeneralConfig.BigVolume1Multiplier ?? 1m);

                        dom.UserSettings.GeneralConfig.UpdateLotsAndUSDValues(dom.Symbol);
                    }

                    break;

                case DOMExchangeSettingsType.BigVolume2Multiplier:
                    if (dom.UserSettings.GeneralConfig is not { IsBigVolume2InUSDSetLocally: false, IsBigVolume2SetLocally: false } &&
                        dom.UserSettings.GeneralConfig.BigVolume2Multiplier != (decimal?)oldValue)
                    {
                        continue;
                    }

                    dom.UserSettings.GeneralConfig.BigVolume2Multiplier = (decimal?)newValue;
                    if (dom.UserSettings.GeneralConfig.AutoPopulateVolumes || dom.UserSettings.GeneralConfig.BigVolume2Multiplier.HasValue)
                    {
                        // A null multiplier defaults to 2 here rather than 1, so a
                        // FullScaleVolumeInUSD of 1000 gives 2000.
                        dom.UserSettings.GeneralConfig.BigVolume2InUSD =
                            dom.UserSettings.GeneralConfig.FullScaleVolumeInUSD * (dom.UserSettings.GeneralConfig.BigVolume2Multiplier ?? 2);

                        dom.UserSettings.GeneralConfig.UpdateLotsAndUSDValues(dom.Symbol);
                    }

                    break;

                case DOMExchangeSettingsType.IcebergDetection:
                    if (dom.UserSettings.GeneralConfig.IsIcebergDetectionSetLocally)
                        continue;

                    dom.UserSettings.GeneralConfig.IcebergDetection = (bool)newValue;
                    break;

                case DOMExchangeSettingsType.IcebergMultiplier:
                    // Uses the same rule as the multipliers: a locally set iceberg multiplier is
                    // still overwritten when it equals the old shared value.
                    if (dom.UserSettings.GeneralConfig is not { IsIcebergMultiplierSetLocally: false } &&
                        dom.UserSettings.GeneralConfig.IcebergMultiplier != (int?)oldValue)
                    {
                        continue;
                    }

                    dom.UserSettings.GeneralConfig.IcebergMultiplier = (int)newValue;
                    break;

                case DOMExchangeSettingsType.IcebergMinVolume:
                    // Uses the same local-flag-or-old-value rule as IcebergMultiplier.
                    if (dom.UserSettings.GeneralConfig is not { IsIcebergMinVolumeSetLocally: false } &&
                        dom.UserSettings.GeneralConfig.IcebergMinVolume != (int?)oldValue)
                    {
                        continue;
                    }

                    dom.UserSettings.GeneralConfig.IcebergMinVolume = (int)newValue;
                    break;
            }
        }

        // Persists every prop DOM, including those skipped above because of local overrides.
        SaveCurrentSettings();
    }
}
