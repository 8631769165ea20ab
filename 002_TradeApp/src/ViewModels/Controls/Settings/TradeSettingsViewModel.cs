/*
 * Presents the trading part of the settings screen. Most properties read and write a TradingConfig
 * directly and raise a change only when the stored value differs. SlTpPnlModes mirrors the
 * SlTpPnlDisplay flags as an ordered list: RefreshSlTpPnlModes copies config to list,
 * SaveSlTpPnlModes copies list to config, and a guard flag stops the two from feeding each other.
 * Outside the prop product, Exchanges lists the trading-capable exchanges. SelectExchange swaps
 * per-exchange volume and settings view models into the owner control's two child controls,
 * caching the outgoing ones by exchange type so edits survive switching tabs.
 */
using System;
using System.Collections;
using Avalonia.Collections;
using ReactiveUI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using EnumsNET;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Controls.Settings;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.App.Enums.DOM;
using TradeApp.TradingSystem;
using TradeApp.Core.Product;


namespace TradeApp.ViewModels.Controls.Settings;
internal sealed class TradeSettingsViewModel : ViewModelBase {
    private readonly TradingConfig _source;
    /// <summary>
    /// Cache of view models taken from the owner's GlobalVolumesControl, keyed by exchange type and
    /// filled by SelectExchange; it holds at most one per exchange.
    /// </summary>
    private readonly Dictionary<ExchangeType, ExchangeGlobalVolumesControlViewModel> _volumes = new();
    private readonly Dictionary<ExchangeType, TradingExchangeSettingsViewModel> _settings = new();
    private readonly TradeSettingsControl _owner;
    /// <summary>
    /// True only while RefreshSlTpPnlModes rewrites the list, so SaveSlTpPnlModes can ignore
    /// selection changes that this rewrite causes.
    /// </summary>
    private bool _isSynchronizingSlTpPnlModes;
    private readonly AvaloniaList<SlTpPnLDisplayMode> _slTpPnlModes = new();

    public TradeSettingsViewModel(TradeSettingsControl owner, TradingConfig source) {
        _owner = owner;
        _source = source;
        // The list is filled before the prop check so it matches the config on both constructor
        // paths.
        RefreshSlTpPnlModes();

        // The prop product gets an empty exchange list and the constructor does not call
        // SelectExchange, so neither child control gets a DataContext here.
        if (ProductContext.Current.IsProp) {
            Exchanges = new ObservableCollection<TradeSettingsExchangeItem>();
            return;
        }

        var exchangeTypes = Enums.GetValues<ExchangeType>();
        var exchangeItems = new List<TradeSettingsExchangeItem>(exchangeTypes.Count);
        var isFirstSupportedExchange = true;
        foreach (var exchangeType in exchangeTypes.Cast<ExchangeType>()) {
            // Exchanges missing from storage, flagged IsBraroro, or without trading support are
            // left out; the rest keep enum order.
            if (!TradingCore.ExchangeStorage.Contains(exchangeType)) {
                continue;
            }

            var exchange = TradingCore.ExchangeStorage[exchangeType];
            if (exchange.IsBraroro || !exchange.IsSupportTrading) {
                continue;
            }

            // Only the first added item receives true.
            exchangeItems.Add(new TradeSettingsExchangeItem(exchange, this, isFirstSupportedExchange));
            isFirstSupportedExchange = false;
        }

        Exchanges = new ObservableCollection<TradeSettingsExchangeItem>(exchangeItems);
        
        // The first listed exchange is selected when the view model is built.
        SelectExchange(Exchanges[0]);
    }

    public AvaloniaList<SlTpPnLDisplayMode> SlTpPnlModes => _slTpPnlModes;

    public bool CancelOrdersInAltCloseMode {
        get => _source.CancelOrdersInAltClose;
        set {
            if (_source.CancelOrdersInAltClose == value) {
                return;
            }

            _source.CancelOrdersInAltClose = value;
            RaisePropertyChanged(nameof(CancelOrdersInAltCloseMode));
        }
    }

    public bool UseServerStopLoss {
        get => _source.UseServerStopLoss;
        set {
            if (_source.UseServerStopLoss == value) {
                return;
            }

            _source.UseServerStopLoss = value;
            RaisePropertyChanged(nameof(UseServerStopLoss));
        }
    }

    public bool UseServerTakeProfit {
        get => _source.UseServerTakeProfit;
        set {
            if (_source.UseServerTakeProfit == value) {
                return;
            }

            _source.UseServerTakeProfit = value;
            RaisePropertyChanged(nameof(UseServerTakeProfit));
        }
    }

    public CalculateAveragePriceType CalculateAveragePrice {
        get => _source.CalculateAveragePrice;
        set {
            if (value == _source.CalculateAveragePrice) {
                return;
            }

            _source.CalculateAveragePrice = value;
            RaisePropertyChanged(nameof(CalculateAveragePrice));
            // PnlDisplay is notified as well, so its bindings re-read the config after the
            // average-price setting changes.
            RaisePropertyChanged(nameof(PnlDisplay));
        }
    }

    public PnlDisplayType PnlDisplay {
        get => _source.PnlDisplay;
        set {
            if (value == _source.PnlDisplay) {
                return;
            }

            _source.PnlDisplay = value;
            RaisePropertyChanged(nameof(PnlDisplay));
        }
    }

    public bool ConversionToLots {
        get => _source.ConversionToLots;
        set {
            if (value == _source.ConversionToLots) {
                return;
            }

            _source.ConversionToLots = value;
            RaisePropertyChanged(nameof(ConversionToLots));
        }
    }

    public bool AutoOrdersCancel {
        get => _source.AutoOrdersCancel;
        set {
            if (value == _source.AutoOrdersCancel) {
                return;
            }

            _source.AutoOrdersCancel = value;
            RaisePropertyChanged(nameof(AutoOrdersCancel));
        }
    }

    public ObservableCollection<TradeSettingsExchangeItem> Exchanges { get; set; }

    internal static void SynchronizeSlTpPnlModes(IList<SlTpPnLDisplayMode> selected, SlTpPnLDisplayMode mode) {
        var isUsdtSelected = (mode & SlTpPnLDisplayMode.Usdt) != 0;
        var isPercentSelected = (mode & SlTpPnLDisplayMode.Percent) != 0;
        var expectedCount = (isUsdtSelected ? 1 : 0) + (isPercentSelected ? 1 : 0);
        // Returns without touching the list when it already holds exactly the expected entries in
        // Usdt-then-Percent order. Example: mode has both flags and the list is [Percent, Usdt];
        // the count is 2 but selected[0] is not Usdt, so the list is rebuilt as [Usdt, Percent].
        // With neither flag, expectedCount is 0 and any non-empty list is cleared; the Percent
        // index check runs only when expectedCount is at least 1.
        if (selected.Count == expectedCount
            && (!isUsdtSelected || selected[0] == SlTpPnLDisplayMode.Usdt)
            && (!isPercentSelected || selected[expectedCount - 1] == SlTpPnLDisplayMode.Percent)) {
            return;
        }

        selected.Clear();
        if (isUsdtSelected) {
            selected.Add(SlTpPnLDisplayMode.Usdt);
        }

        if (isPercentSelected) {
            selected.Add(SlTpPnLDisplayMode.Percent);
        }
    }
    internal void InitializeDefault() {
        _source.InitializeDefault();
        RefreshSlTpPnlModes();
        // The refresh follows the reset so the list reflects the default SlTpPnlDisplay; only
        // these four properties are re-announced.
        RaisePropertyChanged(nameof(AutoOrdersCancel));
        RaisePropertyChanged(nameof(CancelOrdersInAltCloseMode));
        RaisePropertyChanged(nameof(UseServerStopLoss));
        RaisePropertyChanged(nameof(UseServerTakeProfit));
    }

    internal void RefreshSlTpPnlModes() {
        _isSynchronizingSlTpPnlModes = true;
        try {
            SynchronizeSlTpPnlModes(SlTpPnlModes, _source.SlTpPnlDisplay);
        } finally {
            _isSynchronizingSlTpPnlModes = false;
        }
    }

    internal void SaveSlTpPnlModes(IReadOnlyList<object> selected) {
        if (_isSynchronizingSlTpPnlModes) {
            return;
        }

        // Items that are not SlTpPnLDisplayMode are skipped, and the remaining modes go through
        // TradingConfig.NormalizeSlTpPnlSelection before being stored.
        var modes = new List<SlTpPnLDisplayMode>(selected.Count);
        foreach (var item in selected) {
            if (item is SlTpPnLDisplayMode mode) {
                modes.Add(mode);
            }
        }

        _source.SlTpPnlDisplay = TradingConfig.NormalizeSlTpPnlSelection(modes);
        // Re-syncs the list to the stored flags, which puts it back into Usdt-then-Percent order.
        RefreshSlTpPnlModes();
    }

    /// <summary>
    /// The check on item == selectedExchange leaves the chosen tab checked. The view model swap
    /// runs once per selection, including when only a single exchange is listed.
    /// </summary>
    internal void SelectExchange(TradeSettingsExchangeItem selectedExchange) {
        foreach (var item in Exchanges) {
            if (item != selectedExchange) {
                item.IsChecked = false;
            }
        }

        // Before the swap, the view models currently bound to the child controls are stored under
        // their own exchange type, so returning to that exchange reuses them along with any edits.
        // Example: select A, then B, then A; the second visit to A reuses the instances cached
        // when B was selected.
        if (_owner.GlobalVolumesControl.DataContext is ExchangeGlobalVolumesControlViewModel volumesViewModel) {
            _volumes[volumesViewModel.ExchangeType] = volumesViewModel;
        }

        if (_owner.TradingExchangeSettingsControl.DataContext is TradingExchangeSettingsViewModel settingsViewModel) {
            _settings[settingsViewModel.ExchangeType] = settingsViewModel;
        }

        var volumes = _volumes.TryGetValue(selectedExchange.ExchangeType, out var existingVolumes)
            ? existingVolumes
            : new ExchangeGlobalVolumesControlViewModel(selectedExchange.ExchangeType);
        // Copied from the global trade config on every selection, so a cached instance also picks
        // up a changed value.
        volumes.ShortenVolumesAfter1K = TradeApp.Core.ProgramCore.ConfigManager.Trade.ShortenVolumeAfter1K;
        _owner.GlobalVolumesControl.DataContext = volumes;
        // A settings view model is created from the exchange's stored config only on the first
        // visit to that exchange.
        _owner.TradingExchangeSettingsControl.DataContext = _settings.TryGetValue(selectedExchange.ExchangeType, out var existingSettings)
            ? existingSettings
            : new TradingExchangeSettingsViewModel(selectedExchange.ExchangeType);
    }
}
