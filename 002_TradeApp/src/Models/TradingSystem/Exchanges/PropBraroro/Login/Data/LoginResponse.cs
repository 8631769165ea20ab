/*
 * The JSON login reply, bound by property name: validity, message, session token, update info and
 * three lists of server addresses. The constructor sets the strings and lists to empty, so a reply
 * that omits them leaves them non-null. Update has no default and stays null when the reply omits
 * it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login.Data;

internal sealed class LoginResponse
{
    public LoginResponse()
    {
        Message = string.Empty;
        Token = string.Empty;
        TransServers = new List<string>();
        MdServers = new List<string>();
        HistServers = new List<string>();
    }

    [JsonPropertyName("IsValid")]
    public bool IsValid { get; set; }

    [JsonPropertyName("Message")]
    public string Message { get; set; }

    [JsonPropertyName("Token")]
    public string Token { get; set; }

    [JsonPropertyName("Update")]
    public UpdateInfo Update { get; set; }

    [JsonPropertyName("TransServers")]
    public List<string> TransServers { get; set; }

    [JsonPropertyName("MdServers")]
    public List<string> MdServers { get; set; }

    [JsonPropertyName("HistServers")]
    public List<string> HistServers { get; set; }
}
