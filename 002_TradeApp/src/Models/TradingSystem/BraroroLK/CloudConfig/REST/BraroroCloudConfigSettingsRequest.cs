/*
 * Immutable request body with two flags, enabled and levels.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;

public readonly record struct BraroroCloudConfigSettingsRequest
{
    /// <summary>
    /// Both properties are get-only, so this constructor is the only way to set them; default gives
    /// both false.
    /// </summary>
    public BraroroCloudConfigSettingsRequest(bool enabled, bool levels)
    {
        Enabled = enabled;
        Levels = levels;
    }

    [DataMember(Name = "enabled")] 
    public bool Enabled { get; }

    [DataMember(Name = "levels")]
    public bool Levels { get; }
}
