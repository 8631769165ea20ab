/*
 * Keeps an array of volumes for each volume mode and exposes the array of the currently selected
 * mode.
 */
using System.Collections.Generic;
using TradeApp.Core.Enums;

namespace TradeApp.Models.Configuration;

internal sealed class VolumeSettings
{
    private GlobalVolumeModeType globalVolumeMode;
    private Dictionary<GlobalVolumeModeType, decimal[]> volumes;

    public GlobalVolumeModeType GlobalVolumeModeType
    {
        get => globalVolumeMode;
        set => globalVolumeMode = value;
    }

    public Dictionary<GlobalVolumeModeType, decimal[]> Volumes
    {
        get => volumes;
        set => volumes = value;
    }

    /// <summary>
    /// Indexes the dictionary directly, so it throws KeyNotFoundException when the current mode has
    /// no array, as with the empty dictionary the constructor creates.
    /// </summary>
    public decimal[] CurrentVolumes => Volumes[GlobalVolumeModeType];

    public VolumeSettings()
    {
        volumes = new Dictionary<GlobalVolumeModeType, decimal[]>();
    }
}
