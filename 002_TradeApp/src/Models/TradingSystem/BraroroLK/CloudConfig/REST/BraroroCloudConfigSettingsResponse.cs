/*
 * Settings response with the enabled flag and an optional levels section.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;

public sealed record BraroroCloudConfigSettingsResponse
{
    [DataMember(Name = "enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Nullable struct; stays null when no levels value is set.
    /// </summary>
    [DataMember(Name = "levels")]
    public BraroroCloudConfigLevelsSection? Levels { get; set; }
}
