/*
 * Exposes a LazyScalpSettings object passed in by the caller as bindable properties for a settings
 * window, writing every edit straight into that shared object. Each setter except the two selector
 * members compares with the stored value and raises a change notification only when it differs.
 * The window also hosts a SymbolsSelectorViewModel that is created with this instance as its
 * owner. Picking a symbol arrives through SelectSymbol, which closes the selector menu and stores
 * the symbol as the correlation symbol. Dispose releases the selector view model.
 */
using Avalonia.Collections;
using ReactiveUI;
using System;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Controls.SymbolsSelector;

namespace TradeApp.ViewModels.Controls.VChart.Settings;

internal sealed class VChartLazyScalpSettingsWindowViewModel : ViewModelBase, ISymbolsSelector, IDisposable
{
    /// <summary>
    /// Held by reference, so every setter below changes the caller's object at once; there is no
    /// separate apply or cancel step.
    /// </summary>
    private LazyScalpSettings _settings;
    private bool _isSymbolsSelectorOpen;
    private SymbolsSelectorViewModel _symbolsSelector;
    private SymbolFilterType _symbolFilterType;
    private HeaderPanelViewModel _headerViewModel;

    public VChartLazyScalpSettingsWindowViewModel(LazyScalpSettings settings)
    {
        _settings = settings;

        HeaderViewModel = new HeaderPanelViewModel(true, false, false);
        // This instance, which implements ISymbolsSelector, is handed to the selector as its
        // owner.
        SymbolsSelectorViewModel = new SymbolsSelectorViewModel(this, true);
    }

    /// <summary>
    /// Plain setter with no notification, so a binding will not see a selector swapped in after
    /// construction.
    /// </summary>
    public SymbolsSelectorViewModel SymbolsSelectorViewModel
    {
        get => _symbolsSelector;
        set => _symbolsSelector = value;
    }

    public SymbolFilterType SymbolFilterType
    {
        get => _symbolFilterType;
        set => _symbolFilterType = value;
    }

    public bool UseConnection => false;

    public Symbol Symbol
    {
        get => _settings.SymbolOfCorrelation;
        set
        {
            // The static object.Equals handles null on either side, so assigning null when no
            // symbol is set returns early without notifying.
            if (Equals(Symbol, value))
            {
                return;
            }

            _settings.SymbolOfCorrelation = value;
            this.RaisePropertyChanged(nameof(Symbol));
            // SymbolTitle is computed from Symbol, so it must be raised as well or the displayed
            // title would stay stale.
            this.RaisePropertyChanged(nameof(SymbolTitle));
        }
    }

    internal HeaderPanelViewModel HeaderViewModel
    {
        get => _headerViewModel;
        private set => _headerViewModel = value;
    }

    internal bool IsMacOS => ProgramCore.IsMacOS;

    internal bool IsSymbolsSelectorOpen
    {
        get => _isSymbolsSelectorOpen;
        set => this.RaiseAndSetIfChanged(ref _isSymbolsSelectorOpen, value);
    }

    internal bool ShowDailyVolume
    {
        get => _settings.ShowDailyVolume;
        set
        {
            if (value == _settings.ShowDailyVolume)
            {
                return;
            }

            _settings.ShowDailyVolume = value;
            this.RaisePropertyChanged(nameof(ShowDailyVolume));
        }
    }

    /// <summary>
    /// Decimal equality ignores scale, so typing 5.00 over a stored 5.0 counts as no change and
    /// raises nothing.
    /// </summary>
    internal decimal ThresholdDayVolume
    {
        get => _settings.ThresholdDayVolume;
        set
        {
            if (value == _settings.ThresholdDayVolume)
            {
                return;
            }

            _settings.ThresholdDayVolume = value;
            this.RaisePropertyChanged(nameof(ThresholdDayVolume));
        }
    }

    internal bool ShowAverageVolume
    {
        get => _settings.ShowAverageVolume;
        set
        {
            if (value == _settings.ShowAverageVolume)
            {
                return;
            }

            _settings.ShowAverageVolume = value;
            this.RaisePropertyChanged(nameof(ShowAverageVolume));
        }
    }

    internal int LengthAverage
    {
        get => _settings.LengthAverage;
        set
        {
            if (value == _settings.LengthAverage)
            {
                return;
            }

            _settings.LengthAverage = value;
            this.RaisePropertyChanged(nameof(LengthAverage));
        }
    }

    internal decimal ThresholdAverageVolume
    {
        get => _settings.ThresholdAverageVolume;
        set
        {
            if (value == _settings.ThresholdAverageVolume)
            {
                return;
            }

            _settings.ThresholdAverageVolume = value;
            this.RaisePropertyChanged(nameof(ThresholdAverageVolume));
        }
    }

    internal bool ShowNATR
    {
        get => _settings.ShowNATR;
        set
        {
            if (value == _settings.ShowNATR)
            {
                return;
            }

            _settings.ShowNATR = value;
            this.RaisePropertyChanged(nameof(ShowNATR));
        }
    }

    internal int LengthNATR
    {
        get => _settings.LengthNATR;
        set
        {
            if (value == _settings.LengthNATR)
            {
                return;
            }

            _settings.LengthNATR = value;
            this.RaisePropertyChanged(nameof(LengthNATR));
        }
    }

    internal decimal ThresholdNATR
    {
        get => _settings.ThresholdNATR;
        set
        {
            if (value == _settings.ThresholdNATR)
            {
                return;
            }

            _settings.ThresholdNATR = value;
            this.RaisePropertyChanged(nameof(ThresholdNATR));
        }
    }

    /// <summary>
    /// The bound name differs from the stored field: it reads and writes the settings' AverageType
    /// but notifies under NATRAverageType.
    /// </summary>
    internal AverageType NATRAverageType
    {
        get => _settings.AverageType;
        set
        {
            if (value == _settings.AverageType)
            {
                return;
            }

            _settings.AverageType = value;
            this.RaisePropertyChanged(nameof(NATRAverageType));
        }
    }

    internal bool ShowCorrelation
    {
        get => _settings.ShowCorrelation;
        set
        {
            if (value == _settings.ShowCorrelation)
            {
                return;
            }

            _settings.ShowCorrelation = value;
            this.RaisePropertyChanged(nameof(ShowCorrelation));
        }
    }

    /// <summary>
    /// No range check is done, so zero or negative periods are stored as given.
    /// </summary>
    internal int PeriodOfCorrelation
    {
        get => _settings.PeriodOfCorrelation;
        set
        {
            if (value == _settings.PeriodOfCorrelation)
            {
                return;
            }

            _settings.PeriodOfCorrelation = value;
            this.RaisePropertyChanged(nameof(PeriodOfCorrelation));
        }
    }

    /// <summary>
    /// Key used to close this selector's popup through the context menu manager.
    /// </summary>
    internal string SymbolsSelectorId => "LazyScalpSymbolsSelector";

    /// <summary>
    /// Yields an empty string while no correlation symbol is set.
    /// </summary>
    internal string SymbolTitle => Symbol?.BaseAsset ?? string.Empty;

    public void Dispose()
    {
        // Null-conditional because the property has a public setter and may hold null.
        SymbolsSelectorViewModel?.Dispose();
    }

    public void SelectSymbol(SelectedSymbolArgs e)
    {
        // Closes the popup first, then assigns through the Symbol setter so its equality check and
        // notifications apply; picking the symbol already set only closes the menu.
        ProgramCore.ContextMenuManager.CloseContextMenu(SymbolsSelectorId);
        Symbol = e.Symbol;
    }
}
