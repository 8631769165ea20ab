/*
 * Binds an OpenInterestSettings object to a settings window and writes every edit straight into
 * it. Selected exchanges live in an AvaloniaList that starts as a copy of the settings' exchanges,
 * and a CollectionChanged handler copies the list back on each change. The measure unit can be set
 * directly or through two radio-style booleans, and each of these paths calls SaveExchangeMeasure
 * after storing the new unit. Colors are stored as SkiaSharp SKColor and converted to and from
 * Avalonia Color at the property boundary. Dispose detaches the collection handler.
 */
using Avalonia.Collections;
using ReactiveUI;
using System;
using System.Collections.Specialized;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.App;
using Avalonia.Media;
using SkiaSharp;

namespace TradeApp.ViewModels.Controls.VChart.Settings;

internal sealed class VChartOpenInterestSettingsWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Working list for the exchange picker; settings.Exchanges is rebuilt from it rather than
    /// shared with it.
    /// </summary>
    private AvaloniaList<ExchangeType> _selectedExchanges;
    private readonly OpenInterestSettings _settings;
    private HeaderPanelViewModel _headerViewModel;

    public VChartOpenInterestSettingsWindowViewModel(OpenInterestSettings settings)
    {
        _selectedExchanges = [];
        _settings = settings;

        HeaderViewModel = new HeaderPanelViewModel(true, false, false);
        InitializeExchanges();
    }

    internal HeaderPanelViewModel HeaderViewModel
    {
        get => _headerViewModel;
        private set => _headerViewModel = value;
    }

    internal bool IsMacOS => ProgramCore.IsMacOS;

    /// <summary>
    /// Builds a new list from the static SupportedExchanges on every read, so each get returns a
    /// distinct instance.
    /// </summary>
    internal AvaloniaList<ExchangeType> Exchanges => [.. OpenInterestSettings.SupportedExchanges];

    internal AvaloniaList<ExchangeType> Exchange
    {
        get => _selectedExchanges;
        set
        {
            // The old list is unhooked before the swap so later edits to it no longer overwrite
            // the settings; value must not be null, since the subscription below dereferences it.
            _selectedExchanges.CollectionChanged -= OnDataChanged;
            _selectedExchanges = value;
            _selectedExchanges.CollectionChanged += OnDataChanged;
            // Copied at once because replacing the list raises no CollectionChanged for the
            // handler to catch.
            _settings.Exchanges = [.. _selectedExchanges];
            this.RaisePropertyChanged(nameof(Exchange));
        }
    }

    /// <summary>
    /// Read-only and taken from a static member of OpenInterestSettings, not from this instance.
    /// </summary>
    internal bool ShowWicks => OpenInterestSettings.ShowWicks;

    internal Measure MeasureUnit
    {
        get => _settings.MeasureUnit;
        set
        {
            if (value == _settings.MeasureUnit)
            {
                return;
            }

            _settings.MeasureUnit = value;
            // Called after the assignment so the save sees the new unit.
            _settings.SaveExchangeMeasure();

            this.RaisePropertyChanged(nameof(MeasureUnit));
        }
    }

    internal bool IsUsdtUnit
    {
        get => _settings.MeasureUnit is Measure.USDT;
        set
        {
            // Only true is acted on; a radio binding clearing this button sends false, which is
            // ignored so the unit is never left unset. Example: unit is Coin, IsUsdtUnit set true
            // stores USDT, saves, and raises all three unit properties.
            if (value == false || _settings.MeasureUnit == Measure.USDT)
            {
                return;
            }

            _settings.MeasureUnit = Measure.USDT;
            _settings.SaveExchangeMeasure();

            this.RaisePropertyChanged(nameof(IsUsdtUnit));
            this.RaisePropertyChanged(nameof(IsCoinsUnit));
            this.RaisePropertyChanged(nameof(MeasureUnit));
        }
    }

    internal bool IsCoinsUnit
    {
        get => _settings.MeasureUnit is Measure.Coin;
        set
        {
            if (value == false || _settings.MeasureUnit == Measure.Coin)
            {
                return;
            }

            _settings.MeasureUnit = Measure.Coin;
            _settings.SaveExchangeMeasure();

            // Both booleans are raised because switching one radio changes the other's value too.
            this.RaisePropertyChanged(nameof(IsCoinsUnit));
            this.RaisePropertyChanged(nameof(IsUsdtUnit));
            this.RaisePropertyChanged(nameof(MeasureUnit));
        }
    }

    internal bool ShowOHLC
    {
        get => _settings.ShowOHLC;
        set
        {
            if (value == _settings.ShowOHLC)
            {
                return;
            }

            _settings.ShowOHLC = value;
            this.RaisePropertyChanged(nameof(ShowOHLC));
        }
    }

    internal bool ShowLabels
    {
        get => _settings.ShowLabels;
        set
        {
            if (value == _settings.ShowLabels)
            {
                return;
            }

            _settings.ShowLabels = value;
            this.RaisePropertyChanged(nameof(ShowLabels));
        }
    }

    internal Color UpFillColor
    {
        get => SKColorToColor(_settings.UpFillColor);
        set
        {
            // Compared in the stored SKColor form, so a color with the same four channel bytes
            // raises nothing.
            var skColor = ColorToSKColor(value);
            if (skColor == _settings.UpFillColor)
            {
                return;
            }

            _settings.UpFillColor = skColor;
            this.RaisePropertyChanged(nameof(UpFillColor));
        }
    }

    internal Color UpBorderColor
    {
        get => SKColorToColor(_settings.UpBorderColor);
        set
        {
            var skColor = ColorToSKColor(value);
            if (skColor == _settings.UpBorderColor)
            {
                return;
            }

            _settings.UpBorderColor = skColor;
            this.RaisePropertyChanged(nameof(UpBorderColor));
        }
    }

    internal Color UpWickColor
    {
        get => SKColorToColor(_settings.UpWickColor);
        set
        {
            var skColor = ColorToSKColor(value);
            if (skColor == _settings.UpWickColor)
            {
                return;
            }

            _settings.UpWickColor = skColor;
            this.RaisePropertyChanged(nameof(UpWickColor));
        }
    }

    internal Color DownFillColor
    {
        get => SKColorToColor(_settings.DownFillColor);
        set
        {
            var skColor = ColorToSKColor(value);
            if (skColor == _settings.DownFillColor)
            {
                return;
            }

            _settings.DownFillColor = skColor;
            this.RaisePropertyChanged(nameof(DownFillColor));
        }
    }

    internal Color DownBorderColor
    {
        get => SKColorToColor(_settings.DownBorderColor);
        set
        {
            var skColor = ColorToSKColor(value);
            if (skColor == _settings.DownBorderColor)
            {
                return;
            }

            _settings.DownBorderColor = skColor;
            this.RaisePropertyChanged(nameof(DownBorderColor));
        }
    }

    internal Color DownWickColor
    {
        get => SKColorToColor(_settings.DownWickColor);
        set
        {
            var skColor = ColorToSKColor(value);
            if (skColor == _settings.DownWickColor)
            {
                return;
            }

            _settings.DownWickColor = skColor;
            this.RaisePropertyChanged(nameof(DownWickColor));
        }
    }

    public void Dispose()
    {
        // The list stays alive with the window; without detaching, the handler keeps writing into
        // the settings object.
        _selectedExchanges.CollectionChanged -= OnDataChanged;
    }

    private static Color SKColorToColor(SKColor color)
    {
        // Avalonia takes alpha first while the SKColor constructor takes it last; each channel is
        // a byte in both, so the round trip keeps values unchanged.
        return Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
    }

    private static SKColor ColorToSKColor(Color color)
    {
        return new SKColor(color.R, color.G, color.B, color.A);
    }

    private void InitializeExchanges()
    {
        // Filled before subscribing so the initial copy does not fire OnDataChanged and write the
        // same exchanges back.
        _selectedExchanges.AddRange(_settings.Exchanges);
        _selectedExchanges.CollectionChanged += OnDataChanged;
    }

    private void OnDataChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Rebuilds the whole collection on every change; adding one exchange to a list of two
        // writes a new three-element collection.
        _settings.Exchanges = [.. _selectedExchanges];
    }
}
