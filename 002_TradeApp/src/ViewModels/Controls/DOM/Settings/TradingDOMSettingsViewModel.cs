/*
 * Lets the user edit one symbol's DOM trading settings: auto stop, auto take, limit order range,
 * and stop and trigger order slippage, each with a value and a unit or mode, read from and written
 * straight to the supplied TradingConfig. Setting auto stop, auto take or either slippage marks
 * that setting as set locally and raises LocalSettingsChanged. The Reset methods copy the
 * exchange's global spot or futures settings back in and clear the local flag, with
 * _isBulkConfigChange blocking the local-marking helpers meanwhile. The constructor clamps stored
 * values and refreshes every non-local setting from the global ones. Mode switches are logged at
 * once, while value edits are logged through 300 ms throttled subscriptions that exist only while
 * the view model is activated.
 */
using System.Globalization;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.DOM.Settings;

internal sealed class TradingDOMSettingsViewModel : ViewModelBase,
    IActivatableViewModel
{
    /// <summary>
    /// Every property reads and writes this object directly, so edits land in the caller's config
    /// instance rather than in a copy held here.
    /// </summary>
    private readonly TradingConfig _config;
    private readonly Symbol       _symbol;

    /// <summary>
    /// Shared by all five throttled log streams: the first four calls to Logging, from whichever
    /// properties they come, are dropped. It only counts down and is never restored.
    /// </summary>
    private int _initialLogSkipCount = 4;

    public TradingDOMSettingsViewModel(TradingConfig source,
                                       Symbol symbol)
    {
        _config = source;
        _symbol = symbol;

        // Only the setters and resets clamp, so values already stored negative are forced up to
        // zero here. Locally set values keep the clamped result; the others are overwritten by the
        // refresh below.
        ClampAllConfigValues();

        InitializeDefaultCommand = ReactiveCommand.Create(InitializeDefault);
        ResetAutoStopToGlobalCommand = ReactiveCommand.Create(ResetAutoStopLevel);
        ResetAutoTakeToGlobalCommand = ReactiveCommand.Create(ResetAutoTakeLevel);
        ResetTriggerOrderSlippageToGlobalCommand = ReactiveCommand.Create(ResetTriggerOrderSlippage);
        ResetStopOrderSlippageToGlobalCommand = ReactiveCommand.Create(ResetStopOrderSlippage);

        // Runs inside the constructor, so no handler can be attached yet and the
        // LocalSettingsChanged raised by each reset reaches no one.
        ResetTradingSettingsToLocalIfUnset();

        // The subscriptions are created on each activation and disposed on deactivation.
        // WhenAnyValue emits the current value on subscribe, and after the 300 ms quiet period
        // that value reaches Logging. On first activation the skip counter absorbs these; later
        // activations log the current values again.
        this.WhenActivated(a =>
        {
            // Delayed logging after user finishes changing parameters
            this.WhenAnyValue(x => x.AutoStop)
                .Throttle(TimeSpan.FromMilliseconds(300))
                .Subscribe(LogAutoStopChange)
                .DisposeWith(a);

            this.WhenAnyValue(x => x.AutoTake)
                .Throttle(TimeSpan.FromMilliseconds(300))
                .Subscribe(LogAutoTakeChange)
                .DisposeWith(a);

            this.WhenAnyValue(x => x.LimitOrderRange)
                .Throttle(TimeSpan.FromMilliseconds(300))
                .Subscribe(LogLimitOrderRangeChange)
                .DisposeWith(a);

            this.WhenAnyValue(x => x.StopOrderSlippage)
                .Throttle(TimeSpan.FromMilliseconds(300))
                .Subscribe(LogStopOrderSlippageChange)
                .DisposeWith(a);

            this.WhenAnyValue(x => x.TriggerOrderSlippage)
                .Throttle(TimeSpan.FromMilliseconds(300))
                .Subscribe(LogTriggerOrderSlippageChange)
                .DisposeWith(a);
        });
    }

    /// <summary>
    /// Raised by the local-marking helpers and by each reset, but not by LimitOrderRange or
    /// LimitOrderRangeIsPercent changes.
    /// </summary>
    internal event EventHandler? LocalSettingsChanged;

    public string MoneyUnitCaption => TextUtility.MoneyUnitCaption;

    #region Activation

    public ViewModelActivator Activator { get; } = new();

    #endregion

    #region Grid settings

    #region AutoStopLevel

    /// <summary>
    /// The caption follows the product type only: prop products get the ticks caption, all others
    /// the price caption.
    /// </summary>
    public string TicksCaption
    {
        get
        {
            if (ProductContext.Current.IsProp)
                return ProgramCore.Localizer["TicksCaption"];

            return ProgramCore.Localizer["PriceCaption"];
        }
    }

    public decimal? AutoStop
    {
        get => _config.AutoStop;
        set
        {
            // The comparison uses the raw input, before clamping. With a stored 0, an input of -5
            // passes, clamps to 0, and still marks the setting local and raises notifications.
            if (value == _config.AutoStop)
                return;

            value = ClampToNonNegative(value);

            // Banker's rounding applies only to prop products in ticks mode: 2.5 becomes 2, 3.5
            // becomes 4, 2.6 becomes 3.
            if (ProductContext.Current.IsProp && AutoStopIsTicks)
                value = Math.Round(value!.Value, 0, MidpointRounding.ToEven);

            _config.AutoStop = value.Value;
            // The flag is set here directly as well as by OnAutoStopSetLocally, so it holds even
            // while a bulk change makes that helper return early.
            _config.IsAutoStopSetLocally = true;
            OnAutoStopSetLocally();

            RaisePropertyChanged(nameof(AutoStop));
            RaisePropertyChanged(nameof(IsAutoStopSetLocally));
        }
    }

    /// <summary>
    /// Prop products offer three modes as separate options, so only true selects a mode and false
    /// is ignored; the other option's true setter picks the replacement. Other products have two
    /// modes, so false means Money.
    /// </summary>
    public bool AutoStopIsPercent
    {
        get => AutoStopMode == AutoTakeStopMode.Percent;
        set
        {
            if (ProductContext.Current.IsProp)
            {
                if (value)
                    AutoStopMode = AutoTakeStopMode.Percent;
            }
            else
                AutoStopMode = value ? AutoTakeStopMode.Percent : AutoTakeStopMode.Money;
        }
    }

    public bool AutoStopIsMoney
    {
        get => AutoStopMode == AutoTakeStopMode.Money;
        set
        {
            if (ProductContext.Current.IsProp)
            {
                if (value)
                    AutoStopMode = AutoTakeStopMode.Money;
            }
            else
                AutoStopMode = value ? AutoTakeStopMode.Money : AutoTakeStopMode.Percent;
        }
    }

    /// <summary>
    /// All the AutoStop-derived getters depend on this mode, which is why the setter raises
    /// notifications for each of them.
    /// </summary>
    public AutoTakeStopMode AutoStopMode
    {
        get => _config.AutoStopMode;
        set
        {
            if (_config.AutoStopMode == value)
                return;

            _config.AutoStopMode = value;
            
            // Switching a prop product to ticks rounds the stored value to a whole number, for
            // example 12.5 becomes 12, so it fits the integer-only number style.
            if (ProductContext.Current.IsProp && value == AutoTakeStopMode.Ticks)
            {
                _config.AutoStop = Math.Round(_config.AutoStop, 0, MidpointRounding.ToEven);
                RaisePropertyChanged(nameof(AutoStop));
            }

            _config.IsAutoStopSetLocally = true;
            OnAutoStopSetLocally();

            // Logged immediately, not throttled, and not counted against the initial skip counter.
            ProgramCore.LogManager.Logging(AppNotification.DomTradingSettingChanged, new object[] { _symbol, nameof(AutoStopMode), _config.AutoStopMode });


            RaisePropertyChanged(nameof(AutoStopMode));

            RaisePropertyChanged(nameof(AutoStopIsPercent));
            RaisePropertyChanged(nameof(AutoStopIsMoney));
            RaisePropertyChanged(nameof(AutoStopNumberStyle));

            RaisePropertyChanged(nameof(AutoStopIsTicks));
            RaisePropertyChanged(nameof(AutoStopIncrement));

            RaisePropertyChanged(nameof(IsAutoStopSetLocally));
        }
    }

    /// <summary>
    /// Only true, and only for prop products, selects ticks; false is ignored, as with the other
    /// options.
    /// </summary>
    public bool AutoStopIsTicks
    {
        get => AutoStopMode == AutoTakeStopMode.Ticks;
        set
        {
            if (value)
            {
                if (ProductContext.Current.IsProp)
                    AutoStopMode = AutoTakeStopMode.Ticks;
            }
        }
    }

    /// <summary>
    /// The step for the value editor is whole ticks in ticks mode and 0.01 otherwise, regardless of
    /// product type.
    /// </summary>
    public decimal AutoStopIncrement => AutoStopIsTicks ? 1m : 0.01m;

    /// <summary>
    /// NumberStyles.None accepts digits only, so tick values parse as integers. The other modes
    /// allow a decimal point.
    /// </summary>
    public NumberStyles AutoStopNumberStyle =>
        ProductContext.Current.IsProp && AutoStopIsTicks
            ? NumberStyles.None
            : NumberStyles.AllowDecimalPoint;

    public bool IsAutoStopSetLocally => _config.IsAutoStopSetLocally;

    #endregion

    #region AutoTakeLevel

    /// <summary>
    /// Follows the same rules as AutoStop: raw-input equality check, clamping, ticks rounding for
    /// prop products, local marking and LocalSettingsChanged.
    /// </summary>
    public decimal? AutoTake
    {
        get => _config.AutoTake;
        set
        {
            if (value == _config.AutoTake)
                return;

            value = ClampToNonNegative(value);

            if (ProductContext.Current.IsProp && AutoTakeIsTicks)
                value = Math.Round(value!.Value, 0, MidpointRounding.ToEven);

            _config.AutoTake = value.Value;
            _config.IsAutoTakeSetLocally = true;
            OnAutoTakeSetLocally();

            RaisePropertyChanged(nameof(AutoTake));
            RaisePropertyChanged(nameof(IsAutoTakeSetLocally));
        }
    }

    public bool AutoTakeIsPercent
    {
        get => AutoTakeMode == AutoTakeStopMode.Percent;
        set
        {
            if (ProductContext.Current.IsProp)
            {
                if (value)
                    AutoTakeMode = AutoTakeStopMode.Percent;
            }
            else
                AutoTakeMode = value ? AutoTakeStopMode.Percent : AutoTakeStopMode.Money;
        }
    }

    public bool AutoTakeIsMoney
    {
        get => AutoTakeMode == AutoTakeStopMode.Money;
        set
        {
            if (ProductContext.Current.IsProp)
            {
                if (value)
                    AutoTakeMode = AutoTakeStopMode.Money;
            }
            else
                AutoTakeMode = value ? AutoTakeStopMode.Money : AutoTakeStopMode.Percent;
        }
    }

    /// <summary>
    /// Mirrors AutoStopMode: switching a prop product to ticks rounds the existing AutoTake to
    /// even, and the change is logged at once.
    /// </summary>
    public AutoTakeStopMode AutoTakeMode
    {
        get => _config.AutoTakeMode;
        set
        {
            if (_config.AutoTakeMode == value)
                return;

            _config.AutoTakeMode = value;
            
            if (ProductContext.Current.IsProp && value == AutoTakeStopMode.Ticks)
            {
                _config.AutoTake = Math.Round(_config.AutoTake, 0, MidpointRounding.ToEven);
                RaisePropertyChanged(nameof(AutoTake));
            }

            _config.IsAutoTakeSetLocally = true;
            OnAutoTakeSetLocally();

            ProgramCore.LogManager.Logging(AppNotification.DomTradingSettingChanged, new object[] { _symbol, nameof(AutoTakeMode), _config.AutoTakeMode });


            RaisePropertyChanged(nameof(AutoTakeMode));
            RaisePropertyChanged(nameof(AutoTakeIsPercent));
            RaisePropertyChanged(nameof(AutoTakeIsMoney));
            RaisePropertyChanged(nameof(AutoTakeNumberStyle));

            RaisePropertyChanged(nameof(AutoTakeIsTicks));
            RaisePropertyChanged(nameof(AutoTakeIncrement));

            RaisePropertyChanged(nameof(IsAutoTakeSetLocally));
        }
    }

    public bool AutoTakeIsTicks
    {
        get => AutoTakeMode == AutoTakeStopMode.Ticks;
        set
        {
            if (value)
            {
                if (ProductContext.Current.IsProp)
                    AutoTakeMode = AutoTakeStopMode.Ticks;
            }
        }
    }

    public decimal AutoTakeIncrement => AutoTakeIsTicks ? 1m : 0.01m;

    public NumberStyles AutoTakeNumberStyle =>
        ProductContext.Current.IsProp && AutoTakeIsTicks
            ? NumberStyles.None
            : NumberStyles.AllowDecimalPoint;

    public bool IsAutoTakeSetLocally => _config.IsAutoTakeSetLocally;

    #endregion

    #region LimitRange

    /// <summary>
    /// Unlike the other values, null is ignored rather than turned into zero, negatives are not
    /// clamped, no local flag is set, no event is raised, and no immediate log is written.
    /// </summary>
    public decimal? LimitOrderRange
    {
        get => _config.LimitOrderRange;
        set
        {
            if (value == _config.LimitOrderRange)
                return;

            if (value == null)
                return;

            _config.LimitOrderRange = value.Value;
            RaisePropertyChanged(nameof(LimitOrderRange));
        }
    }

    public bool LimitOrderRangeIsPercent
    {
        get => _config.LimitOrderRangeIsPercent;
        set
        {
            if (_config.LimitOrderRangeIsPercent == value)
                return;

            _config.LimitOrderRangeIsPercent = value;
            // Leaving percent truncates toward zero through the property setter: 2.7 becomes 2 and
            // -2.7 becomes -2. The setter also raises the value notification.
            if (value == false)
                LimitOrderRange = (int)LimitOrderRange!;

            ProgramCore.LogManager.Logging(AppNotification.DomTradingSettingChanged, new object[] { _symbol, nameof(LimitOrderRangeIsPercent), _config.LimitOrderRangeIsPercent });


            RaisePropertyChanged(nameof(LimitOrderRangeIsPercent));
            RaisePropertyChanged(nameof(LimitOrderRangeNumberStyle));
        }
    }

    public NumberStyles LimitOrderRangeNumberStyle =>
        LimitOrderRangeIsPercent ? NumberStyles.AllowDecimalPoint : NumberStyles.None;

    #endregion

    #region StopOrderSlippage

    /// <summary>
    /// The local flag is set only through OnStopOrderSlippageSetLocally, so during a bulk change
    /// the value is written without being marked local.
    /// </summary>
    public decimal? StopOrderSlippage
    {
        get => _config.StopOrderSlippage;
        set
        {
            if (value == _config.StopOrderSlippage)
                return;

            value = ClampToNonNegative(value);

            _config.StopOrderSlippage = value.Value;
            OnStopOrderSlippageSetLocally();

            RaisePropertyChanged(nameof(StopOrderSlippage));
            RaisePropertyChanged(nameof(IsStopOrderSlippageSetLocally));
        }
    }

    /// <summary>
    /// This is a separate bool in the config from StopOrderSlippageMode. The setter writes only the
    /// bool but raises notifications for the mode-derived properties as well.
    /// </summary>
    public bool StopOrderSlippageIsPercent
    {
        get => _config.StopOrderSlippageIsPercent;
        set
        {
            if (_config.StopOrderSlippageIsPercent == value)
                return;

            _config.StopOrderSlippageIsPercent = value;
            // Clearing percent truncates the value toward zero; the nested setter also marks the
            // setting local.
            if (value == false)
                StopOrderSlippage = (int)StopOrderSlippage!;

            OnStopOrderSlippageSetLocally();

            ProgramCore.LogManager.Logging(AppNotification.DomTradingSettingChanged, new object[] { _symbol, nameof(StopOrderSlippageIsPercent), _config.StopOrderSlippageIsPercent });


            RaisePropertyChanged(nameof(StopOrderSlippageIsPercent));
            RaisePropertyChanged(nameof(StopOrderSlippageMode));
            RaisePropertyChanged(nameof(StopOrderSlippageIsTicks));
            RaisePropertyChanged(nameof(StopOrderSlippageNumberStyle));
            RaisePropertyChanged(nameof(IsStopOrderSlippageSetLocally));
        }
    }

    /// <summary>
    /// False maps to Percent, so this property can select only Ticks or Percent.
    /// </summary>
    public bool StopOrderSlippageIsTicks
    {
        get => StopOrderSlippageMode == SlippageMode.Ticks;
        set => StopOrderSlippageMode = value ? SlippageMode.Ticks : SlippageMode.Percent;
    }

    public SlippageMode StopOrderSlippageMode
    {
        get => _config.StopOrderSlippageMode;
        set
        {
            if (_config.StopOrderSlippageMode == value)
                return;

            _config.StopOrderSlippageMode = value;
            // Ticks truncates instead of AutoStop's round-to-even: 1.9 becomes 1. Because values
            // are non-negative here, this equals rounding down.
            if (value == SlippageMode.Ticks)
                StopOrderSlippage = (int)StopOrderSlippage!;
            
            OnStopOrderSlippageSetLocally();

            ProgramCore.LogManager.Logging(AppNotification.DomTradingSettingChanged, new object[] { _symbol, nameof(StopOrderSlippageMode), _config.StopOrderSlippageMode });


            RaisePropertyChanged(nameof(StopOrderSlippageMode));
            RaisePropertyChanged(nameof(StopOrderSlippageIsPercent));
            RaisePropertyChanged(nameof(StopOrderSlippageIsTicks));
            RaisePropertyChanged(nameof(StopOrderSlippageNumberStyle));
            RaisePropertyChanged(nameof(IsStopOrderSlippageSetLocally));
        }
    }

    public bool IsStopOrderSlippageSetLocally => _config.StopOrderSlippageIsSetLocally;

    /// <summary>
    /// This depends on the mode alone, not on the product type, unlike the auto stop and auto take
    /// styles.
    /// </summary>
    public NumberStyles StopOrderSlippageNumberStyle =>
        StopOrderSlippageMode == SlippageMode.Ticks ? NumberStyles.None : NumberStyles.AllowDecimalPoint;

    #endregion

    #region TriggerOrderSlippage

    /// <summary>
    /// Follows the same rules as StopOrderSlippage, including clamping and local marking only
    /// through the helper.
    /// </summary>
    public decimal? TriggerOrderSlippage
    {
        get => _config.TriggerOrderSlippage;
        set
        {
            if (value == _config.TriggerOrderSlippage)
                return;

            value = ClampToNonNegative(value);

            _config.TriggerOrderSlippage = value.Value;
            OnTriggerOrderSlippageSetLocally();

            RaisePropertyChanged(nameof(TriggerOrderSlippage));
            RaisePropertyChanged(nameof(IsTriggerOrderSlippageSetLocally));
        }
    }

    public bool TriggerOrderSlippageIsPercent
    {
        get => _config.TriggerOrderSlippageIsPercent;
        set
        {
            if (_config.TriggerOrderSlippageIsPercent == value)
                return;

            _config.TriggerOrderSlippageIsPercent = value;
            if (value == false)
                TriggerOrderSlippage = (int)TriggerOrderSlippage!;

            OnTriggerOrderSlippageSetLocally();

            ProgramCore.LogManager.Logging(AppNotification.DomTradingSettingChanged, new object[] { _symbol, nameof(TriggerOrderSlippageIsPercent), _config.TriggerOrderSlippageIsPercent });


            RaisePropertyChanged(nameof(TriggerOrderSlippageIsPercent));
            RaisePropertyChanged(nameof(TriggerOrderSlippageMode));
            RaisePropertyChanged(nameof(TriggerOrderSlippageIsTicks));
            RaisePropertyChanged(nameof(TriggerOrderSlippageNumberStyle));
            RaisePropertyChanged(nameof(IsTriggerOrderSlippageSetLocally));
        }
    }

    public bool TriggerOrderSlippageIsTicks
    {
        get => TriggerOrderSlippageMode == SlippageMode.Ticks;
        set => TriggerOrderSlippageMode = value ? SlippageMode.Ticks : SlippageMode.Percent;
    }

    /// <summary>
    /// Mirrors StopOrderSlippageMode: selecting ticks truncates the stored slippage, marks it local
    /// and logs immediately.
    /// </summary>
    public SlippageMode TriggerOrderSlippageMode
    {
        get => _config.TriggerOrderSlippageMode;
        set
        {
            if (_config.TriggerOrderSlippageMode == value)
                return;

            _config.TriggerOrderSlippageMode = value;
            if (value == SlippageMode.Ticks)
                TriggerOrderSlippage = (int)TriggerOrderSlippage!;

            OnTriggerOrderSlippageSetLocally();

            ProgramCore.LogManager.Logging(AppNotification.DomTradingSettingChanged, new object[] { _symbol, nameof(TriggerOrderSlippageMode), _config.TriggerOrderSlippageMode });


            RaisePropertyChanged(nameof(TriggerOrderSlippageMode));
            RaisePropertyChanged(nameof(TriggerOrderSlippageIsPercent));
            RaisePropertyChanged(nameof(TriggerOrderSlippageIsTicks));
            RaisePropertyChanged(nameof(TriggerOrderSlippageNumberStyle));
            RaisePropertyChanged(nameof(IsTriggerOrderSlippageSetLocally));
        }
    }

    public bool IsTriggerOrderSlippageSetLocally => _config.TriggerOrderSlippageIsSetLocally;

    public NumberStyles TriggerOrderSlippageNumberStyle =>
        TriggerOrderSlippageMode == SlippageMode.Ticks ? NumberStyles.None : NumberStyles.AllowDecimalPoint;

    #endregion

    #endregion

    #region Commands

    /// <summary>
    /// Created in the constructor from parameterless methods. Each reset command fetches the global
    /// settings fresh when it runs.
    /// </summary>
    internal ReactiveCommand<Unit, Unit> InitializeDefaultCommand { get; }
    internal ReactiveCommand<Unit, Unit> ResetAutoStopToGlobalCommand { get; }
    internal ReactiveCommand<Unit, Unit> ResetAutoTakeToGlobalCommand { get; }
    internal ReactiveCommand<Unit, Unit> ResetTriggerOrderSlippageToGlobalCommand { get; }
    internal ReactiveCommand<Unit, Unit> ResetStopOrderSlippageToGlobalCommand { get; }

    #endregion

    /// <summary>
    /// True until four Logging calls have been swallowed.
    /// </summary>
    private bool ShouldSkipInitialLog => _initialLogSkipCount != 0;

    /// <summary>
    /// Values are set before modes, so the ticks truncations at the end act on zero and cannot
    /// change anything.
    /// </summary>
    internal void InitializeDefault()
    {
        AutoStop = 0;
        AutoTake = 0;
        LimitOrderRange = 0;
        StopOrderSlippage = 0;
        TriggerOrderSlippage = 0;

        AutoStopMode = AutoTakeStopMode.Money;
        AutoTakeMode = AutoTakeStopMode.Money;

        // The setters return early when nothing changes. For example, if AutoStop is already 0 and
        // the mode already Money, neither would mark the setting local, so the flags are forced
        // here.
        _config.IsAutoStopSetLocally = true;
        _config.IsAutoTakeSetLocally = true;
        // Leaving percent triggers the integer truncation of LimitOrderRange, which is 0 at this
        // point.
        LimitOrderRangeIsPercent = false;
        StopOrderSlippageMode = SlippageMode.Ticks;
        TriggerOrderSlippageMode = SlippageMode.Ticks;

        RaisePropertyChanged(nameof(IsAutoStopSetLocally));
        RaisePropertyChanged(nameof(IsAutoTakeSetLocally));
        RaisePropertyChanged(nameof(IsTriggerOrderSlippageSetLocally));
        RaisePropertyChanged(nameof(IsStopOrderSlippageSetLocally));
    }

    /// <summary>
    /// All four resets share one global snapshot. LimitOrderRange is not touched, and
    /// LocalSettingsChanged fires once per reset, four times in all.
    /// </summary>
    internal void ResetTradingSettingsToGlobal()
    {
        var global = GetGlobalTradingSettingsForCurrentSymbol();

        ResetAutoStopLevel(global);
        ResetAutoTakeLevel(global);
        ResetTriggerOrderSlippage(global);
        ResetStopOrderSlippage(global);
    }

    /// <summary>
    /// Null and negatives become zero, and other values pass unchanged: null → 0, -3 → 0, 2.5 →
    /// 2.5.
    /// </summary>
    private static decimal ClampToNonNegative(decimal? value) => Math.Max(decimal.Zero, value ?? decimal.Zero);

    #region Action methods

    /// <summary>
    /// These parameterless overloads back the reset commands and look up the global settings on
    /// each invocation.
    /// </summary>
    private void ResetAutoStopLevel()
    {
        var global = GetGlobalTradingSettingsForCurrentSymbol();
        ResetAutoStopLevel(global);
    }

    private void ResetAutoTakeLevel()
    {
        var global = GetGlobalTradingSettingsForCurrentSymbol();
        ResetAutoTakeLevel(global);
    }

    private void ResetTriggerOrderSlippage()
    {
        var global = GetGlobalTradingSettingsForCurrentSymbol();
        ResetTriggerOrderSlippage(global);
    }

    private void ResetStopOrderSlippage()
    {
        var global = GetGlobalTradingSettingsForCurrentSymbol();
        ResetStopOrderSlippage(global);
    }

    #endregion

    #region Automatic resetting

    /// <summary>
    /// Copies the global values into each of the four flagged settings whose local flag is false,
    /// leaving locally set ones as they are.
    /// </summary>
    private void ResetTradingSettingsToLocalIfUnset()
    {
        var global = GetGlobalTradingSettingsForCurrentSymbol();

        if (_config.IsAutoStopSetLocally == false)
            ResetAutoStopLevel(global);

        if (_config.IsAutoTakeSetLocally == false)
            ResetAutoTakeLevel(global);

        if (_config.TriggerOrderSlippageIsSetLocally == false)
            ResetTriggerOrderSlippage(global);

        if (_config.StopOrderSlippageIsSetLocally == false)
            ResetStopOrderSlippage(global);
    }

    /// <summary>
    /// Writes the config fields directly instead of using the setters, so the global value is
    /// clamped but not rounded for ticks, nothing is logged, and the local flag stays false.
    /// </summary>
    private void ResetAutoStopLevel(TradingSettings global)
    {
        // While the flag is set, any local-marking helper returns without marking or raising;
        // try/finally clears it even if a config write throws.
        _isBulkConfigChange = true;
        try
        {
            _config.IsAutoStopSetLocally = false;
            _config.AutoStop = ClampToNonNegative(global.AutoStop);
            _config.AutoStopMode = global.AutoStopMode;
        }
        finally
        {
            _isBulkConfigChange = false;
        }

        // Notifications are raised only after the flag is cleared, so bindings read the finished
        // state. The single LocalSettingsChanged then reports the reset.
        RaisePropertyChanged(nameof(AutoStopIsPercent));
        RaisePropertyChanged(nameof(AutoStopIsMoney));
        RaisePropertyChanged(nameof(AutoStopMode));

        RaisePropertyChanged(nameof(AutoStopNumberStyle));
        RaisePropertyChanged(nameof(AutoStopIsTicks));
        RaisePropertyChanged(nameof(AutoStopIncrement));

        RaisePropertyChanged(nameof(AutoStop));
        RaisePropertyChanged(nameof(IsAutoStopSetLocally));
        OnLocalSettingsChanged();
    }

    private void ResetAutoTakeLevel(TradingSettings global)
    {
        _isBulkConfigChange = true;
        try
        {
            _config.IsAutoTakeSetLocally = false;
            _config.AutoTake = ClampToNonNegative(global.AutoTake);
            _config.AutoTakeMode = global.AutoTakeMode;
        }
        finally
        {
            _isBulkConfigChange = false;
        }

        RaisePropertyChanged(nameof(AutoTakeIsPercent));
        RaisePropertyChanged(nameof(AutoTakeIsMoney));
        RaisePropertyChanged(nameof(AutoTakeMode));

        RaisePropertyChanged(nameof(AutoTakeNumberStyle));
        RaisePropertyChanged(nameof(AutoTakeIsTicks));
        RaisePropertyChanged(nameof(AutoTakeIncrement));

        RaisePropertyChanged(nameof(AutoTake));
        RaisePropertyChanged(nameof(IsAutoTakeSetLocally));
        OnLocalSettingsChanged();
    }

    /// <summary>
    /// The mode is assigned before the value here, and no ticks truncation is applied to the global
    /// slippage.
    /// </summary>
    private void ResetTriggerOrderSlippage(TradingSettings global)
    {
        _isBulkConfigChange = true;
        try
        {
            _config.TriggerOrderSlippageIsSetLocally = false;
            _config.TriggerOrderSlippageMode = global.TriggerSlippageMode;
            _config.TriggerOrderSlippage = ClampToNonNegative(global.TriggerSlippage);
        }
        finally
        {
            _isBulkConfigChange = false;
        }

        RaisePropertyChanged(nameof(TriggerOrderSlippageIsPercent));
        RaisePropertyChanged(nameof(TriggerOrderSlippageIsTicks));
        RaisePropertyChanged(nameof(TriggerOrderSlippageMode));

        RaisePropertyChanged(nameof(TriggerOrderSlippageNumberStyle));

        RaisePropertyChanged(nameof(TriggerOrderSlippage));
        RaisePropertyChanged(nameof(IsTriggerOrderSlippageSetLocally));
        OnLocalSettingsChanged();
    }

    /// <summary>
    /// Same as the trigger reset, reading the global stop slippage mode and value.
    /// </summary>
    private void ResetStopOrderSlippage(TradingSettings global)
    {
        _isBulkConfigChange = true;
        try
        {
            _config.StopOrderSlippageIsSetLocally = false;
            _config.StopOrderSlippageMode = global.StopSlippageMode;
            _config.StopOrderSlippage = ClampToNonNegative(global.StopSlippage);
        }
        finally
        {
            _isBulkConfigChange = false;
        }

        RaisePropertyChanged(nameof(StopOrderSlippageIsPercent));
        RaisePropertyChanged(nameof(StopOrderSlippageIsTicks));
        RaisePropertyChanged(nameof(StopOrderSlippageMode));

        RaisePropertyChanged(nameof(StopOrderSlippageNumberStyle));

        RaisePropertyChanged(nameof(StopOrderSlippage));
        RaisePropertyChanged(nameof(IsStopOrderSlippageSetLocally));
        OnLocalSettingsChanged();
    }

    #endregion

    #region Local flags resetting

    /// <summary>
    /// LimitOrderRange is left out, matching its setter, which does not clamp either.
    /// </summary>
    private void ClampAllConfigValues()
    {
        _config.AutoStop = ClampToNonNegative(_config.AutoStop);
        _config.AutoTake = ClampToNonNegative(_config.AutoTake);
        _config.StopOrderSlippage = ClampToNonNegative(_config.StopOrderSlippage);
        _config.TriggerOrderSlippage = ClampToNonNegative(_config.TriggerOrderSlippage);
    }

    /// <summary>
    /// Set only inside the four reset methods; the local-marking helpers below check it.
    /// </summary>
    private bool _isBulkConfigChange;

    /// <summary>
    /// The shared path for user edits: mark the setting local, then notify listeners. During a
    /// reset it does nothing.
    /// </summary>
    private void OnAutoStopSetLocally()
    {
        if (_isBulkConfigChange)
            return;

        _config.IsAutoStopSetLocally = true;
        OnLocalSettingsChanged();
    }

    private void OnAutoTakeSetLocally()
    {
        if (_isBulkConfigChange)
            return;

        _config.IsAutoTakeSetLocally = true;
        OnLocalSettingsChanged();
    }

    private void OnTriggerOrderSlippageSetLocally()
    {
        if (_isBulkConfigChange)
            return;

        _config.TriggerOrderSlippageIsSetLocally = true;
        OnLocalSettingsChanged();
    }

    private void OnStopOrderSlippageSetLocally()
    {
        if (_isBulkConfigChange)
            return;

        _config.StopOrderSlippageIsSetLocally = true;
        OnLocalSettingsChanged();
    }

    /// <summary>
    /// With no subscribers, as during construction, this does nothing.
    /// </summary>
    private void OnLocalSettingsChanged()
    {
        LocalSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    /// <summary>
    /// Spot symbols use the exchange's spot settings; every other symbol type uses its futures
    /// settings.
    /// </summary>
    private TradingSettings GetGlobalTradingSettingsForCurrentSymbol()
    {
        var configForExchange = ExchangeStorage.GetTradingConfig(_symbol.Exchange);

        return _symbol.Type == SymbolType.Spot
            ? configForExchange.SpotSettings
            : configForExchange.FuturesSettings;
    }

    /// <summary>
    /// The initial skip applies only to the throttled value streams; mode changes call the log
    /// manager directly and never pass through here.
    /// </summary>
    private void Logging(string settingName,
                         object settingValue)
    {
        if (ShouldSkipInitialLog)
        {
            _initialLogSkipCount--;
            return;
        }

        ProgramCore.LogManager.Logging(AppNotification.DomTradingSettingChanged, new object[] { _symbol, settingName, settingValue });
    }

    /// <summary>
    /// The emitted value is unused. The config is read when the throttled emission fires, which
    /// after 300 ms of quiet is the latest value.
    /// </summary>
    private void LogAutoStopChange(decimal? a)
        => Logging(nameof(_config.AutoStop), _config.AutoStop);

    private void LogAutoTakeChange(decimal? a)
        => Logging(nameof(_config.AutoTake), _config.AutoTake);

    private void LogLimitOrderRangeChange(decimal? a)
        => Logging(nameof(_config.LimitOrderRange), _config.LimitOrderRange);

    private void LogStopOrderSlippageChange(decimal? a)
        => Logging(nameof(_config.StopOrderSlippage), _config.StopOrderSlippage);

    private void LogTriggerOrderSlippageChange(decimal? a)
        => Logging(nameof(_config.TriggerOrderSlippage), _config.TriggerOrderSlippage);
}
