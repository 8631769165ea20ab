/*
 * Holds an editable copy of one TradingSettings for binding: stop slippage, trigger slippage, auto
 * stop and auto take, each with a mode. Each amount is kept twice, as a committed decimal and a
 * nullable input mirror. Setting the decimal writes both. Setting the input maps null to 0 for the
 * decimal but keeps null for the field. Every amount is clamped at zero and only changed halves
 * are notified. Mode setters also announce the boolean radio properties, number styles and
 * increments derived from the mode. The source object is not kept, so values reach a model only
 * when another view model reads them back.
 */
using System;
using System.Globalization;
using TradeApp.Models.Configuration;
using TradeApp.Core.Product;


namespace TradeApp.ViewModels.Controls.Settings;
internal sealed class TradingSettingsViewModel : ViewModelBase {
    

    /// <summary>
    /// Value and input start equal, and nothing is clamped or notified here.
    /// </summary>
    public TradingSettingsViewModel(TradingSettings tradingSettings) {
        _stopSlippage = tradingSettings.StopSlippage;
        _stopSlippageInput = tradingSettings.StopSlippage;
        _stopSlippageMode = tradingSettings.StopSlippageMode;
        
        _triggerSlippage = tradingSettings.TriggerSlippage;
        _triggerSlippageInput = tradingSettings.TriggerSlippage;
        _triggerSlippageMode = tradingSettings.TriggerSlippageMode;

        _autoStop = tradingSettings.AutoStop;
        _autoStopInput = tradingSettings.AutoStop;
        _autoStopMode = tradingSettings.AutoStopMode;

        _autoTake = tradingSettings.AutoTake;
        _autoTakeInput = tradingSettings.AutoTake;
        _autoTakeMode = tradingSettings.AutoTakeMode;
    }

    private decimal _stopSlippage;

    public decimal StopSlippage {
        get => _stopSlippage;
        set {
            // Setting the committed value also overwrites the input mirror with the same number.
            SetStopSlippage(value, value);
        }
    }

    private decimal? _stopSlippageInput;

    public decimal? StopSlippageInput {
        get => _stopSlippageInput;
        // An empty field stores null as the input but 0 as the committed value. Example: input 5
        // then cleared gives StopSlippage 0 and StopSlippageInput null, and both are notified.
        set => SetStopSlippage(value ?? 0m, value);
    }

    private SlippageMode _stopSlippageMode;

    public SlippageMode StopSlippageMode {
        get => _stopSlippageMode;
        set {
            if (_stopSlippageMode == value) {
                return;
            }

            _stopSlippageMode = value;
            RaisePropertyChanged(nameof(StopSlippageMode));
            // The derived flags and the number style read the mode, so each gets its own
            // notification.
            RaisePropertyChanged(nameof(StopIsPercent));
            RaisePropertyChanged(nameof(StopIsTicks));
            RaisePropertyChanged(nameof(StopNumberStyle));
        }
    }

    public bool StopIsPercent {
        get => StopSlippageMode == SlippageMode.Percent;
        // Only two slippage modes are used here: clearing Percent selects Ticks, and clearing
        // Ticks selects Percent.
        set => StopSlippageMode = value ? SlippageMode.Percent : SlippageMode.Ticks;
    }

    public bool StopIsTicks {
        get => StopSlippageMode == SlippageMode.Ticks;
        set => StopSlippageMode = value ? SlippageMode.Ticks : SlippageMode.Percent;
    }

    /// <summary>
    /// Ticks take whole numbers only, since NumberStyles.None allows digits alone; Percent also
    /// allows a decimal point.
    /// </summary>
    public NumberStyles StopNumberStyle => StopSlippageMode == SlippageMode.Ticks ? NumberStyles.None : NumberStyles.AllowDecimalPoint;

    private decimal _triggerSlippage;

    public decimal TriggerSlippage {
        get => _triggerSlippage;
        set {
            SetTriggerSlippage(value, value);
        }
    }

    private decimal? _triggerSlippageInput;

    public decimal? TriggerSlippageInput {
        get => _triggerSlippageInput;
        // Same split as StopSlippageInput: clearing the field stores null as input and 0 as value.
        set => SetTriggerSlippage(value ?? 0m, value);
    }

    private SlippageMode _triggerSlippageMode;

    public SlippageMode TriggerSlippageMode {
        get => _triggerSlippageMode;
        set {
            if (_triggerSlippageMode == value) {
                return;
            }

            _triggerSlippageMode = value;
            RaisePropertyChanged(nameof(TriggerSlippageMode));
            RaisePropertyChanged(nameof(TriggerIsPercent));
            RaisePropertyChanged(nameof(TriggerIsTicks));
            RaisePropertyChanged(nameof(TriggerNumberStyle));
        }
    }

    public bool TriggerIsPercent {
        get => TriggerSlippageMode == SlippageMode.Percent;
        set => TriggerSlippageMode = value ? SlippageMode.Percent : SlippageMode.Ticks;
    }

    public bool TriggerIsTicks {
        get => TriggerSlippageMode == SlippageMode.Ticks;
        set => TriggerSlippageMode = value ? SlippageMode.Ticks : SlippageMode.Percent;
    }

    public NumberStyles TriggerNumberStyle => TriggerSlippageMode == SlippageMode.Ticks ? NumberStyles.None : NumberStyles.AllowDecimalPoint;


    private decimal _autoStop;

    public decimal AutoStop {
        get => _autoStop;
        set {
            SetAutoStop(value, value);
        }
    }

    private AutoTakeStopMode _autoStopMode;

    public AutoTakeStopMode AutoStopMode {
        get => _autoStopMode;
        set {
            if (_autoStopMode == value) {
                return;
            }

            _autoStopMode = value;
            RaisePropertyChanged(nameof(AutoStopMode));
            RaisePropertyChanged(nameof(AutoStopIsPercent));
            RaisePropertyChanged(nameof(AutoStopIsMoney));
            RaisePropertyChanged(nameof(AutoStopNumberStyle));
            RaisePropertyChanged(nameof(AutoStopIsTicks));
            // The increment and number style depend on tick mode, so they are re-announced
            // together with the three mode flags.
            RaisePropertyChanged(nameof(AutoStopIncrement));
        }
    }

    public bool AutoStopIsPercent {
        get => AutoStopMode == AutoTakeStopMode.Percent;
        // Clearing Percent picks Ticks in the prop product and Money otherwise.
        set => AutoStopMode = value ? AutoTakeStopMode.Percent : ProductContext.Current.IsProp ? AutoTakeStopMode.Ticks : AutoTakeStopMode.Money;
    }

    public bool AutoStopIsMoney {
        get => AutoStopMode == AutoTakeStopMode.Money;
        // Clearing Money selects Percent, while clearing Ticks selects Money in every product.
        set => AutoStopMode = value ? AutoTakeStopMode.Money : AutoTakeStopMode.Percent;
    }

    public bool AutoStopIsTicks {
        get => AutoStopMode == AutoTakeStopMode.Ticks;
        set => AutoStopMode = value ? AutoTakeStopMode.Ticks : AutoTakeStopMode.Money;
    }

    /// <summary>
    /// Ticks step by whole units; percent and money step by 0.01.
    /// </summary>
    public decimal AutoStopIncrement => AutoStopIsTicks ? 1m : 0.01m;

    public NumberStyles AutoStopNumberStyle => AutoStopIsTicks ? NumberStyles.None : NumberStyles.AllowDecimalPoint;

    private decimal? _autoStopInput;

    public decimal? AutoStopInput {
        get => _autoStopInput;
        set => SetAutoStop(value ?? 0m, value);
    }

    private decimal _autoTake;

    public decimal AutoTake {
        get => _autoTake;
        set {
            SetAutoTake(value, value);
        }
    }

    private AutoTakeStopMode _autoTakeMode;

    public AutoTakeStopMode AutoTakeMode {
        get => _autoTakeMode;
        set {
            if (_autoTakeMode == value) {
                return;
            }

            _autoTakeMode = value;
            RaisePropertyChanged(nameof(AutoTakeMode));
            RaisePropertyChanged(nameof(AutoTakeIsPercent));
            RaisePropertyChanged(nameof(AutoTakeIsMoney));
            RaisePropertyChanged(nameof(AutoTakeNumberStyle));
            RaisePropertyChanged(nameof(AutoTakeIsTicks));
            RaisePropertyChanged(nameof(AutoTakeIncrement));
        }
    }

    public bool AutoTakeIsPercent {
        get => AutoTakeMode == AutoTakeStopMode.Percent;
        // Same rule as AutoStopIsPercent: clearing Percent gives Ticks in the prop product and
        // Money otherwise.
        set => AutoTakeMode = value ? AutoTakeStopMode.Percent : ProductContext.Current.IsProp ? AutoTakeStopMode.Ticks : AutoTakeStopMode.Money;
    }

    public bool AutoTakeIsMoney {
        get => AutoTakeMode == AutoTakeStopMode.Money;
        set => AutoTakeMode = value ? AutoTakeStopMode.Money : AutoTakeStopMode.Percent;
    }

    public bool AutoTakeIsTicks {
        get => AutoTakeMode == AutoTakeStopMode.Ticks;
        set => AutoTakeMode = value ? AutoTakeStopMode.Ticks : AutoTakeStopMode.Money;
    }

    public decimal AutoTakeIncrement => AutoTakeIsTicks ? 1m : 0.01m;

    public NumberStyles AutoTakeNumberStyle => AutoTakeIsTicks ? NumberStyles.None : NumberStyles.AllowDecimalPoint;

    private decimal? _autoTakeInput;

    public decimal? AutoTakeInput {
        get => _autoTakeInput;
        set => SetAutoTake(value ?? 0m, value);
    }

    private void SetStopSlippage(decimal value, decimal? input) {
        // Negative numbers become 0 in both the value and the input, and a null input stays null.
        // Example: input -3 stores 0 and 0.
        value = Math.Max(0m, value);
        input = input is null ? null : Math.Max(0m, input.Value);
        var valueChanged = _stopSlippage != value;
        var inputChanged = _stopSlippageInput != input;

        // Returns when neither half changed; otherwise both are stored and only the changed ones
        // are notified. Example: with value 0 and input null, setting input to 0 raises only
        // StopSlippageInput.
        if (!valueChanged && !inputChanged) {
            return;
        }

        _stopSlippage = value;
        _stopSlippageInput = input;
        if (valueChanged) {
            RaisePropertyChanged(nameof(StopSlippage));
        }

        if (inputChanged) {
            RaisePropertyChanged(nameof(StopSlippageInput));
        }
    }

    /// <summary>
    /// Same clamp and notify rules as SetStopSlippage, applied to the trigger pair.
    /// </summary>
    private void SetTriggerSlippage(decimal value, decimal? input) {
        value = Math.Max(0m, value);
        input = input is null ? null : Math.Max(0m, input.Value);
        var valueChanged = _triggerSlippage != value;
        var inputChanged = _triggerSlippageInput != input;

        if (!valueChanged && !inputChanged) {
            return;
        }

        _triggerSlippage = value;
        _triggerSlippageInput = input;
        if (valueChanged) {
            RaisePropertyChanged(nameof(TriggerSlippage));
        }

        if (inputChanged) {
            RaisePropertyChanged(nameof(TriggerSlippageInput));
        }
    }

    /// <summary>
    /// Same rules for the auto stop pair: clamp at 0, store both halves, notify only what changed.
    /// </summary>
    private void SetAutoStop(decimal value, decimal? input) {
        value = Math.Max(0m, value);
        input = input is null ? null : Math.Max(0m, input.Value);
        var valueChanged = _autoStop != value;
        var inputChanged = _autoStopInput != input;

        if (!valueChanged && !inputChanged) {
            return;
        }

        _autoStop = value;
        _autoStopInput = input;
        if (valueChanged) {
            RaisePropertyChanged(nameof(AutoStop));
        }

        if (inputChanged) {
            RaisePropertyChanged(nameof(AutoStopInput));
        }
    }

    /// <summary>
    /// Same rules for the auto take pair; a null input still commits 0.
    /// </summary>
    private void SetAutoTake(decimal value, decimal? input) {
        value = Math.Max(0m, value);
        input = input is null ? null : Math.Max(0m, input.Value);
        var valueChanged = _autoTake != value;
        var inputChanged = _autoTakeInput != input;

        if (!valueChanged && !inputChanged) {
            return;
        }

        _autoTake = value;
        _autoTakeInput = input;
        if (valueChanged) {
            RaisePropertyChanged(nameof(AutoTake));
        }

        if (inputChanged) {
            RaisePropertyChanged(nameof(AutoTakeInput));
        }
    }
}
