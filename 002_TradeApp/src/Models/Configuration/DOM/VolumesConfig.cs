/*
 * Stores a DOM's five preset order volumes for each local volume mode, together with a lock flag,
 * the active mode and index, and a last-change stamp. EnsureVolumesInitialized fills any missing
 * mode with defaults and raises NeedLoadGlobal. ApplyGlobalSettings does nothing when the config
 * is locked. Otherwise it resets to defaults, copies the global volumes into the mode it picks,
 * and, given a DomViewModel, fills the other modes through that model's recalculation methods.
 * Clone returns a copy with new volume arrays.
 */
using DynamicData;
using MessagePack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Models.Configuration.DOM;

[MessagePackObject]
[JsonObject(ItemTypeNameHandling = TypeNameHandling.Auto)]
internal sealed class VolumesConfig
{
    [Key(0)]
    [DataMember(Order = 1)]
    public bool IsLocked { get; set; }

    [Key(1)]
    [DataMember(Order = 2)]
    public LocalVolumeModeType VolumeModeType { get; set; }

    [Key(2)]
    [DataMember(Order = 3)]
    public int ActiveVolumeIndex { get; set; }

    [Key(3)]
    [DataMember(Order = 4)]
    public long LastChangedTimestamp { get; set; }

    /// <summary>
    /// Excluded from both serializers; in this class only EnsureVolumesInitialized sets it to true.
    /// </summary>
    [IgnoreMember]
    [IgnoreDataMember]
    public bool NeedLoadGlobal { get; set; }

    /// <summary>
    /// Данные по объемам, указанные пользователем.
    /// </summary>
    [Key(4)]
    [DataMember(Order = 5)]
    public Dictionary<LocalVolumeModeType, decimal[]> Volumes { get; set; }

    [JsonConstructor]
    public VolumesConfig()
    {
    }

    /// <summary>
    /// Each call returns a new array, so modes never share one. Lot and Leverage give 1 to 5, USDT
    /// gives 100, 200 up to 500, percent gives 10 to 50, and any other mode gives five zeros.
    /// </summary>
    public static decimal[] GetDefaultVolumes(LocalVolumeModeType localVolumeModeType) => localVolumeModeType switch
    {
        LocalVolumeModeType.Lot => [.. Enumerable.Range(1, 5).Select(item => (decimal)item)],
        LocalVolumeModeType.USDT => [.. Enumerable.Range(1, 5).Select(item => (decimal)item*100)],
        LocalVolumeModeType.PercentFromPurchasingPower => [.. Enumerable.Range(1, 5).Select(item => (decimal)item*10)],
        LocalVolumeModeType.Leverage => [.. Enumerable.Range(1, 5).Select(item => (decimal)item)],
        _ => new decimal[5]
    };
   
    /// <summary>
    /// Adds only the modes that are missing and leaves existing arrays as they are.
    /// </summary>
    public void EnsureVolumesInitialized()
    {
        if (Volumes == null)
        {
            // InitDefault also sets VolumeModeType to USDT, which replaces any loaded mode.
            InitDefault();

            NeedLoadGlobal = true;
            return;
        }

        if(!Volumes.ContainsKey(LocalVolumeModeType.USDT))
        {
            Volumes[LocalVolumeModeType.USDT] = GetDefaultVolumes(LocalVolumeModeType.USDT);
            NeedLoadGlobal = true;
        }

        if (!Volumes.ContainsKey(LocalVolumeModeType.Lot))
        {
            Volumes[LocalVolumeModeType.Lot] = GetDefaultVolumes(LocalVolumeModeType.Lot);
            NeedLoadGlobal = true;
        }

        if (!Volumes.ContainsKey(LocalVolumeModeType.PercentFromPurchasingPower))
        {
            Volumes[LocalVolumeModeType.PercentFromPurchasingPower] = GetDefaultVolumes(LocalVolumeModeType.PercentFromPurchasingPower);
            NeedLoadGlobal = true;
        }

        if (!Volumes.ContainsKey(LocalVolumeModeType.Leverage))
        {
            Volumes[LocalVolumeModeType.Leverage] = GetDefaultVolumes(LocalVolumeModeType.Leverage);
            NeedLoadGlobal = true;
        }

    }

    /// <summary>
    /// Replaces the whole dictionary with new default arrays, drops all user values, and switches
    /// the mode to USDT.
    /// </summary>
    public void InitDefault()
    {
        VolumeModeType = LocalVolumeModeType.USDT;
        Volumes = new()
        {
           { LocalVolumeModeType.Lot, GetDefaultVolumes(LocalVolumeModeType.Lot)},
           { LocalVolumeModeType.USDT, GetDefaultVolumes(LocalVolumeModeType.USDT)},
           { LocalVolumeModeType.PercentFromPurchasingPower, GetDefaultVolumes(LocalVolumeModeType.PercentFromPurchasingPower)},
           { LocalVolumeModeType.Leverage, GetDefaultVolumes(LocalVolumeModeType.Leverage)},
        };
    }

    public void ApplyGlobalSettings(VolumeSettings volumesConfigBySymbolType, DomViewModel? domainViewModel)
    {
        //Данные заблокированны - при загрузке с сервера данные применяться не будут
        if (IsLocked)
            return;

        // Resetting first leaves defaults in any mode not written below. For example, in USDT mode
        // on a spot symbol, Leverage keeps 1 to 5.
        InitDefault();

        // Percent and leverage map to themselves, and every other global mode maps to USDT; no
        // global mode maps to Lot.
        VolumeModeType = volumesConfigBySymbolType.GlobalVolumeModeType switch
        {
            GlobalVolumeModeType.PercentFromPurchasingPower => LocalVolumeModeType.PercentFromPurchasingPower,
            GlobalVolumeModeType.Leverage => LocalVolumeModeType.Leverage,
            _ => LocalVolumeModeType.USDT
        };

        // Reads CurrentVolumes[0] to [4], so the global settings must hold at least five values.
        for (var i = 0; i < 5; i++)
        {
            Volumes[VolumeModeType][i] = volumesConfigBySymbolType.CurrentVolumes[i];

            // Without a view model, only the chosen mode gets the global values and the other
            // modes keep their defaults.
            if(domainViewModel is not null)
            {
                (decimal actualUssdtVolume, decimal actualLotVolume) = VolumeModeType switch
                {
                    LocalVolumeModeType.PercentFromPurchasingPower => domainViewModel.RecalculateFromPercent(volumesConfigBySymbolType.CurrentVolumes[i]),
                    LocalVolumeModeType.Leverage => domainViewModel.RecalculateFromLeverage(volumesConfigBySymbolType.CurrentVolumes[i]),
                    _ => domainViewModel.RecalculateFromUSDT(volumesConfigBySymbolType.CurrentVolumes[i])
                };

                switch (VolumeModeType)
                {
                    case LocalVolumeModeType.PercentFromPurchasingPower:
                        Volumes[LocalVolumeModeType.USDT][i] = actualUssdtVolume;
                        Volumes[LocalVolumeModeType.Lot][i] = actualLotVolume;
                        break;

                    case LocalVolumeModeType.Leverage:
                        Volumes[LocalVolumeModeType.USDT][i] = actualUssdtVolume;
                        Volumes[LocalVolumeModeType.Lot][i] = actualLotVolume; 
                        break;

                    default:
                        // In the USDT branch the first recalculated value goes to Lot and the
                        // second to percent (spot) or leverage (futures), unlike the other
                        // branches.
                        Volumes[LocalVolumeModeType.Lot][i] = actualUssdtVolume;
                        // Spot symbols get the percent mode filled; all other symbol types get
                        // leverage.
                        if (domainViewModel.Symbol.Type == Braroro.Enums.SymbolType.Spot)
                        {
                            Volumes[LocalVolumeModeType.PercentFromPurchasingPower][i] = actualLotVolume;
                        }
                        else
                        {
                            Volumes[LocalVolumeModeType.Leverage][i] = actualLotVolume;
                        }
                        break;
                }
            }

        }

    }


    /// <summary>
    /// Stamps the config with the trading core's current time value; Clone copies this stamp
    /// unchanged.
    /// </summary>
    public void RefreshChangeTimestamp()
    {
        LastChangedTimestamp = TradeApp.TradingSystem.TradingCore.GetFastUnixTimeMs();
    }

    /// <summary>
    /// NeedLoadGlobal is not copied, so it is false on the clone. A null Volumes becomes an empty
    /// dictionary, and any entry that is null or not exactly five long gets its mode's defaults;
    /// for example, a three-item Lot array becomes 1 to 5.
    /// </summary>
    internal VolumesConfig Clone()
    {
        return new()
        {
            IsLocked = IsLocked,
            VolumeModeType = VolumeModeType,
            ActiveVolumeIndex = ActiveVolumeIndex,
            Volumes = new(
                (this.Volumes ?? [])
                .Select(v => new KeyValuePair<LocalVolumeModeType, decimal[]>(
                    v.Key,
                    (v.Value is not null && v.Value.Length == 5) ? v.Value.AsEnumerable().ToArray() : VolumesConfig.GetDefaultVolumes(v.Key)))
            ),
            LastChangedTimestamp = LastChangedTimestamp
        };
    }
}
