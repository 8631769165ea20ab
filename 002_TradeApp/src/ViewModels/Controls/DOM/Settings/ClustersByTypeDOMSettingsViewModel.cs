/*
 * Edits the settings of one cluster configuration of a DOM: its full-scale volume, which is held
 * either in lots or in USD, the mark and show thresholds, and delta colorizing. Setters write
 * straight into the given ClustersConfig, zero the opposite unit and mark the value as set
 * locally, then RefrestDomConfig recomputes derived values and re-raises the volume notifications.
 * InitializeDefault and the two reset commands take values from the exchange's symbol-type
 * settings and clear the local flags. Global-settings events from the DOM's four user configs only
 * re-raise the volume notifications.
 */
using System;
using Avalonia.Threading;
using ReactiveUI;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.AutoPopulate;
using TradeApp.ViewModels.Docking.Documents;
using TradingCore = TradeApp.TradingSystem.TradingCore;

namespace TradeApp.ViewModels.Controls.DOM.Settings;

/// <summary>
/// View model for a single cluster type's settings (ByVolume / ByDelta / ByBidAsk).
/// </summary>
internal sealed class ClustersByTypeDOMSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The cluster configuration being edited; all setters and resets write into it directly.
    /// </summary>
    private readonly ClustersConfig _source;
    private readonly Symbol _symbol;
    private readonly DomViewModel _domViewModel;

    /// <summary>Snapshot of the symbol's exchange "values in lots" mode at construction.</summary>
    private readonly bool _valuesInLots;

    /// <summary>
    /// While true, the FullScaleVolume and FullScaleVolumeInUSD setters store the value without
    /// zeroing the other unit or touching the local flags.
    /// </summary>
    private bool _isInitializing;

    /// <summary>Constructor.</summary>
    /// <param name="dom">The DOM view model whose symbol this editor applies to.</param>
    /// <param name="source">The cluster-type configuration being edited.</param>
    public ClustersByTypeDOMSettingsViewModel(DomViewModel dom, ClustersConfig source)
    {
        _symbol = dom.Symbol;
        _domViewModel = dom;
        _source = source;
        // Read once here, so later changes to the exchange setting do not change which unit
        // ResetFullScaleVolume and InitializeDefault fill.
        _valuesInLots = TradingCore.ExchangeStorage.GetDOMConfig(_symbol.Exchange).GetSymbolTypeSettings(_symbol).ValuesInLots;

        ResetFullScaleVolumeCommand = ReactiveCommand.Create(ResetFullScaleVolume);
        ResetIsDeltaColorizingCommand = ReactiveCommand.Create(ResetIsDeltaColorizing);

        var config = dom.UserSettings;
        // A global-settings change on the general config or on any of the three cluster configs
        // only re-raises the volume-related properties.
        config.GeneralConfig.OnGlobalSettingsChanged += HandlleGlobalSettingChanged;
        config.ClustersByBidAskConfig.OnGlobalSettingsChanged += HandlleGlobalSettingChanged;
        config.ClustersByDeltaConfig.OnGlobalSettingsChanged += HandlleGlobalSettingChanged;
        config.ClustersByVolumeConfig.OnGlobalSettingsChanged += HandlleGlobalSettingChanged;
    }

    /// <summary>Whether the product runs in crypto mode.</summary>
    public bool IsCryptoMode => !ProductContext.IsInitialized || ProductContext.Current.IsCrypto;

    /// <summary>Column index of the editor settings so the DataGrid can switch between 2 and 1.</summary>
    public int LotsSettingsColumn => IsCryptoMode ? 1 : 2;

    /// <summary>Whether delta colorizing applies to this cluster type.</summary>
    public bool IsDeltaColorizeAvailable => _source.Type == ClustersType.ByVolume;

    /// <summary>Value of the FullScaleVolume in contracts.</summary>
    public decimal? FullScaleVolume
    {
        get => _source.FullScaleVolume;
        set
        {
            // The comparison runs before null becomes 0, so setting null while the value is
            // already 0 still runs the rest of the setter.
            if (FullScaleVolume == value)
                return;

            value ??= 0;

            // Called before the value is stored, on every real change, including those made by
            // InitializeDefault.
            AutoPopulateSettingsHelper.DisableLocalAutoPopulateVolumes(_domViewModel, true);

            _source.FullScaleVolume = value.Value;

            // A user edit makes lots the authoritative unit: the USD value is zeroed and only the
            // lots flag is marked local. During initialization the USD value and both flags are
            // left as they are.
            if (!_isInitializing)
            {
                _source.FullScaleVolumeInUSD = 0m;
                _source.IsFullScaleVolumeSetLocally = true;
                _source.IsFullScaleVolumeInUSDSetLocally = false;
            }

            // There is no direct notification here; RefrestDomConfig raises FullScaleVolume
            // together with the other volume properties.
            RefrestDomConfig();
        }
    }

    /// <summary>Value of the FullScaleVolume in USD.</summary>
    public decimal? FullScaleVolumeInUSD
    {
        get => _source.FullScaleVolumeInUSD;
        set
        {
            if (FullScaleVolumeInUSD == value)
                return;

            value ??= 0;

            AutoPopulateSettingsHelper.DisableLocalAutoPopulateVolumes(_domViewModel, true);

            // Mirrors FullScaleVolume: a user edit here zeroes the lots value and marks only the
            // USD value as local.
            _source.FullScaleVolumeInUSD = value.Value;

            if (!_isInitializing)
            {
                _source.FullScaleVolume = 0;
                _source.IsFullScaleVolumeSetLocally = false;
                _source.IsFullScaleVolumeInUSDSetLocally = true;
            }

            RefrestDomConfig();
        }
    }

    public bool IsFullScaleVolumeSetLocally => _source.IsFullScaleVolumeSetLocally;
    public bool IsFullScaleVolumeInUSDSetLocally => _source.IsFullScaleVolumeInUSDSetLocally;

    /// <summary>
    /// Reads the DOM's own general config, not the app-wide flag that InitializeDefault checks.
    /// </summary>
    public bool IsAutoPopulateVolumesDisabled => !_domViewModel.UserSettings.GeneralConfig.AutoPopulateVolumes;

    public decimal? MarkValuesFrom
    {
        get => _source.MarkValuesFrom;
        set
        {
            if (MarkValuesFrom == value)
                return;

            // A null from a cleared field is stored as 0 and reported back through the
            // notification.
            value ??= 0;
            _source.MarkValuesFrom = value.Value;
            this.RaisePropertyChanged();
        }
    }

    public decimal? ShowValuesFrom
    {
        get => _source.ShowValuesFrom;
        set
        {
            if (ShowValuesFrom == value)
                return;

            value ??= 0;
            _source.ShowValuesFrom = value.Value;
            this.RaisePropertyChanged();
        }
    }

    public bool IsDeltaColorizing
    {
        get => _source.IsDeltaColorizing;
        set
        {
            if (_source.IsDeltaColorizing == value)
                return;

            // Any change made here marks the value local; ResetIsDeltaColorizing is the path that
            // clears that mark.
            _source.IsDeltaColorizing = value;
            _source.IsDeltaColorizingSetLocally = true;
            this.RaisePropertyChanged();
            this.RaisePropertyChanged(nameof(IsDeltaColorizingSetLocally));
        }
    }

    public bool IsDeltaColorizingSetLocally => _source.IsDeltaColorizingSetLocally;

    internal ReactiveCommand<Unit, Unit> ResetFullScaleVolumeCommand { get; }
    internal ReactiveCommand<Unit, Unit> ResetIsDeltaColorizingCommand { get; }

    internal void InitializeDefault() // reinit specific default settings
    {
        // Holds the symbol-type settings; only their effective full-scale values are used below.
        var valuesInLots = TradingCore.ExchangeStorage.GetDOMConfig(_symbol.Exchange).GetSymbolTypeSettings(_symbol);

        _source.FullScaleVolume = 0;
        // Both unit flags are cleared first, so the values written below count as defaults rather
        // than local edits.
        _source.IsFullScaleVolumeSetLocally = _source.IsFullScaleVolumeInUSDSetLocally = false;

        // App-wide DOM flag. When it is set, all six manual volumes of the general config are
        // zeroed, covering every cluster type and not just this one.
        var autoPopulateVolumes = TradeApp.Core.ProgramCore.ConfigManager.DOM.AutoPopulateVolumes;

        if (autoPopulateVolumes)
        {
            _source.FullScaleVolumeInUSD = 0;

            _domViewModel.UserSettings.GeneralConfig.ManualVolumeByBidAsk = 0;
            _domViewModel.UserSettings.GeneralConfig.ManualVolumeByDelta = 0;
            _domViewModel.UserSettings.GeneralConfig.ManualVolumeByVolume = 0;

            _domViewModel.UserSettings.GeneralConfig.ManualVolumeInUSDByBidAsk = 0;
            _domViewModel.UserSettings.GeneralConfig.ManualVolumeInUSDByDelta = 0;
            _domViewModel.UserSettings.GeneralConfig.ManualVolumeInUSDByVolume = 0;
        }
        else
        {
            // Keeps the setters below from zeroing the other unit or setting local flags.
            // RefrestDomConfig, which a setter runs on a real change, also sets the flag back to
            // false.
            _isInitializing = true;
            switch (_source.Type)
            {
                case ClustersType.ByDelta:
                    // Uses the constructor snapshot. For example, with ByDelta, an effective value
                    // of 500 and lots mode, FullScaleVolume and ManualVolumeByDelta become 500 and
                    // ManualVolumeInUSDByDelta becomes 0. In USD mode the USD fields get 500 and
                    // ManualVolumeByDelta gets 0.
                    if (_valuesInLots)
                    {
                        FullScaleVolume = valuesInLots.EffectiveFullScaleVolumeByDelta;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeByDelta = valuesInLots.EffectiveFullScaleVolumeByDelta;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeInUSDByDelta = 0;
                    }
                    else
                    {
                        FullScaleVolumeInUSD = valuesInLots.EffectiveFullScaleVolumeByDelta;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeInUSDByDelta = valuesInLots.EffectiveFullScaleVolumeByDelta;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeByDelta = 0;
                    }

                    break;

                case ClustersType.ByBidAsk:
                    if (_valuesInLots)
                    {
                        FullScaleVolume = valuesInLots.EffectiveFullScaleVolumeByBidAsk;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeByBidAsk = valuesInLots.EffectiveFullScaleVolumeByBidAsk;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeInUSDByBidAsk = 0;
                    }
                    else
                    {
                        FullScaleVolumeInUSD = valuesInLots.EffectiveFullScaleVolumeByBidAsk;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeInUSDByBidAsk = valuesInLots.EffectiveFullScaleVolumeByBidAsk;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeByBidAsk = 0;
                    }

                    break;

                case ClustersType.ByVolume:
                    if (_valuesInLots)
                    {
                        FullScaleVolume = valuesInLots.EffectiveFullScaleVolumeByVolume;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeByVolume = valuesInLots.EffectiveFullScaleVolumeByVolume;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeInUSDByVolume = 0;
                    }
                    else
                    {
                        FullScaleVolumeInUSD = valuesInLots.EffectiveFullScaleVolumeByVolume;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeInUSDByVolume = valuesInLots.EffectiveFullScaleVolumeByVolume;
                        _domViewModel.UserSettings.GeneralConfig.ManualVolumeByVolume = 0;
                    }

                    break;
            }

            _isInitializing = false;
        }

        ResetIsDeltaColorizing();
        // Runs even when a setter above returned early because the value was unchanged, for
        // example an effective value of 0 after FullScaleVolume was already zeroed.
        RefrestDomConfig();
    }

    private void RefrestDomConfig()
    {
        // Recomputes the config's lots and USD values for the symbol before the bindings read them
        // back.
        _source.UpdateLotsAndUSDValues(_symbol);

        // Notifications are raised with the flag set, so a setter reached while they are handled
        // does not zero the other unit or alter the local flags. Afterwards the flag is false
        // whatever it was before.
        _isInitializing = true;
        RaiseVolumePropertiesChanged();
        _isInitializing = false;
    }

    private void ResetFullScaleVolume()
    {
        var globalSettings = TradingCore.ExchangeStorage.GetDOMConfig(_symbol.Exchange).GetSymbolTypeSettings(_symbol);

        // Stays 0 for any type other than the three handled below.
        decimal value = default;
        switch (_source.Type)
        {
            case ClustersType.ByDelta:
                value = globalSettings.EffectiveFullScaleVolumeByDelta;
                break;
            case ClustersType.ByBidAsk:
                value = globalSettings.EffectiveFullScaleVolumeByBidAsk;
                break;
            case ClustersType.ByVolume:
                value = globalSettings.EffectiveFullScaleVolumeByVolume;
                break;
        }

        // Writes the effective value into the unit chosen by the constructor snapshot and zeroes
        // the other. For example, USD mode with an effective value of 500 gives FullScaleVolume 0
        // and FullScaleVolumeInUSD 500.
        if (_valuesInLots)
        {
            _source.FullScaleVolume = value;
            _source.FullScaleVolumeInUSD = 0;
        }
        else
        {
            _source.FullScaleVolume = 0;
            _source.FullScaleVolumeInUSD = value;
        }

        // Unlike the setters, the reset does not call the auto-populate helper; it only clears
        // both local flags.
        _source.IsFullScaleVolumeSetLocally = _source.IsFullScaleVolumeInUSDSetLocally = false;

        RefrestDomConfig();
    }

    private void ResetIsDeltaColorizing()
    {
        var exDomConfig = TradingCore.ExchangeStorage.GetDOMConfig(_symbol.Exchange);

        // Takes the exchange-level flag rather than a symbol-type setting.
        _source.IsDeltaColorizing = exDomConfig.IsDeltaColorizing;
        _source.IsDeltaColorizingSetLocally = false;

        this.RaisePropertyChanged(nameof(IsDeltaColorizing));
        this.RaisePropertyChanged(nameof(IsDeltaColorizingSetLocally));
    }

    private void HandlleGlobalSettingChanged(object sender, EventArgs a) => RaiseVolumePropertiesChanged();

    /// <summary>
    /// Called from RefrestDomConfig and from global-settings events.
    /// </summary>
    private void RaiseVolumePropertiesChanged()
    {
        RaisePropertyChanged(nameof(FullScaleVolume));
        RaisePropertyChanged(nameof(FullScaleVolumeInUSD));
        RaisePropertyChanged(nameof(IsFullScaleVolumeSetLocally));
        RaisePropertyChanged(nameof(IsFullScaleVolumeInUSDSetLocally));
        RaisePropertyChanged(nameof(IsAutoPopulateVolumesDisabled));
    }
}
