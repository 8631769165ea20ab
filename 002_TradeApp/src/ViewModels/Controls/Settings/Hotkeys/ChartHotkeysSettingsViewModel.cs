/*
 * Builds the chart hotkey settings lists from the hotkey manager's set for the configured chart
 * type: `HotkeyType.Chart` when `TradingViewCharts` is on, otherwise `HotkeyType.ChartNew`. Each
 * visible item becomes a `HotkeyCommandViewModel`, sorted into action, timeframe or drawing lists;
 * other groups are dropped. Rows are activated only between activation and its disposal, which
 * `_isActive` tracks for rebuilds. Any row's `HotKeyStr` change raises `OnValidation`, and
 * `CheckKey` lets rows reject reserved keys. The reset commands and a `TradingViewCharts` change
 * all end by rebuilding the lists.
 */
namespace TradeApp.ViewModels.Controls.Settings.Hotkeys;

using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;

internal sealed class ChartHotkeysSettingsViewModel : ViewModelBase, IHotkeyValidationProvider, IActivatableViewModel
{
    private Avalonia.Collections.AvaloniaList<HotkeyCommandViewModel> _actionItems;
    private Avalonia.Collections.AvaloniaList<HotkeyCommandViewModel> _timeframeItems;
    private Avalonia.Collections.AvaloniaList<HotkeyCommandViewModel> _drawingItems;
    private readonly ReactiveCommand<Unit, Unit> _setDefaultsCommand;
    private readonly ReactiveCommand<Unit, Unit> _setEmptyHotkeysCommand;
    private readonly ViewModelActivator _activator;
    /// <summary>
    /// True from the end of the activation block until its disposal; `InitializeHotkeysMenuItems`
    /// reads it to decide whether to swap activation between old and new rows.
    /// </summary>
    private bool _isActive;

    /// <summary>
    /// Raised once per `HotKeyStr` emission of any row, including the current value emitted when a
    /// row is subscribed during a rebuild.
    /// </summary>
    public event EventHandler OnValidation;

    public ChartHotkeysSettingsViewModel()
    {
        _activator = new ViewModelActivator();
        // The three list instances are cleared and refilled on each rebuild rather than replaced,
        // so views bound to them keep seeing the same objects; 10 is only an initial capacity.
        ActionItems = new(10);
        TimeframeItems = new(10);
        DrawingItems = new(10);
        _setDefaultsCommand = ReactiveCommand.Create(SetDefaults);
        _setEmptyHotkeysCommand = ReactiveCommand.Create(SetEmptyHotkeys);

        // Runs before activation is registered, so the rows built here stay inactive until the
        // first activation activates them.
        InitializeHotkeysMenuItems();

        // Items are activated only while the view is active and deactivated when it goes away;
        // items rebuilt while active are swapped in InitializeHotkeysMenuItems.
        this.WhenActivated(d =>
        {
            foreach (var actionItem in ActionItems)
            {
                actionItem.Activate();
            }

            foreach (var tfItem in TimeframeItems)
            {
                tfItem.Activate();
            }

            foreach (var drawingItem in DrawingItems)
            {
                drawingItem.Activate();
            }

            _isActive = true;

            Disposable.Create(() =>
            {
                _isActive = false;
                foreach (var actionItem in ActionItems)
                {
                    actionItem.Deactivate();
                }

                foreach (var tfItem in TimeframeItems)
                {
                    tfItem.Deactivate();
                }

                foreach (var drawingItem in DrawingItems)
                {
                    drawingItem.Deactivate();
                }
            })
            .DisposeWith(d);
        });
    }

    public Avalonia.Collections.AvaloniaList<HotkeyCommandViewModel> ActionItems
    {
        get => _actionItems;
        set => _actionItems = value;
    }

    public Avalonia.Collections.AvaloniaList<HotkeyCommandViewModel> TimeframeItems
    {
        get => _timeframeItems;
        set => _timeframeItems = value;
    }

    public Avalonia.Collections.AvaloniaList<HotkeyCommandViewModel> DrawingItems
    {
        get => _drawingItems;
        set => _drawingItems = value;
    }

    public ReactiveCommand<Unit, Unit> SetDefaultsCommand => _setDefaultsCommand;
    public ReactiveCommand<Unit, Unit> SetEmptyHotkeysCommand => _setEmptyHotkeysCommand;

    public ViewModelActivator Activator => _activator;

    /// <summary>
    /// Null means no hotkey and is accepted. Ctrl is compared by equality, so Ctrl+T is rejected
    /// but Ctrl+Shift+T passes that check.
    /// </summary>
    public bool CheckKey(Core.HotKeys.HotKey hotKey)
    {
        if (hotKey is null)
        {
            return true;
        }

        if (hotKey.Modifiers == Avalonia.Input.KeyModifiers.Control && (hotKey.Key == Avalonia.Input.Key.T || hotKey.Key == Avalonia.Input.Key.J || hotKey.Key == Avalonia.Input.Key.H || hotKey.Key == Avalonia.Input.Key.V
            || hotKey.Key == Avalonia.Input.Key.C || hotKey.Key == Avalonia.Input.Key.F))
        {
            return false;
        }

        // Only `Key` is tested here, so digits are rejected with any modifiers: Alt+D5 and NumPad3
        // both give false, Ctrl+K gives true.
        return hotKey.Key switch
        {
            //exclude numpad 0-9
            >= Avalonia.Input.Key.NumPad0 and <= Avalonia.Input.Key.NumPad9 => false,

            //exclude numbers 0-9 
            >= Avalonia.Input.Key.D0 and <= Avalonia.Input.Key.D9 => false,

            _ => true,
        };
    }

    /// <summary>
    /// Forwards the language change to every row in all three lists.
    /// </summary>
    internal void OnLanguageChanged()
    {
        foreach (var item in TimeframeItems)
        {
            item.OnLanguageChanged();
        }

        foreach (var item in DrawingItems)
        {
            item.OnLanguageChanged();
        }

        foreach (var item in ActionItems)
        {
            item.OnLanguageChanged();
        }
    }

    internal void OnChartPropertiesChanged(object sender, PropertyChangedEventArgs o)
    {
        // Only this property matters, because it selects between the `Chart` and `ChartNew` hotkey
        // sets.
        if (string.Equals(o.PropertyName, "TradingViewCharts", StringComparison.Ordinal))
        {
            InitializeHotkeysMenuItems();
        }
    }

    /// <summary>
    /// After the manager resets the set for the current chart type, the rows are rebuilt so they
    /// reflect its new state.
    /// </summary>
    private void SetDefaults()
    {
        ProgramCore.HotKeysManager.SetDefaults(ProgramCore.ConfigManager.Chart.TradingViewCharts
            ? HotkeyType.Chart
            : HotkeyType.ChartNew);

        InitializeHotkeysMenuItems();
    }

    private void SetEmptyHotkeys()
    {
        ProgramCore.HotKeysManager.SetEmptyHotkeys(
            ProgramCore.ConfigManager.Chart.TradingViewCharts
                ? HotkeyType.Chart
                : HotkeyType.ChartNew
        );

        InitializeHotkeysMenuItems();
    }

    private void InitializeHotkeysMenuItems()
    {
        if (_isActive)
        {
            // Old rows must be deactivated before `Clear`, since after clearing nothing here can
            // reach them.
            foreach (var oldItem in ActionItems.Concat(TimeframeItems).Concat(DrawingItems))
            {
                oldItem.Deactivate();
            }
        }

        ActionItems.Clear();
        TimeframeItems.Clear();
        DrawingItems.Clear();

        // The chart type is read again on each rebuild, so after a `TradingViewCharts` change the
        // other set is loaded.
        foreach (var item in ProgramCore.HotKeysManager[
            ProgramCore.ConfigManager.Chart.TradingViewCharts
                ? HotkeyType.Chart
                : HotkeyType.ChartNew
        ])
        {
            if (!item.IsVisibleInCurrentProductMenu)
            {
                continue;
            }

            var viewModel = new HotkeyCommandViewModel(this, item);
            // The subscription is made before the group switch, so rows in the dropped groups are
            // also subscribed, and `WhenAnyValue` emits the current value at once.
            viewModel.WhenAnyValue(x => x.HotKeyStr).Subscribe(OnValidationEventHandler);

            // Rows in the listed hidden groups are not added; a group not named in any case also
            // falls through without being added.
            switch (item.Group)
            {
                case HotkeyGroup.None:
                case HotkeyGroup.Centering:
                case HotkeyGroup.Scaling:
                case HotkeyGroup.Tables:
                case HotkeyGroup.Hidden:
                    continue;

                case HotkeyGroup.Action:
                    ActionItems.Add(viewModel);
                    break;

                case HotkeyGroup.Timeframe:
                    TimeframeItems.Add(viewModel);
                    break;

                case HotkeyGroup.Drawing:
                    DrawingItems.Add(viewModel);
                    break;
            }
        }

        if (_isActive)
        {
            foreach (var newItem in ActionItems.Concat(TimeframeItems).Concat(DrawingItems))
            {
                newItem.Activate();
            }
        }
    }

    /// <summary>
    /// The string is ignored; listeners only learn that some hotkey changed and must validate again
    /// themselves.
    /// </summary>
    private void OnValidationEventHandler(string hotKeyStr)
    {
        OnValidation?.Invoke(this, EventArgs.Empty);
    }
}
