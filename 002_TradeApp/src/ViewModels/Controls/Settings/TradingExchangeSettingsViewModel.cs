/*
 * Edits the spot and futures trading settings of one exchange, whose TradingExchangeConfig is
 * fetched from ExchangeStorage. Initialize wraps both config sections in TradingSettingsViewModel
 * children, and the property setters subscribe to each child's PropertyChanged. When one of eight
 * value or mode properties changes, Apply copies the children's values back into the config. It
 * then asks every open DOM on the same base exchange to reload its settings from the global
 * config. A flag set during Initialize keeps child setup from triggering that write-back.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.Configuration;
using TradeApp.TradingSystem;
using TradeApp.Core.Product;


namespace TradeApp.ViewModels.Controls.Settings;
internal sealed class TradingExchangeSettingsViewModel : ViewModelBase {
    private readonly TradingExchangeConfig _model;
    /// <summary>
    /// Set during Initialize so OnSettingChanged ignores notifications while the children are being
    /// replaced.
    /// </summary>
    private bool _isApplyingInitialSettings;
    private TradingSettingsViewModel? _spotSettings;
    private TradingSettingsViewModel? _futuresSettings;

    public TradingExchangeSettingsViewModel(ExchangeType exchangeType) {
        _model = TradingCore.ExchangeStorage.GetTradingConfig(exchangeType);
        Initialize();
    }

    public ExchangeType ExchangeType => _model.ExchangeType;

    public TradingSettingsViewModel? SpotSettings {
        get => _spotSettings;
        set {
            if (ReferenceEquals(_spotSettings, value)) {
                return;
            }

            // The old instance is unsubscribed before replacement so its later edits no longer
            // trigger Apply; the new one is then subscribed, and assigning null leaves no
            // subscription.
            if (_spotSettings is null) {
            } else {
                _spotSettings.PropertyChanged -= OnSettingChanged;
            }

            _spotSettings = value;
            if (_spotSettings is null) {
            } else {
                _spotSettings.PropertyChanged += OnSettingChanged;
            }

            RaisePropertyChanged(nameof(SpotSettings));
        }
    }

    public TradingSettingsViewModel? FuturesSettings {
        get => _futuresSettings;
        set {
            if (ReferenceEquals(_futuresSettings, value)) {
                return;
            }

            if (_futuresSettings is null) {
            } else {
                _futuresSettings.PropertyChanged -= OnSettingChanged;
            }

            _futuresSettings = value;
            if (_futuresSettings is null) {
            } else {
                _futuresSettings.PropertyChanged += OnSettingChanged;
            }

            RaisePropertyChanged(nameof(FuturesSettings));
        }
    }

    [MemberNotNull(nameof(SpotSettings), nameof(FuturesSettings))]
    internal void Initialize() {
        _isApplyingInitialSettings = true;
        try {
            // Both children are built from the model's current values; the
            // TradingSettingsViewModel constructor assigns fields without raising changes.
            SpotSettings = new TradingSettingsViewModel(_model.SpotSettings);

            FuturesSettings = new TradingSettingsViewModel(_model.FuturesSettings);
        } finally {
            _isApplyingInitialSettings = false;
        }
    }

    internal void SaveSettings() {
        // Slippage modes are written as Percent for both markets and the children's slippage modes
        // are not copied, while numeric values and auto stop/take modes are copied.
        _model.SpotSettings.StopSlippage = SpotSettings!.StopSlippage;
        _model.SpotSettings.StopSlippageMode = SlippageMode.Percent;
        _model.SpotSettings.TriggerSlippage = SpotSettings.TriggerSlippage;
        _model.SpotSettings.TriggerSlippageMode = SlippageMode.Percent;
        _model.SpotSettings.AutoStop = SpotSettings.AutoStop;
        _model.SpotSettings.AutoStopMode = SpotSettings.AutoStopMode;
        _model.SpotSettings.AutoTake = SpotSettings.AutoTake;
        _model.SpotSettings.AutoTakeMode = SpotSettings.AutoTakeMode;

        _model.FuturesSettings.StopSlippage = FuturesSettings!.StopSlippage;
        _model.FuturesSettings.StopSlippageMode = SlippageMode.Percent;
        _model.FuturesSettings.TriggerSlippage = FuturesSettings.TriggerSlippage;
        _model.FuturesSettings.TriggerSlippageMode = SlippageMode.Percent;
        _model.FuturesSettings.AutoStop = FuturesSettings.AutoStop;
        _model.FuturesSettings.AutoStopMode = FuturesSettings.AutoStopMode;
        _model.FuturesSettings.AutoTake = FuturesSettings.AutoTake;
        _model.FuturesSettings.AutoTakeMode = FuturesSettings.AutoTakeMode;
    }

    private void Apply() {
        SaveSettings();
        // DOMs with no symbol are skipped; a DOM reloads only when its symbol's base exchange type
        // equals this config's exchange, and always after the save above.
        foreach (var domViewModel in TradeApp.Core.ProgramCore.DockingManager.GetDOMs()) {
            var sym = domViewModel.Symbol;
            if (sym is not null && ExchangeTypeUtility.GetBaseExchangeType(sym.Exchange) == _model.ExchangeType) {
                domViewModel.UpdateTradingSettingsFromGlobal();
            }
        }
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs args) {
        // Only the eight listed names trigger Apply. Derived notifications such as
        // StopSlippageInput or StopIsPercent are ignored, but the base value or mode change raised
        // alongside them still gets through.
        if (_isApplyingInitialSettings
            || (args.PropertyName != nameof(TradingSettingsViewModel.StopSlippage)
            && args.PropertyName != nameof(TradingSettingsViewModel.StopSlippageMode)
            && args.PropertyName != nameof(TradingSettingsViewModel.TriggerSlippage)
            && args.PropertyName != nameof(TradingSettingsViewModel.TriggerSlippageMode)
            && args.PropertyName != nameof(TradingSettingsViewModel.AutoStop)
            && args.PropertyName != nameof(TradingSettingsViewModel.AutoStopMode)
            && args.PropertyName != nameof(TradingSettingsViewModel.AutoTake)
            && args.PropertyName != nameof(TradingSettingsViewModel.AutoTakeMode))) {
            return;
        }

        Apply();
    }
}
