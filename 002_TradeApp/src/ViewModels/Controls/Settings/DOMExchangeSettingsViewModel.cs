/*
 * Binds one exchange's order-book (DOM) settings screen to the BaseDOMExchangeConfig held in
 * _source. Most volume thresholds have separate spot and futures values. Each setter ignores an
 * unchanged value, writes the new one into _source, and passes it to one of the two Apply
 * overloads. Apply copies it into every open DOM whose symbol's base exchange matches and whose
 * own value is not set locally, then queues a settings snapshot through SaveToDOMUserConfig. The
 * _loading re-entry flag keeps the big-volume multipliers and the explicit big volumes consistent.
 * Density-lifetime thresholds are clamped to per-exchange defaults and tracked with invalid flags,
 * and INotifyDataErrorInfo messages are kept per property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.VolumeDensity;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Controls.Settings;

/// <summary>
/// Per-exchange DOM settings, applied to all open orderbooks of that exchange.
/// </summary>
internal sealed class DOMExchangeSettingsViewModel : ViewModelBase, INotifyDataErrorInfo
{
    /// <summary>
    /// Lower bound that EnsureMultiplier1IsInRange and EnsureMultiplier2IsInRange raise a
    /// big-volume multiplier to.
    /// </summary>
    private const decimal MinBigVolumeMultiplier = 0.1m;

    /// <summary>
    /// Upper bound for the same clamp. The multiplier setters separately cap with a literal 50 when
    /// deriving big volumes.
    /// </summary>
    private const decimal MaxBigVolumeMultiplier = 50m;

    /// <summary>
    /// True when DensityLifetimeThresholds has a default for this exchange for spot, futures or
    /// both.
    /// </summary>
    public bool IsDensityLifetimeSupported =>
        DensityLifetimeThresholds.TryGetDefault(_source.ExchangeType, SymbolType.Spot, out _)
     || DensityLifetimeThresholds.TryGetDefault(_source.ExchangeType, SymbolType.Future, out _);

    public decimal? DensityLifetimeMinFullPriceSpot
    {
        // Reads straight from the spot symbol-type config. The cast assumes that config is a
        // DOMExchangeBySymbolTypeConfig, while the update path tests the type and does nothing for
        // any other.
        get => ((DOMExchangeBySymbolTypeConfig)_source.GetSymbolTypeSettings(SymbolType.Spot)).DensityLifetimeMinFullPriceInUSD;
        // Writes go through UpdateDensityLifetimeMinFullPrice, which clamps, saves and raises the
        // change notification; this setter raises nothing itself.
        set => UpdateDensityLifetimeMinFullPrice(SymbolType.Spot, value);
    }

    public decimal? DensityLifetimeMinFullPriceFutures
    {
        // Futures counterpart of the spot threshold, read from the futures symbol-type config with
        // the same cast.
        get => ((DOMExchangeBySymbolTypeConfig)_source.GetSymbolTypeSettings(SymbolType.Future)).DensityLifetimeMinFullPriceInUSD;
        set => UpdateDensityLifetimeMinFullPrice(SymbolType.Future, value);
    }

    /// <summary>
    /// Set when the user cleared the spot threshold. The stored value stays as it was until a
    /// non-null entry arrives or NormalizeDensityLifetimeMinFullPrice runs.
    /// </summary>
    public bool IsDensityLifetimeMinFullPriceSpotInvalid
    {
        get => _isSpotInvalid;
        private set => _isSpotInvalid = value;
    }

    public bool IsDensityLifetimeMinFullPriceFuturesInvalid
    {
        get => _isFuturesInvalid;
        private set => _isFuturesInvalid = value;
    }

    /// <summary>
    /// Combined flag. UpdateDensityLifetimeMinFullPrice raises it alongside the per-type flag so
    /// bindings to either one re-read.
    /// </summary>
    public bool IsDensityLifetimeMinFullPriceInvalid
        => IsDensityLifetimeMinFullPriceSpotInvalid || IsDensityLifetimeMinFullPriceFuturesInvalid;

    /// <summary>
    /// Rebuilt from the localized template on every read. OnLanguageChanged raises it so the text
    /// follows the current language.
    /// </summary>
    public string DensityLifetimeMinFullPriceHint => BuildDensityLifetimeMinFullPriceHint();

    /// <summary>
    /// Set in the constructor: true unless the exchange's spot market data provider is a
    /// BaseRootMarketDataProvider.
    /// </summary>
    public bool HasSpot { get; init; }

    public bool HasFutures { get; init; }

    /// <summary>
    /// Filled by the constructor only when the exchange supports depth updates and its provider
    /// returns both descriptions and infos. Otherwise it stays null, which FuturesDepthUpdate
    /// checks.
    /// </summary>
    public List<DOMDepthInfoViewModel> FuturesDepthsSource { get; init; }

    public List<DOMDepthInfoViewModel> SpotDepthsSource { get; init; }

    public bool HasDepthUpdateVisible { get; init; }

    /// <summary>
    /// Localized in the constructor, picking the combined-depth text when the provider reports
    /// HasCombinedDepth. It stays empty when depth updates are unsupported.
    /// </summary>
    public string OrderbookDepthHint { get; init; } = string.Empty;

    public bool IsFuturesDepthUpdateVisible { get; init; }

    public bool IsSpotDepthUpdateVisible { get; init; }

    #region Общие настройки

    //The volume (in USD) that you set as a full-scale for cluster color.
    //If some cluster volume will be larger, it will have maximum color value.
    //If cluster volume is smaller, the color value will be less then maximum.
    public decimal? FullScaleVolumeSpot
    {
        // Shows the effective value resolved by the spot symbol-type config.
        get => _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolume;

        set
        {
            decimal? newValue = value;

            // A null input never equals a stored decimal, so clearing the box falls through and
            // stores 0. Typing the current number again returns without applying or saving.
            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolume)
                return;

            // Empty input becomes 0, so the non-nullable config value and the USD-to-lots
            // conversion in Apply always get a number.
            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolume = value.Value;

            // On a user edit, both spot big volumes are rescaled by their multipliers. _loading is
            // held so the BigVolume setters below do not clear the multipliers as they would for a
            // manual edit. Example: full scale 20,000 with multiplier 1.5 gives BigVolume1Spot
            // 30,000.
            if (!_loading)
            {
                _loading = true;

                // A null multiplier means that big volume was set by hand, so it is left
                // untouched.
                if (BigVolume1Multiplier != null)
                    BigVolume1Spot = value.Value * BigVolume1Multiplier.Value;

                if (BigVolume2Multiplier != null)
                    BigVolume2Spot = value.Value * BigVolume2Multiplier.Value;

                _loading = false;
            }

            // Runs after the big volumes are rescaled, so each open spot DOM also gets the new
            // full scale converted to its lots.
            Apply(
                DOMExchangeSettingsType.FullScaleVolume,
                SymbolType.Spot,
                value.Value);

            RaisePropertyChanged(nameof(FullScaleVolumeSpot));
        }
    }

    /// <summary>
    /// Futures counterpart of FullScaleVolumeSpot, with the same null handling and multiplier
    /// rescaling, and it touches only futures DOMs.
    /// </summary>
    public decimal? FullScaleVolumeFutures
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolume;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolume)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolume = value.Value;

            if (!_loading)
            {
                _loading = true;

                if (BigVolume1Multiplier != null)
                    BigVolume1Futures = value.Value * BigVolume1Multiplier.Value;

                if (BigVolume2Multiplier != null)
                    BigVolume2Futures = value.Value * BigVolume2Multiplier.Value;

                _loading = false;
            }

            Apply(
                DOMExchangeSettingsType.FullScaleVolume,
                SymbolType.Future,
                value.Value);

            RaisePropertyChanged(nameof(FullScaleVolumeFutures));
        }
    }

    /// <summary>
    /// One multiplier shared by spot and futures. A non-null value derives both BigVolume1 values
    /// from the matching full scale.
    /// </summary>
    public decimal? BigVolume1Multiplier
    {
        get => _source.BigVolume1Multiplier;

        set
        {
            // Captured before the write so Apply can tell which DOMs were still following the
            // previous exchange multiplier.
            decimal? oldValue = _source.BigVolume1Multiplier;

            if (value == _source.BigVolume1Multiplier)
                return;

            _source.BigVolume1Multiplier = value;

            // Outside a _loading pass, that is on a user edit, a null is refused: the old value is
            // restored and the view is told to re-read it. A null only sticks when a BigVolume1
            // setter clears the multiplier under _loading.
            if (!_loading)
            {
                if (value != null)
                {
                    _loading = true;


                    // The 50 cap applies to the derived volume only; the stored multiplier keeps
                    // the typed value until EnsureMultiplier1IsInRange runs. Example: multiplier
                    // 80 with spot full scale 10,000 gives BigVolume1Spot 500,000. _loading stops
                    // those setters from clearing the multiplier again.
                    BigVolume1Spot = FullScaleVolumeSpot * Math.Min(value.Value, 50);

                    BigVolume1Futures = FullScaleVolumeFutures * Math.Min(value.Value, 50);

                    _loading = false;
                }
                else
                {
                    _source.BigVolume1Multiplier = oldValue;
                    RaisePropertyChanged(nameof(BigVolume1Multiplier));
                    return;
                }
            }

            // Reached for user edits with a value and for nulls set under _loading, so DOMs also
            // receive a cleared multiplier when the user types an explicit big volume.
            Apply(
                DOMExchangeSettingsType.BigVolume1Multiplier,
                value,
                oldValue);

            RaisePropertyChanged(nameof(BigVolume1Multiplier));
        }
    }

    /// <summary>
    /// Explicit spot big volume. Editing it by hand switches the shared multiplier off.
    /// </summary>
    public decimal? BigVolume1Spot
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveBigVolume1;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveBigVolume1)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveBigVolume1 = value.Value;

            if (!_loading)
            {
                _loading = true;
                // A manual value means the volume no longer follows the full scale, so the
                // multiplier is cleared. _loading lets the multiplier setter accept the null and
                // apply it instead of restoring the old value.
                BigVolume1Multiplier = null;
                _loading = false;
            }

            // Applied to spot DOMs whether the change came from the user or from a multiplier or
            // full-scale rescale.
            Apply(
                DOMExchangeSettingsType.BigVolume1,
                SymbolType.Spot,
                value.Value);

            RaisePropertyChanged(nameof(BigVolume1Spot));
        }
    }

    /// <summary>
    /// Futures counterpart of BigVolume1Spot: a manual edit clears the shared multiplier in the
    /// same way.
    /// </summary>
    public decimal? BigVolume1Futures
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveBigVolume1;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveBigVolume1)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveBigVolume1 = value.Value;

            if (!_loading)
            {
                _loading = true;
                BigVolume1Multiplier = null;
                _loading = false;
            }

            Apply(
                DOMExchangeSettingsType.BigVolume1,
                SymbolType.Future,
                value.Value);

            RaisePropertyChanged(nameof(BigVolume1Futures));
        }
    }

    /// <summary>
    /// Same rules as BigVolume1Multiplier, for the second big-volume level.
    /// </summary>
    public decimal? BigVolume2Multiplier
    {
        get => _source.BigVolume2Multiplier;

        set
        {
            decimal? oldValue = _source.BigVolume2Multiplier;

            if (value == _source.BigVolume2Multiplier)
                return;

            _source.BigVolume2Multiplier = value;

            if (!_loading)
            {
                if (value != null)
                {
                    _loading = true;

                    BigVolume2Spot = FullScaleVolumeSpot * Math.Min(value.Value, 50);

                    BigVolume2Futures = FullScaleVolumeFutures * Math.Min(value.Value, 50);

                    _loading = false;
                }
                else
                {
                    _source.BigVolume2Multiplier = oldValue;
                    RaisePropertyChanged(nameof(BigVolume2Multiplier));
                    return;
                }
            }


            Apply(
                DOMExchangeSettingsType.BigVolume2Multiplier,
                value,
                oldValue);

            RaisePropertyChanged(nameof(BigVolume2Multiplier));
        }
    }

    /// <summary>
    /// Explicit spot value for the second level. A manual edit clears BigVolume2Multiplier through
    /// the same _loading handshake.
    /// </summary>
    public decimal? BigVolume2Spot
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveBigVolume2;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveBigVolume2)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveBigVolume2 = value.Value;

            if (!_loading)
            {
                _loading = true;
                BigVolume2Multiplier = null;
                _loading = false;
            }

            Apply(
                DOMExchangeSettingsType.BigVolume2,
                SymbolType.Spot,
                value.Value);

            RaisePropertyChanged(nameof(BigVolume2Spot));
        }
    }

    /// <summary>
    /// Futures counterpart of BigVolume2Spot.
    /// </summary>
    public decimal? BigVolume2Futures
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveBigVolume2;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveBigVolume2)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveBigVolume2 = value.Value;

            if (!_loading)
            {
                _loading = true;
                BigVolume2Multiplier = null;
                _loading = false;
            }

            Apply(
                DOMExchangeSettingsType.BigVolume2,
                SymbolType.Future,
                value.Value);

            RaisePropertyChanged(nameof(BigVolume2Futures));
        }
    }

    /// <summary>
    /// Same pattern as the full-scale setters, without any multiplier coupling. Apply stores the
    /// converted lots for these deal filters without rounding.
    /// </summary>
    public decimal? MinVolumeToHideDealsSpot
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveMinVolumeToHideDeals;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveMinVolumeToHideDeals)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveMinVolumeToHideDeals = value.Value;

            Apply(
                DOMExchangeSettingsType.MinVolumeToHideDeals,
                SymbolType.Spot,
                value.Value);

            RaisePropertyChanged(nameof(MinVolumeToHideDealsSpot));
        }
    }

    public decimal? MinVolumeToHideDealsFutures
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveMinVolumeToHideDeals;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveMinVolumeToHideDeals)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveMinVolumeToHideDeals = value.Value;

            Apply(
                DOMExchangeSettingsType.MinVolumeToHideDeals,
                SymbolType.Future,
                value.Value);

            RaisePropertyChanged(nameof(MinVolumeToHideDealsFutures));
        }
    }

    public decimal? MinVolumeToHideVolumesSpot
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveMinVolumeToHideVolumes;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveMinVolumeToHideVolumes)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveMinVolumeToHideVolumes = value.Value;

            Apply(
                DOMExchangeSettingsType.MinVolumeToHideVolumes,
                SymbolType.Spot,
                value.Value);

            RaisePropertyChanged(nameof(MinVolumeToHideVolumesSpot));
        }
    }

    public decimal? MinVolumeToHideVolumesFutures
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveMinVolumeToHideVolumes;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveMinVolumeToHideVolumes)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveMinVolumeToHideVolumes = value.Value;

            Apply(
                DOMExchangeSettingsType.MinVolumeToHideVolumes,
                SymbolType.Future,
                value.Value);

            RaisePropertyChanged(nameof(MinVolumeToHideVolumesFutures));
        }
    }

    public decimal? MinVolumeToRemoveDealsSpot
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveMinVolumeToRemoveDeals;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveMinVolumeToRemoveDeals)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveMinVolumeToRemoveDeals = value.Value;

            Apply(
                DOMExchangeSettingsType.MinVolumeToRemoveDeals,
                SymbolType.Spot,
                value.Value);

            RaisePropertyChanged(nameof(MinVolumeToRemoveDealsSpot));
        }
    }

    public decimal? MinVolumeToRemoveDealsFutures
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveMinVolumeToRemoveDeals;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveMinVolumeToRemoveDeals)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveMinVolumeToRemoveDeals = value.Value;

            Apply(
                DOMExchangeSettingsType.MinVolumeToRemoveDeals,
                SymbolType.Future,
                value.Value);

            RaisePropertyChanged(nameof(MinVolumeToRemoveDealsFutures));
        }
    }


    /// <summary>
    /// Exchange-wide flag with no spot/futures split, so it goes through the object-valued Apply
    /// overload.
    /// </summary>
    public bool MinimizeVolume
    {
        get => _source.MinimizeVolume;

        set
        {
            if (value == _source.MinimizeVolume)
                return;

            _source.MinimizeVolume = value;

            Apply(
                DOMExchangeSettingsType.MinimizeVolume,
                value);

            RaisePropertyChanged(nameof(MinimizeVolume));
        }
    }

    //Accuracy in digits after point. Unparsable input falls back to 6.
    public string Accuracy
    {
        // Formatted with the invariant culture, so the ordinal compare in the setter only matches
        // an identical invariant rendering.
        get => _source.Accuracy.ToString(CultureInfo.InvariantCulture);

        set
        {
            if (string.Equals(value, _source.Accuracy.ToString(CultureInfo.InvariantCulture),
                    StringComparison.Ordinal))
                return;

            byte newValue;

            // Empty or whitespace input means 0 digits.
            if (string.IsNullOrWhiteSpace(value))
            {
                newValue = 0;
            }
            else if (!byte.TryParse(value, out newValue))
            {
                newValue = 6;
            }

            _source.Accuracy = newValue;

            // The value is boxed as a byte, which matches the (byte) unboxing in Apply.
            Apply(
                DOMExchangeSettingsType.Accuracy,
                newValue);

            RaisePropertyChanged(nameof(Accuracy));
        }
    }

    public bool AggregateDeals
    {
        get => _source.AggregateDeals;

        set
        {
            if (value == _source.AggregateDeals)
                return;

            _source.AggregateDeals = value;

            Apply(
                DOMExchangeSettingsType.AggregateDeals,
                value);

            RaisePropertyChanged(nameof(AggregateDeals));
        }
    }

    /// <summary>
    /// Null input is stored as 0. Apply receives the value read back from _source, not the raw
    /// input.
    /// </summary>
    public int? AggregateDealsRange
    {
        get => _source.AggregateDealsRange;

        set
        {
            int? newValue = value;

            if (newValue == _source.AggregateDealsRange)
                return;

            value ??= 0;
            _source.AggregateDealsRange = value.Value;

            Apply(
                DOMExchangeSettingsType.AggregateDealsRange,
                _source.AggregateDealsRange);

            RaisePropertyChanged(nameof(AggregateDealsRange));
        }
    }

    /// <summary>
    /// Only the exchange config changes here. No Apply runs, so nothing is pushed to open DOMs or
    /// saved through SaveToDOMUserConfig.
    /// </summary>
    public bool ShowDealsLine
    {
        get => _source.ShowDealsLine;

        set
        {
            if (value == _source.ShowDealsLine)
                return;

            _source.ShowDealsLine = value;
            RaisePropertyChanged(nameof(ShowDealsLine));
        }
    }

    #endregion

    #region Настройки ClustersByVolume

    /// <summary>
    /// Exchange-wide flag applied to each DOM's ClustersByVolumeConfig unless that DOM set it
    /// locally.
    /// </summary>
    public bool IsDeltaColorizing
    {
        get => _source.IsDeltaColorizing;

        set
        {
            if (value == _source.IsDeltaColorizing)
                return;

            _source.IsDeltaColorizing = value;

            Apply(
                DOMExchangeSettingsType.IsDeltaColorizing,
                value);

            RaisePropertyChanged(nameof(IsDeltaColorizing));
            // Also raised for the gradient property, so bindings that depend on both re-read it
            // after delta colouring changes.
            RaisePropertyChanged(nameof(IsClustersGradientEnabled));
        }
    }

    public bool IsClustersGradientEnabled
    {
        get => _source.IsClustersGradientEnabled;

        set
        {
            if (value == _source.IsClustersGradientEnabled)
                return;

            _source.IsClustersGradientEnabled = value;

            Apply(
                DOMExchangeSettingsType.IsClustersGradientEnabled,
                value);

            RaisePropertyChanged(nameof(IsClustersGradientEnabled));
        }
    }

    /// <summary>
    /// Full scale for the by-volume cluster view. Apply hands it to SetFullScaleVolume with each
    /// matching DOM's ClustersByVolumeConfig.
    /// </summary>
    public decimal? FullScaleVolumeByVolumeSpot
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolumeByVolume;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolumeByVolume)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolumeByVolume = value.Value;

            Apply(
                DOMExchangeSettingsType.ClustersByVolumeFullScale,
                SymbolType.Spot,
                value.Value);

            RaisePropertyChanged(nameof(FullScaleVolumeByVolumeSpot));
        }
    }

    public decimal? FullScaleVolumeByVolumeFutures
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolumeByVolume;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolumeByVolume)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolumeByVolume = value.Value;

            Apply(
                DOMExchangeSettingsType.ClustersByVolumeFullScale,
                SymbolType.Future,
                value.Value);

            RaisePropertyChanged(nameof(FullScaleVolumeByVolumeFutures));
        }
    }

    #endregion

    #region Настройки ClustersByDelta

    /// <summary>
    /// Full scale for the by-delta cluster view, applied through SetFullScaleVolume with
    /// ClustersByDeltaConfig.
    /// </summary>
    public decimal? FullScaleVolumeByDeltaSpot
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolumeByDelta;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolumeByDelta)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolumeByDelta = value.Value;

            Apply(
                DOMExchangeSettingsType.ClustersByDeltaFullScale,
                SymbolType.Spot,
                value.Value);

            RaisePropertyChanged(nameof(FullScaleVolumeByDeltaSpot));
        }
    }

    public decimal? FullScaleVolumeByDeltaFutures
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolumeByDelta;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolumeByDelta)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolumeByDelta = value.Value;

            Apply(
                DOMExchangeSettingsType.ClustersByDeltaFullScale,
                SymbolType.Future,
                value.Value);

            RaisePropertyChanged(nameof(FullScaleVolumeByDeltaFutures));
        }
    }

    #endregion

    #region Настройки ClustersByBidAsk

    /// <summary>
    /// Full scale for the bid/ask cluster view, applied through SetFullScaleVolume with
    /// ClustersByBidAskConfig.
    /// </summary>
    public decimal? FullScaleVolumeByBidAskSpot
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolumeByBidAsk;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolumeByBidAsk)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Spot).EffectiveFullScaleVolumeByBidAsk = value.Value;

            Apply(
                DOMExchangeSettingsType.ClustersByBidAskFullScale,
                SymbolType.Spot,
                value.Value);

            RaisePropertyChanged(nameof(FullScaleVolumeByBidAskSpot));
        }
    }

    public decimal? FullScaleVolumeByBidAskFutures
    {
        get => _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolumeByBidAsk;

        set
        {
            decimal? newValue = value;

            if (newValue == _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolumeByBidAsk)
                return;

            value ??= 0;
            _source.GetSymbolTypeSettings(SymbolType.Future).EffectiveFullScaleVolumeByBidAsk = value.Value;

            Apply(
                DOMExchangeSettingsType.ClustersByBidAskFullScale,
                SymbolType.Future,
                value.Value);

            RaisePropertyChanged(nameof(FullScaleVolumeByBidAskFutures));
        }
    }

    #endregion

    #region обновление стакана

    /// <summary>
    /// Selected futures depth. The config's DepthUpdateInfo.DepthType is used as a position in
    /// FuturesDepthsSource, so that list must keep the order the constructor built.
    /// </summary>
    public DOMDepthInfoViewModel FuturesDepthUpdate
    {
        get
        {
            return FuturesDepthsSource == null
                ? null
                : FuturesDepthsSource[((DOMExchangeBySymbolTypeConfig)_source.GetSymbolTypeSettings(SymbolType.Future)).DepthUpdateInfo.DepthType];
        }

        set
        {
            // Ignored while IsLoading is set, when there is no list, or when the selection is
            // unchanged. Only the config is updated; this setter does not resubscribe the order
            // book, OnDepthChanged does that.
            if (FuturesDepthsSource == null || IsLoading ||
                value == FuturesDepthsSource[((DOMExchangeBySymbolTypeConfig)_source.GetSymbolTypeSettings(SymbolType.Future)).DepthUpdateInfo.DepthType])
                return;

            ((DOMExchangeBySymbolTypeConfig)_source.GetSymbolTypeSettings(SymbolType.Future)).DepthUpdateInfo = value.DepthInfo;

            RaisePropertyChanged(nameof(FuturesDepthUpdate));
        }
    }

    public DOMDepthInfoViewModel SpotDepthUpdate
    {
        get
        {
            // Unlike the futures getter, this also returns null when the spot config has no
            // DepthUpdateInfo yet.
            return SpotDepthsSource == null || ((DOMExchangeBySymbolTypeConfig)_source.GetSymbolTypeSettings(SymbolType.Spot)).DepthUpdateInfo ==
                null
                ? null
                : SpotDepthsSource[((DOMExchangeBySymbolTypeConfig)_source.GetSymbolTypeSettings(SymbolType.Spot)).DepthUpdateInfo.DepthType];
        }

        set
        {
            // A null selection is ignored, so this setter never clears DepthUpdateInfo. The
            // unchanged check compares against the current getter result.
            if (value == null || SpotDepthsSource == null || IsLoading ||
                value == SpotDepthUpdate)
                return;

            ((DOMExchangeBySymbolTypeConfig)_source.GetSymbolTypeSettings(SymbolType.Spot)).DepthUpdateInfo = value.DepthInfo;

            RaisePropertyChanged(nameof(SpotDepthUpdate));
        }
    }

    #endregion

    #region Ошибка поля ввода

    /// <summary>
    /// True while any property has at least one message from AddDataError.
    /// </summary>
    public bool HasErrors => _totalPropertyErrors.Count != 0;

    #endregion

    #region Экспериментальные настройки

    // Поддержка экспериментального стакана
    public bool IsSupportExperimentalMarketOrderBook
    {
        // Only stored in the exchange config; no reconnect happens here.
        get => _source.IsSupportExperimentalDom;

        set
        {
            if (value == _source.IsSupportExperimentalDom)
                return;

            _source.IsSupportExperimentalDom = value;

            RaisePropertyChanged(nameof(IsSupportExperimentalMarketOrderBook));
        }
    }

    // Флаг использования экспериментального стакана
    public bool IsExperimentalMarketOrderBook
    {
        get => _source.IsExperimentalDom;

        // Changing the flag reconnects market data for two fixed ExchangeStorage entries, whatever
        // exchange this view model is for.
        set
        {
            if (value == _source.IsExperimentalDom)
                return;

            _source.IsExperimentalDom = value;

            // The returned tasks are not awaited, so the setter returns before reconnection
            // finishes.
            TradingCore.ExchangeStorage[Braroro.Enums.ExchangeType.Binance].ReconnectMarketDataAsync().ConfigureAwait(false);
            TradingCore.ExchangeStorage[Braroro.Enums.ExchangeType.BinanceBraroro].ReconnectMarketDataAsync().ConfigureAwait(false);
            RaisePropertyChanged(nameof(IsExperimentalMarketOrderBook));
        }
    }

    #endregion

    /// <summary>
    /// Set from outside this class. While it is true, the depth setters and the density-threshold
    /// updates ignore writes. It is separate from the private _loading flag.
    /// </summary>
    internal bool IsLoading { get; set; }

    /// <summary>
    /// Static and shared by all instances. Every SaveToDOMUserConfig call from this class goes
    /// through it.
    /// </summary>
    private static readonly DeferredExecutor _densityLifetimeMinFullPriceSaveScheduler = new(200);
    private readonly BaseDOMExchangeConfig _source;

    /// <summary>
    /// Maps a property name to its error messages for INotifyDataErrorInfo. A name is present only
    /// while it has messages.
    /// </summary>
    private readonly Dictionary<string, List<string>> _totalPropertyErrors = new();
    /// <summary>
    /// Re-entry guard between the full-scale, multiplier and big-volume setters. It is true while
    /// one of them writes another, so the inner setter skips its own coupling step.
    /// </summary>
    private bool _loading;
    private EventHandler<DataErrorsChangedEventArgs> _errorsChanged;
    private bool _isSpotInvalid;
    private bool _isFuturesInvalid;

    /// <summary>
    /// Reads the exchange's service once to decide which symbol types exist and, when depth updates
    /// are supported, to build both depth lists.
    /// </summary>
    public DOMExchangeSettingsViewModel(BaseDOMExchangeConfig source)
    {
        _source = source;
        var service = TradingCore.ExchangeStorage[source.ExchangeType];
        var hasCombinedDepth = service.MarketDataProvider.HasCombinedDepth;

        // HasSpot and HasFutures are true unless the provider for that type is a
        // BaseRootMarketDataProvider.
        HasSpot = service.MarketDataProvider[SymbolType.Spot] is not BaseRootMarketDataProvider;
        HasFutures = service.MarketDataProvider[SymbolType.Future] is not BaseRootMarketDataProvider;
        if (service.IsSupportDepthUpdate)
        {
            var descriptions = service.MarketDataProvider.GetDomDepthDescriptions(SymbolType.Future);
            var infos = service.MarketDataProvider.GetDomDepthInfos(SymbolType.Future);

            if (descriptions != null && infos != null)
            {
                IsFuturesDepthUpdateVisible = true;
                FuturesDepthsSource = [];

                // Pairs descriptions and infos by position over infos.Count. The resulting list
                // index is what FuturesDepthUpdate later looks up by DepthType.
                for (var i = 0; i < infos.Count; i++)
                {
                    var description = descriptions[i];
                    var info = infos[i];
                    FuturesDepthsSource.Add(new DOMDepthInfoViewModel(description, info));
                }
            }

            descriptions = service.MarketDataProvider.GetDomDepthDescriptions(SymbolType.Spot);
            infos = service.MarketDataProvider.GetDomDepthInfos(SymbolType.Spot);

            if (descriptions != null && infos != null)
            {
                IsSpotDepthUpdateVisible = true;
                SpotDepthsSource = [];

                // Same positional pairing for spot, read by SpotDepthUpdate.
                for (var i = 0; i < infos.Count; i++)
                {
                    var description = descriptions[i];
                    var info = infos[i];
                    SpotDepthsSource.Add(new DOMDepthInfoViewModel(description, info));
                }
            }

            OrderbookDepthHint =
                ProgramCore.Localizer[hasCombinedDepth ? "OrderbookCombinedDepthHint" : "OrderbookDepthHint"];
            // True when either symbol type got a depth list.
            HasDepthUpdateVisible = IsSpotDepthUpdateVisible || IsFuturesDepthUpdateVisible;
        }
    }

    /// <summary>
    /// Handlers are kept in _errorsChanged, which AddDataError and ClearDataError invoke.
    /// </summary>
    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged
    {
        add => _errorsChanged += value;
        remove => _errorsChanged -= value;
    }

    /// <summary>
    /// Приводит множитель к диапазону <c>[0.1, 50]</c>; значение внутри диапазона
    /// округляется до одного знака после запятой.
    /// </summary>
    public void EnsureMultiplier1IsInRange()
    {
        // Each assignment goes through the BigVolume1Multiplier setter, so the big volumes are
        // re-derived and DOMs updated. Examples: 0.05 becomes 0.1 and 73 becomes 50. Under ToEven,
        // 2.25 becomes 2.2 and 2.35 becomes 2.4. A value of 1.5 rounds to itself and the setter
        // returns early, and null stays null.
        if (BigVolume1Multiplier is < MinBigVolumeMultiplier)
            BigVolume1Multiplier = MinBigVolumeMultiplier;
        else if (BigVolume1Multiplier is > MaxBigVolumeMultiplier)
            BigVolume1Multiplier = MaxBigVolumeMultiplier;
        else
            BigVolume1Multiplier = BigVolume1Multiplier is not null
                ? Math.Round(BigVolume1Multiplier.Value, 1, MidpointRounding.ToEven)
                : null;
    }

    /// <summary>
    /// См. <see cref="EnsureMultiplier1IsInRange"/>.
    /// </summary>
    public void EnsureMultiplier2IsInRange()
    {
        // Same clamp and rounding as for the first multiplier, through the BigVolume2Multiplier
        // setter.
        if (BigVolume2Multiplier is < MinBigVolumeMultiplier)
            BigVolume2Multiplier = MinBigVolumeMultiplier;
        else if (BigVolume2Multiplier is > MaxBigVolumeMultiplier)
            BigVolume2Multiplier = MaxBigVolumeMultiplier;
        else
            BigVolume2Multiplier = BigVolume2Multiplier is not null
                ? Math.Round(BigVolume2Multiplier.Value, 1, MidpointRounding.ToEven)
                : null;
    }

    public IEnumerable GetErrors(string? propertyName)
    {
        // Returns the stored list for that property itself, or null when none is recorded.
        return _totalPropertyErrors.TryGetValue(propertyName, out var errors)
            ? errors
            : null;
    }

    /// <summary>
    /// Resets a threshold marked invalid to the per-exchange default.
    /// </summary>
    internal void NormalizeDensityLifetimeMinFullPrice()
    {
        // Only a flagged type is touched. UpdateDensityLifetimeMinFullPrice then stores the floor,
        // clears the flag and saves, because the invalid flag defeats its unchanged check.
        if (IsDensityLifetimeMinFullPriceSpotInvalid)
        {
            UpdateDensityLifetimeMinFullPrice(SymbolType.Spot, FloorDensityLifetimeMinFullPrice(SymbolType.Spot));
            // Raised again after the update so the view's field shows the restored floor.
            RaisePropertyChanged(nameof(DensityLifetimeMinFullPriceSpot));
        }

        if (IsDensityLifetimeMinFullPriceFuturesInvalid)
        {
            UpdateDensityLifetimeMinFullPrice(SymbolType.Future, FloorDensityLifetimeMinFullPrice(SymbolType.Future));
            RaisePropertyChanged(nameof(DensityLifetimeMinFullPriceFutures));
        }
    }

    /// <summary>
    /// Lets a caller refresh both depth selections after the config changed outside the setters.
    /// </summary>
    internal void RaiseDepthUpdatePropertyChanged()
    {
        RaisePropertyChanged(nameof(SpotDepthUpdate));
        RaisePropertyChanged(nameof(FuturesDepthUpdate));
    }

    internal void OnLanguageChanged()
    {
        RaisePropertyChanged(nameof(DensityLifetimeMinFullPriceHint));
    }

    /// <summary>
    /// Resubscribes the order book after a depth change. The Braroro provider is resubscribed as
    /// well when it is a separate instance, so it does not keep the old depth.
    /// </summary>
    internal void OnDepthChanged(SymbolType symbolType)
    {
        // The resubscribe calls are started and not awaited.
        var marketDataProvider = TradingCore.ExchangeStorage[_source.ExchangeType].MarketDataProvider[symbolType];
        marketDataProvider.ResubscribeOrderBookAsync(symbolType);

        // Also resubscribe the Braroro provider when it is a separate instance.
        var braroroProvider = TradingCore.ExchangeStorage.GetBraroro(_source.ExchangeType).MarketDataProvider[symbolType];
        // The reference comparison avoids resubscribing the same provider twice when GetBraroro
        // returns the same instance.
        if (!ReferenceEquals(braroroProvider, marketDataProvider))
            braroroProvider.ResubscribeOrderBookAsync(symbolType);
    }

    /// <summary>
    /// Delegates to the exchange service for this config's exchange type.
    /// </summary>
    internal bool DepthValidation(int depthType)
    {
        return TradingCore.ExchangeStorage[_source.ExchangeType].DepthValidation(depthType);
    }

    /// <summary>
    /// Messages are appended, so adding the same text twice keeps both copies. ErrorsChanged fires
    /// on every call.
    /// </summary>
    internal void AddDataError(string propertyName, string error)
    {
        if (!_totalPropertyErrors.TryGetValue(propertyName, out var errors))
        {
            errors = [];
            _totalPropertyErrors[propertyName] = errors;
        }

        errors.Add(error);

        _errorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Removes all messages for the property at once, and notifies only if there were any.
    /// </summary>
    internal void ClearDataError(string propertyName)
    {
        if (!_totalPropertyErrors.Remove(propertyName))
            return;

        _errorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Pushes an exchange-wide setting into each matching open DOM, skipping DOMs with that setting
    /// set locally, then queues a save. newValue must be boxed as the type each case unboxes: byte
    /// for Accuracy, bool for flags, int for the range and decimal? for multipliers.
    /// </summary>
    private void Apply(DOMExchangeSettingsType settingsType, object newValue, object oldValue = null)
    {
        foreach (var dom in ProgramCore.DockingManager.GetDOMs())
        {
            var symbol = dom.Symbol;
            if (symbol == null)
                continue;
            // Comparing base exchange types lets exchange variants that map to the same base share
            // these settings.
            if (ExchangeTypeUtility.GetBaseExchangeType(symbol.Exchange) != _source.ExchangeType)
                continue;

            switch (settingsType)
            {
                case DOMExchangeSettingsType.Accuracy:
                    if (dom.UserSettings.GeneralConfig.IsAccuracySetLocally)
                        break;
                    dom.UserSettings.GeneralConfig.Accuracy = (byte)newValue;
                    break;
                case DOMExchangeSettingsType.MinimizeVolume:
                    if (dom.UserSettings.GeneralConfig.IsMinimizeVolumeSetLocally)
                        break;
                    dom.UserSettings.GeneralConfig.MinimizeVolume = (bool)newValue;
                    break;
                case DOMExchangeSettingsType.AggregateDeals:
                    if (dom.UserSettings.DealsConfig.IsAggregateDealsSetLocally)
                        break;
                    dom.UserSettings.DealsConfig.AggregateDeals = (bool)newValue;
                    break;
                case DOMExchangeSettingsType.AggregateDealsRange:
                    if (dom.UserSettings.DealsConfig.IsAggregateDealsRangeSetLocally)
                        break;
                    dom.UserSettings.DealsConfig.AggregateDealsRange = (int)newValue;
                    break;
                case DOMExchangeSettingsType.IsDeltaColorizing:
                    if (dom.UserSettings.ClustersByVolumeConfig.IsDeltaColorizingSetLocally)
                        break;
                    dom.UserSettings.ClustersByVolumeConfig.IsDeltaColorizing = (bool)newValue;
                    break;
                case DOMExchangeSettingsType.BigVolume1Multiplier:
                    // A DOM with either BigVolume1 value set locally is skipped unless its
                    // multiplier still equals the old exchange multiplier. In that case it was
                    // following the exchange, so it is updated too.
                    if (dom.UserSettings.GeneralConfig is not { IsBigVolume1InUSDSetLocally: false, IsBigVolume1SetLocally: false } &&
                        dom.UserSettings.GeneralConfig.BigVolume1Multiplier !=
                        (decimal?)oldValue)
                        break;

                    dom.UserSettings.GeneralConfig.BigVolume1Multiplier = (decimal?)newValue;
                    // With a cleared multiplier and no auto-populate, the DOM keeps its current
                    // big volume.
                    if (!dom.UserSettings.GeneralConfig.AutoPopulateVolumes && !dom.UserSettings.GeneralConfig.BigVolume1Multiplier.HasValue)
                        break;

                    // Example: FullScaleVolumeInUSD 40,000 and multiplier 2.5 give BigVolume1InUSD
                    // 100,000. A null multiplier with auto-populate falls back to 1, giving
                    // 40,000.
                    dom.UserSettings.GeneralConfig.BigVolume1InUSD =
                        dom.UserSettings.GeneralConfig.FullScaleVolumeInUSD *
                        (dom.UserSettings.GeneralConfig.BigVolume1Multiplier ?? 1);
                    // Called after BigVolume1InUSD is written, so the symbol-based update sees the
                    // new value.
                    dom.UserSettings.GeneralConfig.UpdateLotsAndUSDValues(dom.Symbol);
                    break;
                case DOMExchangeSettingsType.BigVolume2Multiplier:
                    // Same follow-the-old-multiplier rule as the first level, using the BigVolume2
                    // local flags.
                    if (dom.UserSettings.GeneralConfig is not { IsBigVolume2InUSDSetLocally: false, IsBigVolume2SetLocally: false } &&
                        dom.UserSettings.GeneralConfig.BigVolume2Multiplier !=
                        (decimal?)oldValue)
                        break;

                    dom.UserSettings.GeneralConfig.BigVolume2Multiplier = (decimal?)newValue;
                    if (!dom.UserSettings.GeneralConfig.AutoPopulateVolumes && !dom.UserSettings.GeneralConfig.BigVolume2Multiplier.HasValue)
                        break;

                    dom.UserSettings.GeneralConfig.BigVolume2InUSD =
                        dom.UserSettings.GeneralConfig.FullScaleVolumeInUSD *
                        (dom.UserSettings.GeneralConfig.BigVolume2Multiplier ?? 2);
                    dom.UserSettings.GeneralConfig.UpdateLotsAndUSDValues(dom.Symbol);
                    break;
            }
        }

        SaveToDOMUserConfig();
    }

    /// <summary>
    /// Per-symbol-type variant. The value is in USD and is converted to lots with each DOM's own
    /// symbol, so DOMs of different symbols get different lot counts for the same amount. Only DOMs
    /// of the given symbol type are touched.
    /// </summary>
    private void Apply(DOMExchangeSettingsType settingsType, SymbolType symbolType,
        decimal newValueInUSD)
    {
        foreach (var dom in ProgramCore.DockingManager.GetDOMs())
        {
            var symbol = dom.Symbol;
            if (symbol == null)
                continue;
            if (ExchangeTypeUtility.GetBaseExchangeType(symbol.Exchange) != _source.ExchangeType)
                continue;

            if (symbol.Type != symbolType)
                continue;

            switch (settingsType)
            {
                case DOMExchangeSettingsType.FullScaleVolume:
                    // Only DOMs that have neither value set locally and do not auto-populate
                    // volumes take the exchange full scale.
                    if (dom.UserSettings.GeneralConfig is { IsFullScaleVolumeSetLocally: false, IsFullScaleVolumeInUSDSetLocally: false, AutoPopulateVolumes: false })
                    {
                        // Lots are rounded up to a whole number, so 12.3 lots from the conversion
                        // are stored as 13. The USD value is kept exactly.
                        dom.UserSettings.GeneralConfig.FullScaleVolume = Math.Ceiling(symbol.GetLotsFromUSD(newValueInUSD));
                        dom.UserSettings.GeneralConfig.FullScaleVolumeInUSD = newValueInUSD;
                    }
                    break;

                case DOMExchangeSettingsType.BigVolume1:
                    if (dom.UserSettings.GeneralConfig is { IsBigVolume1SetLocally: false, IsBigVolume1InUSDSetLocally: false, AutoPopulateVolumes: false })
                    {
                        dom.UserSettings.GeneralConfig.BigVolume1 = Math.Ceiling(symbol.GetLotsFromUSD(newValueInUSD));
                        dom.UserSettings.GeneralConfig.BigVolume1InUSD = newValueInUSD;
                    }
                    break;
                case DOMExchangeSettingsType.BigVolume2:
                    if (dom.UserSettings.GeneralConfig is { IsBigVolume2SetLocally: false, IsBigVolume2InUSDSetLocally: false, AutoPopulateVolumes: false })
                    {
                        dom.UserSettings.GeneralConfig.BigVolume2 = Math.Ceiling(symbol.GetLotsFromUSD(newValueInUSD));
                        dom.UserSettings.GeneralConfig.BigVolume2InUSD = newValueInUSD;
                    }
                    break;
                case DOMExchangeSettingsType.MinVolumeToHideDeals:
                    if (dom.UserSettings.DealsConfig is { IsMinVolumeToHideDealsSetLocally: false, IsMinVolumeToHideDealsInUSDSetLocally: false })
                    {
                        // Deal filters keep the fractional lot count from the conversion and do
                        // not depend on AutoPopulateVolumes.
                        dom.UserSettings.DealsConfig.MinVolumeToHideDeals = symbol.GetLotsFromUSD(newValueInUSD);
                        dom.UserSettings.DealsConfig.MinVolumeToHideDealsInUSD = newValueInUSD;
                    }
                    break;
                case DOMExchangeSettingsType.MinVolumeToHideVolumes:
                    if (dom.UserSettings.DealsConfig is { IsMinVolumeToHideVolumesSetLocally: false, IsMinVolumeToHideVolumesInUSDSetLocally: false })
                    {
                        dom.UserSettings.DealsConfig.MinVolumeToHideVolumes = symbol.GetLotsFromUSD(newValueInUSD);
                        dom.UserSettings.DealsConfig.MinVolumeToHideVolumesInUSD = newValueInUSD;
                    }
                    break;
                case DOMExchangeSettingsType.MinVolumeToRemoveDeals:
                    if (dom.UserSettings.DealsConfig is { IsMinVolumeToRemoveDealsSetLocally: false, IsMinVolumeToRemoveDealsInUSDSetLocally: false })
                    {
                        dom.UserSettings.DealsConfig.MinVolumeToRemoveDeals = symbol.GetLotsFromUSD(newValueInUSD);
                        dom.UserSettings.DealsConfig.MinVolumeToRemoveDealsInUSD = newValueInUSD;
                    }
                    break;

                case DOMExchangeSettingsType.ClustersByDeltaFullScale:
                    // The three cluster views share SetFullScaleVolume, which runs the
                    // local-override check against the view's own config.
                    SetFullScaleVolume(symbol, dom.UserSettings.ClustersByDeltaConfig, newValueInUSD);
                    break;

                case DOMExchangeSettingsType.ClustersByBidAskFullScale:
                    SetFullScaleVolume(symbol, dom.UserSettings.ClustersByBidAskConfig, newValueInUSD);
                    break;

                case DOMExchangeSettingsType.ClustersByVolumeFullScale:
                    SetFullScaleVolume(symbol, dom.UserSettings.ClustersByVolumeConfig, newValueInUSD);
                    break;
            }
        }

        SaveToDOMUserConfig();
    }

    /// <summary>
    /// Per-exchange default from DensityLifetimeThresholds, or 0 when there is none. With a floor
    /// of 0, only negative entries are raised.
    /// </summary>
    private decimal FloorDensityLifetimeMinFullPrice(SymbolType symbolType)
    {
        return DensityLifetimeThresholds.GetDefaultOrZero(_source.ExchangeType, symbolType);
    }

    /// <summary>
    /// Hint with the per-exchange spot and futures defaults, so the user sees the
    /// lowest values accepted for this exchange.
    /// </summary>
    private string BuildDensityLifetimeMinFullPriceHint()
    {
        // The exchange title fills the first format argument, followed by the spot and futures
        // floors.
        var exchange = TradingCore.ExchangeStorage[_source.ExchangeType].Title;
        var spot = FloorDensityLifetimeMinFullPrice(SymbolType.Spot);
        var futures = FloorDensityLifetimeMinFullPrice(SymbolType.Future);

        // Numbers show group separators and up to six decimals in the current culture. For
        // example, under an English culture 50000 reads "50,000" and 0.25 reads "0.25".
        return string.Format(
            CultureInfo.CurrentCulture,
            ProgramCore.Localizer["DensityLifetimeMinFullPriceHint"],
            exchange,
            spot.ToString("#,0.######", CultureInfo.CurrentCulture),
            futures.ToString("#,0.######", CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Central write path for both density thresholds. A null entry marks the type invalid without
    /// touching the stored value. Any other entry is raised to the exchange floor and stored, then
    /// the flag is cleared and a save is queued.
    /// </summary>
    private void UpdateDensityLifetimeMinFullPrice(SymbolType symbolType, decimal? newValue)
    {
        if (IsLoading)
            return;

        // Only a DOMExchangeBySymbolTypeConfig carries the threshold; any other config type makes
        // the write a no-op.
        if (_source.GetSymbolTypeSettings(symbolType) is not
            DOMExchangeBySymbolTypeConfig symbolTypeConfig)
            return;

        var invalidPropertyName = symbolType == SymbolType.Spot
            ? nameof(IsDensityLifetimeMinFullPriceSpotInvalid)
            : nameof(IsDensityLifetimeMinFullPriceFuturesInvalid);
        var thresholdPropertyName = symbolType == SymbolType.Spot
            ? nameof(DensityLifetimeMinFullPriceSpot)
            : nameof(DensityLifetimeMinFullPriceFutures);

        var floored = FloorDensityLifetimeMinFullPrice(symbolType);

        // A cleared field leaves the old threshold in place and only flags the type, which
        // NormalizeDensityLifetimeMinFullPrice can later resolve.
        if (newValue is null)
        {
            if (symbolType == SymbolType.Spot)
                IsDensityLifetimeMinFullPriceSpotInvalid = true;
            else
                IsDensityLifetimeMinFullPriceFuturesInvalid = true;
            RaisePropertyChanged(invalidPropertyName);
            RaisePropertyChanged(nameof(IsDensityLifetimeMinFullPriceInvalid));
            return;
        }

        // The threshold never goes below the per-exchange default.
        var clamped = Math.Max(newValue.Value, floored);

        // Example: with floor 50,000, an entry of 20,000 stores 50,000. If the clamped value
        // already matches and the type is not flagged, nothing is saved or raised. A flagged type
        // still continues so its flag is cleared.
        if (symbolTypeConfig.DensityLifetimeMinFullPriceInUSD == clamped &&
            (symbolType == SymbolType.Spot
                ? !IsDensityLifetimeMinFullPriceSpotInvalid
                : !IsDensityLifetimeMinFullPriceFuturesInvalid))
            return;

        symbolTypeConfig.DensityLifetimeMinFullPriceInUSD = clamped;

        if (symbolType == SymbolType.Spot)
            IsDensityLifetimeMinFullPriceSpotInvalid = false;
        else
            IsDensityLifetimeMinFullPriceFuturesInvalid = false;

        // Queues a snapshot of the matching DOMs' settings after the exchange config changed.
        SaveToDOMUserConfig();

        // The threshold is raised too, because clamping may have changed what the user typed.
        RaisePropertyChanged(thresholdPropertyName);
        RaisePropertyChanged(invalidPropertyName);
        RaisePropertyChanged(nameof(IsDensityLifetimeMinFullPriceInvalid));
    }

    private static void SetFullScaleVolume(Symbol symbol, ClustersConfig config, decimal newValueInUSD)
    {
        // Skips a cluster config whose full scale is set locally in lots or in USD. Otherwise it
        // stores the rounded-up lot count and the exact USD value.
        if (config.IsFullScaleVolumeSetLocally ||
            config.IsFullScaleVolumeInUSDSetLocally)
            return;

        config.FullScaleVolume = Math.Ceiling(symbol.GetLotsFromUSD(newValueInUSD));
        config.FullScaleVolumeInUSD = newValueInUSD;
    }

    private void SaveToDOMUserConfig()
    {
        // Stores a clone of each matching DOM's user settings in DOMUserConfig, keyed by its
        // symbol's hash code. The DOM list is read inside the lambda, so it reflects the DOMs open
        // when the executor runs it.
        _densityLifetimeMinFullPriceSaveScheduler.Execute(() => {
            foreach (var dom in ProgramCore.DockingManager.GetDOMs())
            {
                var symbol = dom.Symbol;
                if (symbol == null)
                    continue;
                if (ExchangeTypeUtility.GetBaseExchangeType(symbol.Exchange) != _source.ExchangeType)
                    continue;

                // The same number serves as the dictionary key and, as invariant text, as the
                // clone's argument.
                var key = dom.Symbol?.GetHashCode() ?? -1;
                DOMUserConfig.AddOrUpdateSettings(key, dom.UserSettings.Clone(key.ToString(CultureInfo.InvariantCulture)), true);
            }
        });
    }
}
