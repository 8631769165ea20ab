/*
 * Wraps each global volume mode's stored values as editable entries and exposes the entries of the
 * selected mode as `Volumes`. Changing the mode re-raises every property derived from it.
 */
namespace TradeApp.ViewModels.Controls.Settings;

using System.Collections.Generic;
using System.Linq;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration;

internal sealed class VolumeSettingsControlViewModel : ViewModelBase
{
    private GlobalVolumeModeType _globalVolumeModeType;
    private readonly Dictionary<GlobalVolumeModeType, VolumeItemInfoViewModel[]> _volumeSettings;

    public VolumeSettingsControlViewModel() : this(null)
    {}

    public VolumeSettingsControlViewModel(VolumeSettings volumeSettings)
    {
        // Each stored value becomes an entry capped at 100 for `PercentFromPurchasingPower` and at
        // `decimal.MaxValue` for every other mode.
        _volumeSettings = volumeSettings.Volumes.Select(kv => new KeyValuePair<GlobalVolumeModeType, VolumeItemInfoViewModel[]>(
            kv.Key,
            kv.Value
                .Select(v => new VolumeItemInfoViewModel()
                {
                    Value = v,
                    ValueMaximum = kv.Key == GlobalVolumeModeType.PercentFromPurchasingPower ? 100 : decimal.MaxValue
                })
                .ToArray()))
                .ToDictionary(kv => kv.Key, kv => kv.Value);

        // Goes through the setter, which returns early when the stored mode equals the default
        // enum value.
        GlobalVolumeModeType = volumeSettings.GlobalVolumeModeType;
    }

    public GlobalVolumeModeType GlobalVolumeModeType
    {
        get => _globalVolumeModeType;
        set
        {
            // `Volumes` and both mode flags derive from the mode, so they are re-raised only on an
            // actual change.
            if (_globalVolumeModeType == value)
            {
                return;
            }

            _globalVolumeModeType = value;
            RaisePropertyChanged(nameof(GlobalVolumeModeType));
            RaisePropertyChanged(nameof(Volumes));
            RaisePropertyChanged(nameof(IsUsdtModeSelected));
            RaisePropertyChanged(nameof(IsLeverageModeSelected));
        }
    }

    public bool IsUsdtModeSelected => GlobalVolumeModeType == GlobalVolumeModeType.USDT;
    public bool IsLeverageModeSelected => GlobalVolumeModeType == GlobalVolumeModeType.Leverage;

    public Dictionary<GlobalVolumeModeType, VolumeItemInfoViewModel[]> VolumesSettings => _volumeSettings;
    /// <summary>
    /// A mode with no entry in the dictionary makes this indexer throw `KeyNotFoundException`.
    /// </summary>
    public VolumeItemInfoViewModel[] Volumes => VolumesSettings[GlobalVolumeModeType];
}
