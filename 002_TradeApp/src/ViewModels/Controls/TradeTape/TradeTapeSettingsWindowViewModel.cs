/*
 * Backs the trade tape settings window. The display options (minimize volume, milliseconds,
 * aggregation, tab icon) read and write the shared trade tape config directly. The four deal
 * colours are cached locally on first read and written back only when RaiseColorChanged is called
 * for that property. Volume filter edits go to the tape's user config and rerun RecalcLong with
 * the current symbol. The apply commands copy the filter to the other open tapes of the same base
 * exchange and symbol type and store a default for that pair. The constructor subscribes to config
 * changes, and Detach must be called to unsubscribe.
 */
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.TradeTape;
using TradeApp.Windows.TradeTape.Enums;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Controls.TradeTape;

internal sealed class TradeTapeSettingsWindowViewModel : ViewModelBase
{
    private readonly TradeTapeUserConfig _filterUserConfig;

    /// <summary>
    /// Taken from the tape window's view model; uses guard it with ?., and ApplyFilterToExchange
    /// dereferences it only after finding a non-null symbol.
    /// </summary>
    private TradeTapeViewModel _owner;

    /// <summary>
    /// Null until first read; each getter then caches the config value, so edits stay local until
    /// RaiseColorChanged saves them.
    /// </summary>
    private Color? _longDealColor, _shortDealColor, _longDealAggColor, _shortDealAggColor;

    private readonly HeaderPanelViewModel _headerViewModel;

    private readonly ReactiveCommand<Unit, Unit> _applyToSpotCommand;
    private readonly ReactiveCommand<Unit, Unit> _applyToFuturesCommand;

    private void OnConfigPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Posting to Dispatcher.UIThread keeps the re-raised notification on the UI thread
        // whichever thread raised the config event; the config's property name is forwarded
        // unchanged.
        Dispatcher.UIThread.Post(() => RaisePropertyChanged(e.PropertyName ?? string.Empty));
    }

    public TradeTapeSettingsWindowViewModel(
        TradeTapeSettingsWindow owner,
        TradeTapeWindow tapeOwner,
        TradeTapeUserConfig filterConfig)
    {
        _owner = tapeOwner.ViewModel;
        _filterUserConfig = filterConfig;

        _headerViewModel = new(true, false, false);

        // The config event holds a reference to this view model until Detach removes the handler.
        ProgramCore.ConfigManager.TradeTape.OnPropertyChanged += OnConfigPropertyChanged;

        _applyToSpotCommand = ReactiveCommand.Create(
            () => ApplyFilterToExchange(isSpot: true));
        _applyToFuturesCommand = ReactiveCommand.Create(
            () => ApplyFilterToExchange(isSpot: false));
    }

    public string VolumeTitle
    {
        get
        {
            var symbol = _owner?.Symbol;
            if (symbol == null) return string.Empty;

            // The hint ends with the base exchange description, the same scope the apply commands
            // use, e.g. "<hint> · <exchange>".
            var baseExchange = ExchangeTypeUtility.GetBaseExchangeType(symbol.Exchange);
            return ProgramCore.Localizer["TradeTapeApplyFilterHint"]
                   + " · " + baseExchange.GetDescription();
        }
    }

    public bool HasSymbol => _owner?.Symbol != null;

    public Color LongDealColor
    {
        // ??= reads the config only while nothing is cached; after a set the cached value wins
        // even if the config changes later.
        get => _longDealColor ??= ProgramCore.ConfigManager.TradeTape.LongDealColor;
        set
        {
            if (_longDealColor == value)
                return;

            _longDealColor = value;
            RaisePropertyChanged(nameof(LongDealColor));
        }
    }

    public Color ShortDealColor
    {
        get => _shortDealColor ??= ProgramCore.ConfigManager.TradeTape.ShortDealColor;
        set
        {
            if (_shortDealColor == value)
                return;

            _shortDealColor = value;
            RaisePropertyChanged(nameof(ShortDealColor));
        }
    }

    public Color LongDealAggColor
    {
        get => _longDealAggColor ??= ProgramCore.ConfigManager.TradeTape.LongDealAggColor;
        set
        {
            if (_longDealAggColor == value)
                return;

            _longDealAggColor = value;
            RaisePropertyChanged(nameof(LongDealAggColor));
        }
    }

    public Color ShortDealAggColor
    {
        get => _shortDealAggColor ??= ProgramCore.ConfigManager.TradeTape.ShortDealAggColor;
        set
        {
            if (_shortDealAggColor == value)
                return;

            _shortDealAggColor = value;
            RaisePropertyChanged(nameof(ShortDealAggColor));
        }
    }

    /// <summary>
    /// Unlike the colours, these options are written to the shared config at once, with no cache.
    /// </summary>
    public bool MinimizeVolume
    {
        get => ProgramCore.ConfigManager.TradeTape.MinimizeVolume;
        set
        {
            ProgramCore.ConfigManager.TradeTape.MinimizeVolume = value;
            RaisePropertyChanged(nameof(MinimizeVolume));
        }
    }

    public bool ShowMilliseconds
    {
        get => ProgramCore.ConfigManager.TradeTape.ShowMilliseconds;
        set
        {
            ProgramCore.ConfigManager.TradeTape.ShowMilliseconds = value;
            RaisePropertyChanged(nameof(ShowMilliseconds));
        }
    }

    public bool AggregateTrades
    {
        get => ProgramCore.ConfigManager.TradeTape.AggregateTrades;
        set
        {
            ProgramCore.ConfigManager.TradeTape.AggregateTrades = value;
            RaisePropertyChanged(nameof(AggregateTrades));
        }
    }

    public bool ShowExchangeIconInTab
    {
        get => ProgramCore.ConfigManager.TradeTape.ShowExchangeIconInTab;
        set
        {
            ProgramCore.ConfigManager.TradeTape.ShowExchangeIconInTab = value;
            RaisePropertyChanged(nameof(ShowExchangeIconInTab));
        }
    }

    public decimal? MinVolume
    {
        get => _filterUserConfig.MinVolume;
        set
        {
            if (_filterUserConfig.MinVolume == value)
                return;

            // A cleared value (null) is stored as 0, and the filter is then recalculated for the
            // current symbol, which may be null.
            _filterUserConfig.MinVolume = value ?? 0;
            _filterUserConfig.RecalcLong(_owner?.Symbol);
            RaisePropertyChanged(nameof(MinVolume));
        }
    }

    public decimal? MaxVolume
    {
        get => _filterUserConfig.MaxVolume;
        set
        {
            if (_filterUserConfig.MaxVolume == value)
                return;

            _filterUserConfig.MaxVolume = value ?? 0;
            _filterUserConfig.RecalcLong(_owner?.Symbol);
            RaisePropertyChanged(nameof(MaxVolume));
        }
    }

    public TradeTapeVolumeUnit VolumeUnit
    {
        get => _filterUserConfig.VolumeUnit;
        set
        {
            if (_filterUserConfig.VolumeUnit == value)
                return;

            _filterUserConfig.VolumeUnit = value;
            _filterUserConfig.RecalcLong(_owner?.Symbol);
            RaisePropertyChanged(nameof(VolumeUnit));
        }
    }

    internal HeaderPanelViewModel HeaderViewModel => _headerViewModel;

    internal bool IsMacOS => ProgramCore.IsMacOS;

    internal ReactiveCommand<Unit, Unit> ApplyFilterToSpotCommand => _applyToSpotCommand;
    internal ReactiveCommand<Unit, Unit> ApplyFilterToFuturesCommand => _applyToFuturesCommand;

    internal void Detach()
    {
        ProgramCore.ConfigManager.TradeTape.OnPropertyChanged -= OnConfigPropertyChanged;
    }

    internal void RaiseColorChanged(string property)
    {
        if (string.IsNullOrWhiteSpace(property)) return;

        // Each case saves only a colour that was cached; an unread colour has nothing to write,
        // but the notification below is raised either way.
        switch (property)
        {
            case nameof(LongDealColor) when _longDealColor.HasValue:
                ProgramCore.ConfigManager.TradeTape.LongDealColor = _longDealColor.Value;
                break;
            case nameof(ShortDealColor) when _shortDealColor.HasValue:
                ProgramCore.ConfigManager.TradeTape.ShortDealColor = _shortDealColor.Value;
                break;
            case nameof(LongDealAggColor) when _longDealAggColor.HasValue:
                ProgramCore.ConfigManager.TradeTape.LongDealAggColor = _longDealAggColor.Value;
                break;
            case nameof(ShortDealAggColor) when _shortDealAggColor.HasValue:
                ProgramCore.ConfigManager.TradeTape.ShortDealAggColor = _shortDealAggColor.Value;
                break;
        }

        RaisePropertyChanged(property);
    }

    private void ApplyFilterToExchange(bool isSpot)
    {
        var symbol = _owner?.Symbol;
        if (symbol == null) return;

        // Scope: every open tape whose symbol has the same base exchange as this tape's symbol and
        // the type the command targets.
        var allTapes = ProgramCore.DockingManager.GetTradeTapes();
        var targetBase = ExchangeTypeUtility.GetBaseExchangeType(symbol.Exchange);

        foreach (var tape in allTapes)
        {
            var s = tape.Symbol;
            if (s == null) continue;
            if (ExchangeTypeUtility.GetBaseExchangeType(s.Exchange) != targetBase) continue;

            // The spot command affects only Spot symbols and the futures command only Future
            // symbols; other types are skipped by both.
            if (isSpot && s.Type != SymbolType.Spot) continue;
            if (!isSpot && s.Type != SymbolType.Future) continue;

            // Every matching tape gets this dialog's min, max and unit, then its own RecalcLong
            // with its own symbol.
            tape.UserSettings.MinVolume = MinVolume;
            tape.UserSettings.MaxVolume = MaxVolume;
            tape.UserSettings.VolumeUnit = VolumeUnit;
            tape.UserSettings.RecalcLong(s);
        }

        // A clone of the owner's user settings is stored under (base exchange, Spot or Future),
        // replacing any earlier entry, even when no tape matched.
        ProgramCore.ConfigManager.TradeTape.UserConfigByExchange[(targetBase, isSpot ? SymbolType.Spot : SymbolType.Future)] = _owner.UserSettings.Clone();
    }
}
