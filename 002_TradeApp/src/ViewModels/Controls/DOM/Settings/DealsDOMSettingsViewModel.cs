/*
 * Exposes a symbol's DealsConfig to the DOM settings UI as bindable properties and reset commands.
 * Each of the three volume thresholds is held as a pair, one value in lots and one in USD. Setting
 * either member of a pair clears the other and records which one was set locally.
 * OnMinVolumeChanged then has the config recompute its values for the symbol and re-raises
 * notifications for all twelve threshold-related properties. The _isSuspended flag is shared by
 * the setters, the resets and that method; it stops a setter from clearing the partner value or
 * moving the flags while the class is pushing values itself. The reset commands and
 * InitializeDefault take their defaults from the exchange's DOM config and clear the set-locally
 * flags.
 */
using ReactiveUI;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.TradingSystem;
using static TradeApp.TradingSystem.TradingCore;
using Symbol = TradeApp.Models.TradingSystem.Symbol;

namespace TradeApp.ViewModels.Controls.DOM.Settings;

internal sealed class DealsDOMSettingsViewModel : ViewModelBase
{
    #region Private fields

    /// <summary>
    /// Every property reads and writes this object directly and keeps no copies of its values, so a
    /// change made to it elsewhere shows up on the next getter call or notification.
    /// </summary>
    private readonly DealsConfig _source;
    private readonly Symbol _symbol;
    /// <summary>
    /// Read once in the constructor from the exchange's symbol-type settings. It decides whether a
    /// default goes into the lots field or the USD field, so this instance never sees a later
    /// change to that setting.
    /// </summary>
    private readonly bool _valuesInLots;

    /// <summary>
    /// True while this class raises notifications or writes defaults. A setter called during that
    /// time stores its value but leaves the partner value and the set-locally flags as they are.
    /// </summary>
    private bool _isSuspended;

    private readonly ReactiveCommand<Unit, Unit> _resetMinVolumeToHideDealsCommand;
    private readonly ReactiveCommand<Unit, Unit> _resetMinVolumeToHideVolumesCommand;
    private readonly ReactiveCommand<Unit, Unit> _resetMinVolumeToRemoveDealsCommand;
    private readonly ReactiveCommand<Unit, Unit> _resetAggregateDealsCommand;
    private readonly ReactiveCommand<Unit, Unit> _resetAggregateDealsRangeCommand;

    #endregion

    #region Constructors

    public DealsDOMSettingsViewModel(Symbol symbol, DealsConfig source)
    {
        _symbol = symbol;
        _source = source;

        _valuesInLots = ExchangeStorage.GetDOMConfig(_symbol.Exchange).GetSymbolTypeSettings(_symbol).ValuesInLots;

        // Each command wraps one synchronous reset method; they are built once and handed out
        // through the internal properties.
        _resetMinVolumeToHideDealsCommand = ReactiveCommand.Create(ResetMinVolumeToHideDeals);
        _resetMinVolumeToHideVolumesCommand = ReactiveCommand.Create(ResetMinVolumeToHideVolumes);
        _resetMinVolumeToRemoveDealsCommand = ReactiveCommand.Create(ResetMinVolumeToRemoveDeals);
        _resetAggregateDealsCommand = ReactiveCommand.Create(ResetAggregateDeals);
        _resetAggregateDealsRangeCommand = ReactiveCommand.Create(ResetAggregateDealsRange);
    }

    #endregion

    #region Public properties

    /// <summary>
    /// Also true when ProductContext has not been initialized, so crypto mode is the fallback.
    /// </summary>
    public bool IsCryptoMode => !ProductContext.IsInitialized || ProductContext.Current.IsCrypto;

    /// <summary>
    /// Gives column 1 in crypto mode and column 2 otherwise.
    /// </summary>
    public int LotsSettingsColumn => IsCryptoMode ? 1 : 2;

    #region MinVolumeToHideDeals

    public decimal? MinVolumeToHideDeals
    {
        get => _source.MinVolumeToHideDeals;
        set
        {
            // A null value never equals the stored decimal. So clearing the field when it already
            // holds 0 still goes on: 0 is stored, the USD value is zeroed and the lots value is
            // marked as set locally.
            if (value == _source.MinVolumeToHideDeals)
                return;

            _source.MinVolumeToHideDeals = value ?? 0.0m;
            if (!_isSuspended)
            {
                // Lots and USD are exclusive: entering a lots value zeroes the USD one and moves
                // the local flag to lots. This is skipped while suspended, so a setter reached
                // during OnMinVolumeChanged's notifications cannot undo the pairing.
                _source.MinVolumeToHideDealsInUSD = 0.0m;
                _source.IsMinVolumeToHideDealsSetLocally = true;
                _source.IsMinVolumeToHideDealsInUSDSetLocally = false;
            }

            // Notifies all threshold properties, not only this one, because the partner value and
            // both flags may have changed.
            OnMinVolumeChanged();
        }
    }

    public decimal? MinVolumeToHideDealsInUSD
    {
        get => _source.MinVolumeToHideDealsInUSD;
        set
        {
            if (value == _source.MinVolumeToHideDealsInUSD)
                return;

            // Mirrors the lots setter: the USD entry wins, the lots value is zeroed and the local
            // flag moves to USD.
            _source.MinVolumeToHideDealsInUSD = value ?? 0.0m;
            if (!_isSuspended)
            {
                _source.MinVolumeToHideDeals = 0.0m;
                _source.IsMinVolumeToHideDealsSetLocally = false;
                _source.IsMinVolumeToHideDealsInUSDSetLocally = true;
            }

            OnMinVolumeChanged();
        }
    }

    public bool IsMinVolumeToHideDealsSetLocally => _source.IsMinVolumeToHideDealsSetLocally;
    public bool IsMinVolumeToHideDealsInUSDSetLocally => _source.IsMinVolumeToHideDealsInUSDSetLocally;

    #endregion

    #region MinVolumeToHideVolumes

    public decimal? MinVolumeToHideVolumes
    {
        get => _source.MinVolumeToHideVolumes;
        set
        {
            if (value == _source.MinVolumeToHideVolumes)
                return;

            // Same pairing rule as the hide-deals threshold, applied to hiding volumes.
            _source.MinVolumeToHideVolumes = value ?? 0.0m;
            if (!_isSuspended)
            {
                _source.MinVolumeToHideVolumesInUSD = 0.0m;
                _source.IsMinVolumeToHideVolumesSetLocally = true;
                _source.IsMinVolumeToHideVolumesInUSDSetLocally = false;
            }

            OnMinVolumeChanged();
        }
    }

    public decimal? MinVolumeToHideVolumesInUSD
    {
        get => _source.MinVolumeToHideVolumesInUSD;
        set
        {
            if (value == _source.MinVolumeToHideVolumesInUSD)
                return;

            // The USD entry replaces the lots value for hiding volumes.
            _source.MinVolumeToHideVolumesInUSD = value ?? 0.0m;
            if (!_isSuspended)
            {
                _source.MinVolumeToHideVolumes = 0.0m;
                _source.IsMinVolumeToHideVolumesSetLocally = false;
                _source.IsMinVolumeToHideVolumesInUSDSetLocally = true;
            }

            OnMinVolumeChanged();
        }
    }

    public bool IsMinVolumeToHideVolumesSetLocally => _source.IsMinVolumeToHideVolumesSetLocally;
    public bool IsMinVolumeToHideVolumesInUSDSetLocally => _source.IsMinVolumeToHideVolumesInUSDSetLocally;

    #endregion

    #region MinVolumeToRemoveDeals

    public decimal? MinVolumeToRemoveDeals
    {
        get => _source.MinVolumeToRemoveDeals;
        set
        {
            if (value == _source.MinVolumeToRemoveDeals)
                return;

            // Same pairing rule, applied to the threshold for removing deals.
            _source.MinVolumeToRemoveDeals = value ?? 0.0m;
            if (!_isSuspended)
            {
                _source.MinVolumeToRemoveDealsInUSD = 0.0m;
                _source.IsMinVolumeToRemoveDealsSetLocally = true;
                _source.IsMinVolumeToRemoveDealsInUSDSetLocally = false;
            }

            OnMinVolumeChanged();
        }
    }

    public decimal? MinVolumeToRemoveDealsInUSD
    {
        get => _source.MinVolumeToRemoveDealsInUSD;
        set
        {
            if (value == _source.MinVolumeToRemoveDealsInUSD)
                return;

            // The USD entry replaces the lots value for removing deals.
            _source.MinVolumeToRemoveDealsInUSD = value ?? 0.0m;
            if (!_isSuspended)
            {
                _source.MinVolumeToRemoveDeals = 0.0m;
                _source.IsMinVolumeToRemoveDealsSetLocally = false;
                _source.IsMinVolumeToRemoveDealsInUSDSetLocally = true;
            }

            OnMinVolumeChanged();
        }
    }

    public bool IsMinVolumeToRemoveDealsSetLocally => _source.IsMinVolumeToRemoveDealsSetLocally;
    public bool IsMinVolumeToRemoveDealsInUSDSetLocally => _source.IsMinVolumeToRemoveDealsInUSDSetLocally;

    #endregion

    #region AggregateDeals

    public bool AggregateDeals
    {
        get => _source.AggregateDeals;
        set
        {
            // Equal values return early and raise no notification.
            if (_source.AggregateDeals == value)
                return;

            _source.AggregateDeals = value;
            // Any real change through this setter marks the value as local, even when it matches
            // the global default.
            _source.IsAggregateDealsSetLocally = true;

            RaisePropertyChanged(nameof(AggregateDeals));
            RaisePropertyChanged(nameof(IsAggregateDealsSetLocally));
        }
    }

    public bool IsAggregateDealsSetLocally => _source.IsAggregateDealsSetLocally;

    #endregion

    #region AggregateDealsRange

    public int? AggregateDealsRange
    {
        get => _source.AggregateDealsRange;
        set
        {
            if (_source.AggregateDealsRange == value)
                return;

            // Null is stored as 0. As with the decimal thresholds, setting null over a stored 0
            // does not count as equal, so the range is still marked as set locally.
            _source.AggregateDealsRange = value ?? 0;
            _source.IsAggregateDealsRangeSetLocally = true;

            RaisePropertyChanged(nameof(AggregateDealsRange));
            RaisePropertyChanged(nameof(IsAggregateDealsRangeSetLocally));
        }
    }

    public bool IsAggregateDealsRangeSetLocally => _source.IsAggregateDealsRangeSetLocally;

    #endregion

    #endregion

    #region Internal properties

    /// <summary>
    /// Exposed for the view to bind; each one runs the matching private reset method.
    /// </summary>
    internal ReactiveCommand<Unit, Unit> ResetMinVolumeToHideDealsCommand => _resetMinVolumeToHideDealsCommand;
    internal ReactiveCommand<Unit, Unit> ResetMinVolumeToHideVolumesCommand => _resetMinVolumeToHideVolumesCommand;
    internal ReactiveCommand<Unit, Unit> ResetMinVolumeToRemoveDealsCommand => _resetMinVolumeToRemoveDealsCommand;
    internal ReactiveCommand<Unit, Unit> ResetAggregateDealsCommand => _resetAggregateDealsCommand;
    internal ReactiveCommand<Unit, Unit> ResetAggregateDealsRangeCommand => _resetAggregateDealsRangeCommand;

    #endregion

    #region Internal methods

    /// <summary>
    /// Returns every setting here to the exchange defaults and clears all set-locally flags. Each
    /// threshold default goes into lots or USD according to _valuesInLots, and the other member of
    /// the pair is set to 0.
    /// </summary>
    internal void InitializeDefault()
    {
        var globalSettings = ExchangeStorage.GetDOMConfig(_symbol.Exchange);
        var symbolTypeSettings = globalSettings.GetSymbolTypeSettings(_symbol);

        // The writes below go straight to _source and bypass the setters, so no partner is zeroed
        // and no flag is set during them.
        _isSuspended = true;

        if (_valuesInLots)
        {
            _source.MinVolumeToHideDeals = symbolTypeSettings.EffectiveMinVolumeToHideDeals;
            _source.MinVolumeToHideDealsInUSD = 0.0m;
            _source.MinVolumeToHideVolumes = symbolTypeSettings.EffectiveMinVolumeToHideVolumes;
            _source.MinVolumeToHideVolumesInUSD = 0.0m;
            _source.MinVolumeToRemoveDeals = symbolTypeSettings.EffectiveMinVolumeToRemoveDeals;
            _source.MinVolumeToRemoveDealsInUSD = 0.0m;
        }
        else
        {
            _source.MinVolumeToHideDeals = 0.0m;
            _source.MinVolumeToHideDealsInUSD = symbolTypeSettings.EffectiveMinVolumeToHideDeals;
            _source.MinVolumeToHideVolumes = 0.0m;
            _source.MinVolumeToHideVolumesInUSD = symbolTypeSettings.EffectiveMinVolumeToHideVolumes;
            _source.MinVolumeToRemoveDeals = 0.0m;
            _source.MinVolumeToRemoveDealsInUSD = symbolTypeSettings.EffectiveMinVolumeToRemoveDeals;
        }

        _isSuspended = false;

        // Flags are cleared after the values and before OnMinVolumeChanged. For example, with
        // values in USD and a default of 500, the USD field holds 500 and the lots field holds 0
        // before UpdateLotsAndUSDValues runs, and both flags read false.
        _source.IsMinVolumeToHideDealsSetLocally = _source.IsMinVolumeToHideDealsInUSDSetLocally = false;
        _source.IsMinVolumeToHideVolumesSetLocally = _source.IsMinVolumeToHideVolumesInUSDSetLocally = false;
        _source.IsMinVolumeToRemoveDealsSetLocally = _source.IsMinVolumeToRemoveDealsInUSDSetLocally = false;
        OnMinVolumeChanged();

        // These go through the setters, which set the local flag to true when the value differs,
        // so each flag is cleared right after.
        AggregateDeals = globalSettings.AggregateDeals;
        _source.IsAggregateDealsSetLocally = false;
        AggregateDealsRange = globalSettings.AggregateDealsRange;
        _source.IsAggregateDealsRangeSetLocally = false;

        // Raised unconditionally because the setters stay silent when the global value equals the
        // current one, yet the flag may still have gone from true to false.
        RaisePropertyChanged(nameof(AggregateDeals));
        RaisePropertyChanged(nameof(IsAggregateDealsSetLocally));
        RaisePropertyChanged(nameof(AggregateDealsRange));
        RaisePropertyChanged(nameof(IsAggregateDealsRangeSetLocally));
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Lets the config recompute its values for the symbol, then notifies every threshold property
    /// with _isSuspended set. Any setter reached from a handler during these notifications
    /// therefore cannot zero a partner value or move a flag.
    /// </summary>
    private void OnMinVolumeChanged()
    {
        _source.UpdateLotsAndUSDValues(_symbol);

        _isSuspended = true;

        RaisePropertyChanged(nameof(MinVolumeToHideDeals));
        RaisePropertyChanged(nameof(MinVolumeToHideDealsInUSD));
        RaisePropertyChanged(nameof(IsMinVolumeToHideDealsSetLocally));
        RaisePropertyChanged(nameof(IsMinVolumeToHideDealsInUSDSetLocally));

        RaisePropertyChanged(nameof(MinVolumeToHideVolumes));
        RaisePropertyChanged(nameof(MinVolumeToHideVolumesInUSD));
        RaisePropertyChanged(nameof(IsMinVolumeToHideVolumesSetLocally));
        RaisePropertyChanged(nameof(IsMinVolumeToHideVolumesInUSDSetLocally));

        RaisePropertyChanged(nameof(MinVolumeToRemoveDeals));
        RaisePropertyChanged(nameof(MinVolumeToRemoveDealsInUSD));
        RaisePropertyChanged(nameof(IsMinVolumeToRemoveDealsSetLocally));
        RaisePropertyChanged(nameof(IsMinVolumeToRemoveDealsInUSDSetLocally));

        _isSuspended = false;
    }

    /// <summary>
    /// Restores the hide-deals threshold from the symbol-type default, in lots or USD according to
    /// _valuesInLots, then clears both of its flags and notifies.
    /// </summary>
    private void ResetMinVolumeToHideDeals()
    {
        var symbolTypeSettings = ExchangeStorage.GetDOMConfig(_symbol.Exchange).GetSymbolTypeSettings(_symbol);

        _isSuspended = true;

        if (_valuesInLots)
        {
            _source.MinVolumeToHideDeals = symbolTypeSettings.EffectiveMinVolumeToHideDeals;
            _source.MinVolumeToHideDealsInUSD = 0.0m;
        }
        else
        {
            _source.MinVolumeToHideDeals = 0.0m;
            _source.MinVolumeToHideDealsInUSD = symbolTypeSettings.EffectiveMinVolumeToHideDeals;
        }

        _isSuspended = false;

        // Clearing the flags after the values and before OnMinVolumeChanged makes the
        // notifications report the threshold as no longer set locally.
        _source.IsMinVolumeToHideDealsSetLocally = _source.IsMinVolumeToHideDealsInUSDSetLocally = false;

        OnMinVolumeChanged();
    }
    /// <summary>
    /// Same steps as ResetMinVolumeToHideDeals, applied to the volume-hiding threshold.
    /// </summary>
    private void ResetMinVolumeToHideVolumes()
    {
        var symbolTypeSettings = ExchangeStorage.GetDOMConfig(_symbol.Exchange).GetSymbolTypeSettings(_symbol);

        _isSuspended = true;

        if (_valuesInLots)
        {
            _source.MinVolumeToHideVolumes = symbolTypeSettings.EffectiveMinVolumeToHideVolumes;
            _source.MinVolumeToHideVolumesInUSD = 0.0m;
        }
        else
        {
            _source.MinVolumeToHideVolumes = 0.0m;
            _source.MinVolumeToHideVolumesInUSD = symbolTypeSettings.EffectiveMinVolumeToHideVolumes;
        }

        _isSuspended = false;

        _source.IsMinVolumeToHideVolumesSetLocally = _source.IsMinVolumeToHideVolumesInUSDSetLocally = false;

        OnMinVolumeChanged();
    }

    /// <summary>
    /// Same steps as ResetMinVolumeToHideDeals, applied to the deal-removal threshold.
    /// </summary>
    private void ResetMinVolumeToRemoveDeals()
    {
        var symbolTypeSettings = ExchangeStorage.GetDOMConfig(_symbol.Exchange).GetSymbolTypeSettings(_symbol);

        _isSuspended = true;

        if (_valuesInLots)
        {
            _source.MinVolumeToRemoveDeals = symbolTypeSettings.EffectiveMinVolumeToRemoveDeals;
            _source.MinVolumeToRemoveDealsInUSD = 0.0m;
        }
        else
        {
            _source.MinVolumeToRemoveDeals = 0.0m;
            _source.MinVolumeToRemoveDealsInUSD = symbolTypeSettings.EffectiveMinVolumeToRemoveDeals;
        }

        _isSuspended = false;

        _source.IsMinVolumeToRemoveDealsSetLocally = _source.IsMinVolumeToRemoveDealsInUSDSetLocally = false;

        OnMinVolumeChanged();
    }

    /// <summary>
    /// Writes _source directly rather than through the AggregateDeals setter. The local flag is
    /// therefore never set to true along the way, and notifications are raised even when the value
    /// did not change.
    /// </summary>
    private void ResetAggregateDeals()
    {
        var globalSettings = ExchangeStorage.GetDOMConfig(_symbol.Exchange);

        _source.AggregateDeals = globalSettings.AggregateDeals;
        _source.IsAggregateDealsSetLocally = false;

        RaisePropertyChanged(nameof(AggregateDeals));
        RaisePropertyChanged(nameof(IsAggregateDealsSetLocally));
    }

    /// <summary>
    /// Follows the same pattern as ResetAggregateDeals, using the exchange's global range.
    /// </summary>
    private void ResetAggregateDealsRange()
    {
        var globalSettings = ExchangeStorage.GetDOMConfig(_symbol.Exchange);

        _source.AggregateDealsRange = globalSettings.AggregateDealsRange;
        _source.IsAggregateDealsRangeSetLocally = false;

        RaisePropertyChanged(nameof(AggregateDealsRange));
        RaisePropertyChanged(nameof(IsAggregateDealsRangeSetLocally));
    }

    #endregion
}
