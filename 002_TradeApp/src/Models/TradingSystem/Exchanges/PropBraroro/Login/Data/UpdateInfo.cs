/*
 * Update details carried in the login reply, bound to JSON by property name. Every string starts
 * empty, so an omitted field is not null, and the date is kept as text without parsing.
 * UpdateRequered is false when the reply omits it.
 */
using System.Text.Json.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login.Data;

internal sealed class UpdateInfo
{
    public UpdateInfo()
    {
        UpdateVersion = string.Empty;
        UpdateDate = string.Empty;
        UpdateDetailsUrl = string.Empty;
        UpdateDownloadUrl = string.Empty;
        UpdateSetupFile = string.Empty;
    }

    [JsonPropertyName("UpdateVersion")]
    public string UpdateVersion { get; set; }

    [JsonPropertyName("UpdateDate")]
    public string UpdateDate { get; set; }

    [JsonPropertyName("UpdateDetailsUrl")]
    public string UpdateDetailsUrl { get; set; }

    [JsonPropertyName("UpdateDownloadUrl")]
    public string UpdateDownloadUrl { get; set; }

    [JsonPropertyName("UpdateSetupFile")]
    public string UpdateSetupFile { get; set; }

    [JsonPropertyName("UpdateRequered")]
    public bool UpdateRequered { get; set; }
}
