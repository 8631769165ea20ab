/*
 * Outgoing Kraken spot socket request whose JSON holds only the method and params, leaving out the
 * Authenticate delegate and the string form.
 */
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot;

internal sealed class KrakenSpotSocketRequest : ISocketRequest
{
    /// <summary>
    /// Leaves Method empty and Params null.
    /// </summary>
    public KrakenSpotSocketRequest()
    {
    }

    public KrakenSpotSocketRequest(string method, Dictionary<string, object> @params)
    {
        Method = method;
        Params = @params;
    }

    [DataMember(Name = "method")] public string Method { get; set; } = string.Empty;

    [DataMember(Name = "params")] public Dictionary<string, object>? Params { get; set; }

    [IgnoreDataMember] public Func<ISocketRequest, string?> Authenticate { get; set; } = null!;

    /// <summary>
    /// Serializes again on every read, so changes to Params show up in the next string.
    /// </summary>
    [IgnoreDataMember] public string RequestStr => JsonSerializer.Generic.Utf16.Serialize(this);
}
