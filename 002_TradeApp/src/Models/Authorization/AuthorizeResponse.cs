/*
 * Holds the server's reply to a login request as read by System.Text.Json. The list and string
 * properties start out empty, so a key missing from the JSON leaves an empty value rather than
 * null. After deserialization, UpdateQuotesServerInfo hands the server address lists, quotes API
 * key and timestamp to SymbolsManager and HistoryClient. It also registers every address list as
 * internal origins of the external API server. UpdateUserInfo separately copies the user id, and
 * neither method depends on the other having run.
 */
using System.Text.Json.Serialization;
using Avalonia.Media;
using DynamicData;
using TradeApp.Core.Converters.JSON;
using static TradeApp.TradingSystem.TradingCore;

namespace TradeApp.Models.Authorization;

internal sealed class AuthorizeResponse
{
    [JsonPropertyName("IsValid")]
    public bool IsValid { get; set; }

    [JsonPropertyName("Message")]
    [JsonConverter(typeof(SystemJsonAuthorizerConverter))]
    public List<LocalizedMessage> Message { get; set; } = [];

    [JsonPropertyName("UpdateInfo")]
    public UpdateInformation? UpdateInfo { get; set; }

    [JsonPropertyName("uid")]
    public string Uid { get; set; } = string.Empty;

    [JsonPropertyName("knowledgebase")]
    public KnowledgebaseInfo Knowledgebase { get; set; } = new();

    [JsonPropertyName("qServerAddress")]
    public List<string> QuotesServerAddresses { get; set; } = [];

    [JsonPropertyName("VolumesTtlServerAddress")]
    public List<string> VolumesTtlServerAddresses { get; set; } = [];

    [JsonPropertyName("OpenInterestServerAddress")]
    public List<string> OpenInterestServerAddreses { get; set; } = [];

    [JsonPropertyName("HistoryServerAddress")]
    public List<string> HistoryServerAddresses { get; set; } = [];

    [JsonPropertyName("qTimestamp")]
    public string QuotesTimestamp { get; set; } = string.Empty;

    [JsonPropertyName("qApiKey")]
    public string QuotesApiKey { get; set; } = string.Empty;

    [JsonPropertyName("ApiKey")]
    public string ApiKey { get; set; } = string.Empty;

    [JsonPropertyName("SecretKey")]
    public string SecretKey { get; set; } = string.Empty;

    [JsonPropertyName("GoldKey")]
    public string GoldKey { get; set; } = string.Empty;

    internal void UpdateQuotesServerInfo()
    {
        // Both an explicit JSON null and an empty array fall back to one default address. This
        // happens only for the open-interest list; the other lists are passed on exactly as
        // received.
        if (OpenInterestServerAddreses is null || OpenInterestServerAddreses.Count == 0)
            OpenInterestServerAddreses = ["https://openinterest.example/"];

        SymbolsManager.ServerAddresses = QuotesServerAddresses;
        SymbolsManager.VolumesTtlServerAddresses = VolumesTtlServerAddresses;
        SymbolsManager.OpenInterestServerAddresses = OpenInterestServerAddreses;
        SymbolsManager.ServerApiKey = QuotesApiKey;
        SymbolsManager.AuthorizeTimeStamp = QuotesTimestamp;
        HistoryClient.LoadSupportedExchanges(HistoryServerAddresses);

        // Runs after the fallback above, so the default open-interest address is also registered
        // as an internal origin.
        TradeApp.Core.ProgramCore.ExternalAPIServer.AddInternalOrigins(QuotesServerAddresses);
        TradeApp.Core.ProgramCore.ExternalAPIServer.AddInternalOrigins(VolumesTtlServerAddresses);
        TradeApp.Core.ProgramCore.ExternalAPIServer.AddInternalOrigins(OpenInterestServerAddreses);
        TradeApp.Core.ProgramCore.ExternalAPIServer.AddInternalOrigins(HistoryServerAddresses);
    }

    internal void UpdateUserInfo()
    {
        BraroroLK.UserID = Uid;
    }
}
