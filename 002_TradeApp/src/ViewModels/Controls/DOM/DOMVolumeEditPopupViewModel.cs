/*
 * Backs a popup that edits a DOM's five preset order volumes in several units: lots, USDT, and
 * either percent of purchasing power for spot symbols or leverage for other symbols. The
 * constructor loads the rows from the owner DOM's VolumesConfig. Each edit goes through
 * RecalculateVolumeRow, which asks the owner DOM to convert the edited value into the other units
 * for the same row and then writes all rows back into that DOM's local settings. The apply
 * commands push the rows to the current DOM, to the global settings of its exchange, or to those
 * of every stored exchange, then update open DOMs of the same symbol type that are not locked and
 * queue a save of global settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.HighPerformance;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Logger;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.DOM;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Controls.Settings;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.DOM;

internal sealed class DOMVolumeEditPopupViewModel : ViewModelBase
{
    private bool _isLocked;
    private LocalVolumeModeType _volumeModeType;

    private readonly ReactiveCommand<string, Unit> _selectModeCommand;
    private readonly ReactiveCommand<Unit, Unit> _toggleLockCommand;

    private ReactiveCommand<Unit, Unit> _applyForAllCommand;
    private ReactiveCommand<Unit, Unit> _applyForExchangeCommand;
    private ReactiveCommand<Unit, Unit> _applyCommand;
    private ReactiveCommand<Unit, Unit> _closeCommand;

    /// <summary>
    /// Invoked on every set of VolumeModeType, including the set during construction, where it is
    /// still unassigned and so skipped.
    /// </summary>
    private Action _changeVolumeModeCallback;
    private SolidColorBrush _redBrush;
    private SolidColorBrush _icon2Brush;

    /// <summary>
    /// Each list is filled with five rows whose Order runs 0 to 4; for a spot symbol
    /// LeverageVolumeItems stays empty, for any other symbol PercentVolumeItems stays empty.
    /// </summary>
    private readonly AvaloniaList<VolumeItemInfoViewModel> _lotVolumeItems;
    private readonly AvaloniaList<VolumeItemInfoViewModel> _USDTVolumeItems;
    private readonly AvaloniaList<VolumeItemInfoViewModel> _percentVolumeItems;
    private readonly AvaloniaList<VolumeItemInfoViewModel> _leverageVolumeItems;

    private readonly string _symbolName;
    private readonly string _exchangeName;
    private readonly DomViewModel _domViewModel;

    public DOMVolumeEditPopupViewModel(DomViewModel ownerVm)
    {
        // Assigned first because FillVolumeItems reads the owner DOM's settings and symbol through
        // DOMViewModel.
        _domViewModel = ownerVm;

        _lotVolumeItems = new AvaloniaList<VolumeItemInfoViewModel>(5);
        _USDTVolumeItems = new AvaloniaList<VolumeItemInfoViewModel>(5);
        _percentVolumeItems = new AvaloniaList<VolumeItemInfoViewModel>(5);
        _leverageVolumeItems = new AvaloniaList<VolumeItemInfoViewModel>(5);

        // Runs before the commands exist; the VolumeModeType set inside it calls
        // ChangeVolumeModeCallback, which has not been assigned yet, so no callback fires during
        // construction.
        FillVolumeItems();

        _symbolName = ownerVm.Symbol.BaseAsset;
        _exchangeName = TradingCore.ExchangeStorage[ownerVm.Symbol.Exchange].Title;

        _selectModeCommand = ReactiveCommand.Create<string>(SetModeByParameter);
        _toggleLockCommand = ReactiveCommand.Create(ToggleLock);
        ApplyForExchangeCommand = ReactiveCommand.Create(ApplyForExchange);
        ApplyForAllCommand = ReactiveCommand.Create(ApplyForAll);
        ApplyCommand = ReactiveCommand.Create(Apply);
        CloseCommand = ReactiveCommand.Create(Close);

        // Loads the brushes last; FillVolumeItems already raised LockedButtonBrush through
        // IsLocked while both brushes were still null, so it is raised again here.
        OnUpdateTheme();
    }

    #region Команды

    public ReactiveCommand<string, Unit> SelectModeCommand => _selectModeCommand;

    public ReactiveCommand<Unit, Unit> ToggleLockCommand => _toggleLockCommand;

    public ReactiveCommand<Unit, Unit> ApplyForAllCommand
    {
        get => _applyForAllCommand;
        set => _applyForAllCommand = value;
    }

    public ReactiveCommand<Unit, Unit> ApplyForExchangeCommand
    {
        get => _applyForExchangeCommand;
        set => _applyForExchangeCommand = value;
    }

    public ReactiveCommand<Unit, Unit> ApplyCommand
    {
        get => _applyCommand;
        set => _applyCommand = value;
    }

    public ReactiveCommand<Unit, Unit> CloseCommand
    {
        get => _closeCommand;
        set => _closeCommand = value;
    }

    #endregion

    #region Биндинги

    /// <summary>
    /// These strings are the enum member names that SetModeByParameter parses back, so the view
    /// passes one of them as the SelectModeCommand parameter.
    /// </summary>
    public string LotModeParameter => LocalVolumeModeType.Lot.ToString();
    public string USDTModeParameter => LocalVolumeModeType.USDT.ToString();
    public string PercentModeParameter => LocalVolumeModeType.PercentFromPurchasingPower.ToString();
    public string LeverageModeParameter => LocalVolumeModeType.Leverage.ToString();

    public bool IsSpotSymbol => DOMViewModel.Symbol?.Type == SymbolType.Spot;

    public Action ChangeVolumeModeCallback
    {
        get => _changeVolumeModeCallback;
        set => _changeVolumeModeCallback = value;
    }

    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            // LockedButtonBrush depends on IsLocked, so its change is raised only when the value
            // actually changes.
            if (this.RaiseAndSetIfChanged(ref _isLocked, value))
                RaisePropertyChanged(nameof(LockedButtonBrush));
        }
    }

    public LocalVolumeModeType VolumeModeType
    {
        get => _volumeModeType;
        set
        {
            // There is no equality check here: every set, even of the same value, raises all four
            // selection flags and invokes the callback.
            _volumeModeType = value;

            RaisePropertyChanged(nameof(VolumeModeType));

            RaisePropertyChanged(nameof(IsLotModeSelected));
            RaisePropertyChanged(nameof(IsUSDTModeSelected));
            RaisePropertyChanged(nameof(IsPercentModeSelected));
            RaisePropertyChanged(nameof(IsLeverageModeSelected));

            ChangeVolumeModeCallback?.Invoke();
        }
    }

    public bool IsLotModeSelected => VolumeModeType == LocalVolumeModeType.Lot;
    public bool IsUSDTModeSelected => VolumeModeType == LocalVolumeModeType.USDT;
    public bool IsPercentModeSelected => VolumeModeType == LocalVolumeModeType.PercentFromPurchasingPower;
    public bool IsLeverageModeSelected => VolumeModeType == LocalVolumeModeType.Leverage;

    public SolidColorBrush RedBrush
    {
        get => _redBrush;
        private set => _redBrush = value;
    }

    public SolidColorBrush Icon2Brush
    {
        get => _icon2Brush;
        private set => _icon2Brush = value;
    }

    /// <summary>
    /// Red while locked, otherwise the icon brush; both are loaded by OnUpdateTheme.
    /// </summary>
    public SolidColorBrush LockedButtonBrush => IsLocked ? RedBrush : Icon2Brush;

    public AvaloniaList<VolumeItemInfoViewModel> LotVolumeItems => _lotVolumeItems;

    public AvaloniaList<VolumeItemInfoViewModel> USDTVolumeItems => _USDTVolumeItems;

    public AvaloniaList<VolumeItemInfoViewModel> PercentVolumeItems => _percentVolumeItems;

    public AvaloniaList<VolumeItemInfoViewModel> LeverageVolumeItems => _leverageVolumeItems;

    public string SymbolName => _symbolName;

    public string ExchangeName => _exchangeName;

    internal DomViewModel DOMViewModel => _domViewModel;

    internal ThemeVariant DOMTheme => DOMViewModel.DOMTheme;

    internal SolidColorBrush MainHeaderBgBrush => DOMViewModel.MainHeaderBgBrush;

    #endregion

    #region Команды - реализации

    /// <summary>
    /// Re-reads both brushes from the color resources and raises the theme-dependent properties so
    /// bindings pick up the new values after a theme change.
    /// </summary>
    internal void OnUpdateTheme()
    {
        Icon2Brush = ColorsUtility.GetBrush("icon_2_brush");
        RedBrush = ColorsUtility.GetBrush("text_red_brush");

        RaisePropertyChanged(nameof(DOMTheme));
        RaisePropertyChanged(nameof(LockedButtonBrush));
        RaisePropertyChanged(nameof(MainHeaderBgBrush));
    }

    /// <summary>
    /// Applies to the owner DOM only and leaves global settings alone, so the lock flag is written
    /// as well.
    /// </summary>
    internal void Apply()
    {
        ApplyForCurrent(DOMViewModel);
    }

    internal void Close()
    {
        DOMViewModel.ChangeVolumeEditPopupVisibility(false);
    }

    /// <summary>
    /// Clamps a leverage row down to the owner DOM's current leverage. For example, an entered 50
    /// with current leverage 20 becomes 20, and the row's lot and USDT values are recalculated.
    /// Values at or below the limit, and empty values, are left alone.
    /// </summary>
    internal void ApplyMaxLeverage(VolumeItemInfoViewModel volumeItemInfoViewModel)
    {
        decimal currentLeverage = DOMViewModel.GetCurrentLeverage();

        if (volumeItemInfoViewModel.Value.HasValue && currentLeverage < volumeItemInfoViewModel.Value.Value)
        {
            volumeItemInfoViewModel.Value = currentLeverage;

            RecalculateVolumeRow(volumeItemInfoViewModel.Value.Value, volumeItemInfoViewModel.Order,
                LocalVolumeModeType.Leverage);
        }
    }

    /// <summary>
    /// Rounds a lot value to six decimal places with banker's rounding, so 1.0000005 becomes
    /// 1.000000 and 1.0000015 becomes 1.000002. The row is recalculated only when rounding changed
    /// the value.
    /// </summary>
    internal void ApplyLotPrecision(VolumeItemInfoViewModel volumeItemInfoViewModel)
    {
        if (!volumeItemInfoViewModel.Value.HasValue)
        {
            return;
        }

        decimal precisedValue = decimal.Round(volumeItemInfoViewModel.Value.Value, 6, MidpointRounding.ToEven);

        if (precisedValue != volumeItemInfoViewModel.Value.Value)
        {
            volumeItemInfoViewModel.Value = precisedValue;

            RecalculateVolumeRow(volumeItemInfoViewModel.Value.Value, volumeItemInfoViewModel.Order,
                LocalVolumeModeType.Lot);
        }
    }

    /// <summary>
    /// Takes the value just entered in one unit for row order and fills the same row in the other
    /// units using the owner DOM's conversions. order must be 0 to 4, and every list written to
    /// must hold that row.
    /// </summary>
    internal void RecalculateVolumeRow(decimal value, int order, LocalVolumeModeType volumeModeType)
    {
        switch (volumeModeType)
        {
            case LocalVolumeModeType.Lot:
            {
                // The second result goes to the percent list for spot symbols and to the leverage
                // list otherwise.
                var (usdtSum, percentage) = DOMViewModel.RecalculateFromLot(value);

                USDTVolumeItems[order].Value = usdtSum;
                RaisePropertyChanged(nameof(USDTVolumeItems));

                if (DOMViewModel.Symbol?.Type == SymbolType.Spot)
                {
                    PercentVolumeItems[order].Value = percentage;
                    RaisePropertyChanged(nameof(PercentVolumeItems));
                }
                else
                {
                    LeverageVolumeItems[order].Value = percentage;
                    RaisePropertyChanged(nameof(LeverageVolumeItems));
                }

                break;
            }

            case LocalVolumeModeType.USDT:
            {
                var (lots, percentage) = DOMViewModel.RecalculateFromUSDT(value);

                LotVolumeItems[order].Value = lots;
                RaisePropertyChanged(nameof(LotVolumeItems));

                if (DOMViewModel.Symbol?.Type == SymbolType.Spot)
                {
                    PercentVolumeItems[order].Value = percentage;
                    RaisePropertyChanged(nameof(PercentVolumeItems));
                }
                else
                {
                    LeverageVolumeItems[order].Value = percentage;
                    RaisePropertyChanged(nameof(LeverageVolumeItems));
                }

                break;
            }

            case LocalVolumeModeType.PercentFromPurchasingPower:
            {
                // Percent and leverage inputs only update the lot and USDT rows of the same order.
                var (usdt, lots) = DOMViewModel.RecalculateFromPercent(value);

                USDTVolumeItems[order].Value = usdt;
                LotVolumeItems[order].Value = lots;

                RaisePropertyChanged(nameof(USDTVolumeItems));
                RaisePropertyChanged(nameof(LotVolumeItems));

                break;
            }

            case LocalVolumeModeType.Leverage:
            {
                var (usdt, lots) = DOMViewModel.RecalculateFromLeverage(value);

                USDTVolumeItems[order].Value = usdt;
                LotVolumeItems[order].Value = lots;

                RaisePropertyChanged(nameof(USDTVolumeItems));
                RaisePropertyChanged(nameof(LotVolumeItems));

                break;
            }
        }

        // Every recalculation is written straight into the owner DOM's local settings, lock flag
        // included, so edits are stored without pressing Apply.
        ApplyToLocal(DOMViewModel, false);
    }

    #endregion

    #region Вспомогательные методы

    private void SetModeByParameter(string param)
    {
        // Enum.Parse throws on a string that is not a LocalVolumeModeType member name.
        VolumeModeType = Enum.Parse<LocalVolumeModeType>(param);
    }

    private void ToggleLock()
    {
        IsLocked = !IsLocked;
    }

    /// <summary>
    /// Builds one VolumeSettings from the current rows and hands that same instance to every
    /// exchange found in storage. For a future symbol only the futures settings are replaced and
    /// the existing spot settings are passed in; for a spot symbol it is the reverse.
    /// </summary>
    private void ApplyForAll()
    {
        var newSettings = CreateNewVolumeSettings();

        foreach (var exchangeType in Enum.GetValues<ExchangeType>())
        {
            if (!TradingCore.ExchangeStorage.Contains(exchangeType))
            {
                continue;
            }

            var globalVolumeConfig = TradingCore.ExchangeStorage.GetGlobalVolumes(exchangeType);

            var spotSettings = DOMViewModel.Symbol.Type == SymbolType.Future
                ? globalVolumeConfig.SpotSettings
                : newSettings;

            var futureSettings = DOMViewModel.Symbol.Type == SymbolType.Spot ? globalVolumeConfig.FuturesSettings : newSettings;

            globalVolumeConfig.Apply(spotSettings, futureSettings);
        }

        // Применение на открытые доминки
        foreach (var domViewModel in ProgramCore.DockingManager.GetDOMs())
        {
            // Open DOMs whose symbol type matches and whose config is not locked receive the rows;
            // a null UserSettings or VolumesConfig counts as unlocked. The owner DOM is included
            // when it passes the same test.
            if (domViewModel.Symbol != null && domViewModel.Symbol.Type == DOMViewModel.Symbol.Type
                                            && domViewModel.UserSettings?.VolumesConfig?.IsLocked != true)
            {
                ApplyForCurrent(domViewModel, true);
            }
        }

        // Global settings are saved through the shared executor only after all exchanges and open
        // DOMs have been updated.
        DomViewModel.SaveGlobalExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
    }

    /// <summary>
    /// Same as ApplyForAll but limited to the owner symbol's exchange, and open DOMs must also be
    /// on that exchange to be updated.
    /// </summary>
    private void ApplyForExchange()
    {
        GlobalVolumes volumesConfig = TradingCore.ExchangeStorage.GetGlobalVolumes(DOMViewModel.Symbol.Exchange);

        var spotSettings = DOMViewModel.Symbol.Type == SymbolType.Future ? volumesConfig.SpotSettings : CreateNewVolumeSettings();

        var futureSettings = DOMViewModel.Symbol.Type == SymbolType.Spot ? volumesConfig.FuturesSettings : CreateNewVolumeSettings();

        volumesConfig.Apply(spotSettings, futureSettings);

        // Применение на открытые доминки
        foreach (var domViewModel in ProgramCore.DockingManager.GetDOMs())
        {
            if (domViewModel.Symbol != null &&
                domViewModel.Symbol.Exchange == DOMViewModel.Symbol.Exchange &&
                domViewModel.Symbol.Type == DOMViewModel.Symbol.Type
                && domViewModel.UserSettings?.VolumesConfig?.IsLocked != true)
            {
                ApplyForCurrent(domViewModel, true);
            }
        }

        DomViewModel.SaveGlobalExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
    }

    /// <summary>
    /// Writes the rows into the given DOM, logs its resulting volumes config, then refreshes that
    /// DOM's deals area and middle so the new volumes are shown. saveToGlobal is true only for
    /// broadcasts from the global apply commands.
    /// </summary>
    private void ApplyForCurrent(DomViewModel domViewModel, bool saveToGlobal = false)
    {
        ApplyToLocal(domViewModel, saveToGlobal);

        VolumesConfigLogger.LogVolumesChanged(domViewModel.Symbol, domViewModel.UserSettings.VolumesConfig);

        domViewModel.OwnerWindow?.DealsArea?.UpdateBounds();
        domViewModel.OwnerWindow?.DealsArea?.UpdateVolumeButtons();
        domViewModel.UpdateMiddle();
    }

    /// <summary>
    /// Lot mode has no global counterpart, so Lot and USDT modes both map to global USDT, and lot
    /// rows are not stored globally. Every row read must hold a value, since Value.Value throws on
    /// null; the list left unfilled for this symbol type yields an empty array.
    /// </summary>
    private VolumeSettings CreateNewVolumeSettings()
    {
        var newSettings = new VolumeSettings()
        {
            GlobalVolumeModeType = VolumeModeType switch
            {
                LocalVolumeModeType.PercentFromPurchasingPower => GlobalVolumeModeType.PercentFromPurchasingPower,
                LocalVolumeModeType.Leverage => GlobalVolumeModeType.Leverage,
                _ => GlobalVolumeModeType.USDT,
            },

            Volumes = new Dictionary<GlobalVolumeModeType, decimal[]>()
            {
                { GlobalVolumeModeType.USDT, USDTVolumeItems.Select(i => i.Value.Value).ToArray() },
                { GlobalVolumeModeType.PercentFromPurchasingPower, PercentVolumeItems.Select(i => i.Value.Value).ToArray() },
                { GlobalVolumeModeType.Leverage, LeverageVolumeItems.Select(i => i.Value.Value).ToArray() }
            }
        };

        return newSettings;
    }

    /// <summary>
    /// Copies the five rows into the DOM's existing volume arrays in place, so each array must hold
    /// at least five entries. A DOM with no symbol is skipped entirely.
    /// </summary>
    private void ApplyToLocal(DomViewModel domViewModel, bool saveToGlobal)
    {
        if (domViewModel.Symbol == null)
        {
            return;
        }

        var volumesConfig = domViewModel.UserSettings.VolumesConfig;

        volumesConfig.VolumeModeType = VolumeModeType;

        // Global broadcasts keep each target DOM's own lock state; only local applies copy this
        // popup's IsLocked.
        if (!saveToGlobal)
        {
            volumesConfig.IsLocked = IsLocked;
        }

        decimal[] localLotSettings = volumesConfig.Volumes[LocalVolumeModeType.Lot];

        decimal[] localUsdtSettings = volumesConfig.Volumes[LocalVolumeModeType.USDT];

        LocalVolumeModeType localExtendedMode = domViewModel.Symbol.Type == SymbolType.Spot
            ? LocalVolumeModeType.PercentFromPurchasingPower
            : LocalVolumeModeType.Leverage;

        // The list is chosen by the target DOM's symbol type, while the popup filled only the list
        // for its owner's type; broadcasts reach only DOMs of the same type, so the chosen list
        // has its five rows.
        var source = domViewModel.Symbol.Type == SymbolType.Spot
            ? PercentVolumeItems
            : LeverageVolumeItems;

        decimal[] localExtendedSettings = volumesConfig.Volumes[localExtendedMode];

        for (int i = 0; i < 5; i++)
        {
            localLotSettings[i] = LotVolumeItems[i].Value.Value;
            localUsdtSettings[i] = USDTVolumeItems[i].Value.Value;
            localExtendedSettings[i] = source[i].Value.Value;
        }

        if (saveToGlobal)
        {
            // Only for broadcasts: the target DOM rebuilds its own volume items from the config
            // just written.
            domViewModel.RecalculateVolumeItems();
        }

        // After the timestamp refresh, a clone of the whole user settings is stored under the
        // symbol's hash code, with that hash's invariant-culture text passed to Clone.
        volumesConfig.RefreshChangeTimestamp();

        int hash = domViewModel.Symbol?.GetHashCode() ?? -1;

        DOMUserConfig.AddOrUpdateSettings(hash, domViewModel.UserSettings.Clone(hash.ToString(CultureInfo.InvariantCulture)), true);
    }

    /// <summary>
    /// Loads the owner DOM's saved mode, lock state and five values per unit into the rows. The row
    /// matching the saved mode and ActiveVolumeIndex is marked focused. Lots show up to sixteen
    /// fractional digits, the other units two.
    /// </summary>
    private void FillVolumeItems()
    {
        VolumesConfig volumesConfig = DOMViewModel.UserSettings.VolumesConfig;

        VolumeModeType = volumesConfig.VolumeModeType;
        IsLocked = volumesConfig.IsLocked;

        decimal? maximumAssetValue = null;

        // A leverage cap is set on the rows only for future symbols with leverage enabled;
        // otherwise ValueMaximum stays null.
        if (DOMViewModel.Symbol?.Type == SymbolType.Future && DOMViewModel.IsLeverageEnabled)
        {
            maximumAssetValue = DOMViewModel.GetCurrentLeverage();
        }

        for (int i = 0; i < 5; i++)
        {
            LotVolumeItems.Add(new VolumeItemInfoViewModel
            {
                Order = i,
                ValueFormat = "#,0.################",
                Value = volumesConfig.Volumes[LocalVolumeModeType.Lot][i],
                VolumeMode = LocalVolumeModeType.Lot,
                IsFocused = volumesConfig.VolumeModeType == LocalVolumeModeType.Lot && volumesConfig.ActiveVolumeIndex == i
            });

            USDTVolumeItems.Add(new VolumeItemInfoViewModel
            {
                Order = i,
                Value = volumesConfig.Volumes[LocalVolumeModeType.USDT][i],
                ValueFormat = "#,0.##",
                VolumeMode = LocalVolumeModeType.USDT,
                IsFocused = volumesConfig.VolumeModeType == LocalVolumeModeType.USDT && volumesConfig.ActiveVolumeIndex == i
            });

            // A null symbol falls into the leverage branch, as it does in RecalculateVolumeRow.
            if (DOMViewModel.Symbol?.Type == SymbolType.Spot)
            {
                PercentVolumeItems.Add(new VolumeItemInfoViewModel
                {
                    Order = i,
                    Value = volumesConfig.Volumes[LocalVolumeModeType.PercentFromPurchasingPower][i],
                    ValueFormat = "#,0.##",
                    VolumeMode = LocalVolumeModeType.PercentFromPurchasingPower,
                    IsFocused = volumesConfig.VolumeModeType == LocalVolumeModeType.PercentFromPurchasingPower &&
                                volumesConfig.ActiveVolumeIndex == i
                });
            }
            else
            {
                LeverageVolumeItems.Add(new VolumeItemInfoViewModel
                {
                    Order = i,
                    Value = volumesConfig.Volumes[LocalVolumeModeType.Leverage][i],
                    ValueFormat = "#,0.##",
                    ValueMaximum = maximumAssetValue,
                    VolumeMode = LocalVolumeModeType.Leverage,
                    IsFocused = volumesConfig.VolumeModeType == LocalVolumeModeType.Leverage &&
                                volumesConfig.ActiveVolumeIndex == i
                });
            }
        }
    }

    #endregion
}
