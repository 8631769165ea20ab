/*
 * One update entry pairing a cloud config action with its settings payload.
 */
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;

public record BraroroCloudConfigUpdateItem
{
    [DataMember(Name = "action")]
    public BraroroCloudConfigAction Action { get; set; }

    /// <summary>
    /// Typed as object so any settings shape fits; required makes callers set it when initializing.
    /// </summary>
    [DataMember(Name = "settings_data")]
    public required object SettingsData { get; set; }
}
