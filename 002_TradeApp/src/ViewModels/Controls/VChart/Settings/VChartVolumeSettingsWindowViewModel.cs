/*
 * Backs the volume indicator's settings window. The two fill colours are converted from the
 * indicator's settings into Avalonia colours once, at construction. Each change is converted back
 * to an SKColor, written into the settings and followed by UpdateAll on the indicator. ShowLabels
 * is read and written through a static member of VolumeIndicatorSettings, so its value is shared
 * by all instances rather than held per indicator.
 */
using TradeApp.Models.Configuration.VChart;
using Avalonia.Media;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Windows.ChartNew.Indicators;

namespace TradeApp.ViewModels.Controls.VChart.Settings;

internal sealed class VChartVolumeSettingsWindowViewModel
{
    private readonly VolumeIndicator _indicator;
    private readonly VolumeIndicatorSettings _settings;

    /// <summary>
    /// Local copies, so the getters need no conversion; they stay in step with the settings only
    /// through these setters.
    /// </summary>
    private Color _buyColor;
    private Color _sellColor;

    public VChartVolumeSettingsWindowViewModel(VolumeIndicator indicator)
    {
        _indicator = indicator;
        _settings = indicator.Settings;
        HeaderViewModel = new(true, false, false);

        InitializeColors();
    }

    public Color UpFillColor
    {
        get => _buyColor;
        set
        {
            if (_buyColor == value)
                return;

            _buyColor = value;

            // The settings are updated before UpdateAll so the redraw uses the new colour.
            _settings.UpFillColor = value.ToSKColor();
            _indicator.UpdateAll();
        }
    }

    public Color DownFillColor
    {
        get => _sellColor;
        set
        {
            if (_sellColor == value)
                return;

            _sellColor = value;

            _settings.DownFillColor = value.ToSKColor();
            _indicator.UpdateAll();
        }
    }

    public bool ShowLabels
    {
        // Static setting, so no local copy is kept; only this window's indicator gets UpdateAll
        // after a change.
        get => VolumeIndicatorSettings.ShowLabels;
        set
        {
            if (VolumeIndicatorSettings.ShowLabels == value)
                return;

            VolumeIndicatorSettings.ShowLabels = value;
            _indicator.UpdateAll();
        }
    }

    internal HeaderPanelViewModel HeaderViewModel { get; private set; }

    internal bool IsMacOS => ProgramCore.IsMacOS;

    private void InitializeColors()
    {
        _buyColor = _settings.UpFillColor.ToColor();
        _sellColor = _settings.DownFillColor.ToColor();
    }
}
