/*
 * Login arguments sent over the socket: API key, pass phrase, timestamp and signature, all as
 * strings. Each starts empty, so a freshly built instance has no null field.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed class OKXSocketAuthArgs
{
    public OKXSocketAuthArgs()
    {
        ApiKey = string.Empty;
        PassPhrase = string.Empty;
        Timestamp = string.Empty;
        Sign = string.Empty;
    }

    [DataMember(Name = "apiKey")]
    public string ApiKey { get; set; }

    [DataMember(Name = "passphrase")]
    public string PassPhrase { get; set; }

    [DataMember(Name = "timestamp")]
    public string Timestamp { get; set; }

    [DataMember(Name = "sign")]
    public string Sign { get; set; }
}
