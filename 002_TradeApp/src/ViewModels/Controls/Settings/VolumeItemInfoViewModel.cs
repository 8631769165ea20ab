/*
 * Holds one editable volume entry with its limit, order, display format, local mode and focus
 * state for binding.
 */
namespace TradeApp.ViewModels.Controls.Settings;

using TradeApp.Core.Enums;

internal sealed class VolumeItemInfoViewModel : ViewModelBase
{
    private decimal _value;
    private decimal? _valueMaximum;
    private int _order;
    private string _format;
    private bool _isFocused;
    private LocalVolumeModeType _volumeMode;

    /// <summary>
    /// Null is stored as 0, so the getter never returns null, and it notifies even when the value
    /// is unchanged.
    /// </summary>
    public decimal? Value
    {
        get => _value;
        set
        {
            _value = value ?? 0;
            RaisePropertyChanged(nameof(Value));
        }
    }

    public decimal? ValueMaximum
    {
        get => _valueMaximum;
        set => RaiseAndSetIfChanged(ref _valueMaximum, value);
    }

    /// <summary>
    /// Notifies on every set, even when the order is unchanged.
    /// </summary>
    public int Order
    {
        get => _order;
        set
        {
            _order = value;
            RaisePropertyChanged(nameof(Order));
        }
    }

    public string ValueFormat
    {
        get => _format;
        set => RaiseAndSetIfChanged(ref _format, value);
    }

    public LocalVolumeModeType VolumeMode
    {
        get => _volumeMode;
        set => RaiseAndSetIfChanged(ref _volumeMode, value);
    }

    public bool IsFocused
    {
        get => _isFocused;
        set => RaiseAndSetIfChanged(ref _isFocused, value);
    }
}
