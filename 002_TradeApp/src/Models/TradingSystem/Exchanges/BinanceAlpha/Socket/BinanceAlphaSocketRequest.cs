/*
 * Request sent over the Binance Alpha socket, written as a JSON object with method, params and id
 * keys; RequestStr produces that text and Authenticate supplies no signing step.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket;

using System.Runtime.Serialization;

[Serializable]
[DataContract]
internal sealed record BinanceAlphaSocketRequest : ISocketRequest
{
    public BinanceAlphaSocketRequest()
    {
    }

    /// <summary>
    /// Copies the arguments as given; the parameterless constructor instead leaves Method empty,
    /// Parameters null and RequestId zero.
    /// </summary>
    public BinanceAlphaSocketRequest(string method, object? parameters, int requestId)
    {
        Method = method;
        Parameters = parameters;
        RequestId = requestId;
    }

    [DataMember(Name = "method")]
    public string Method { get; set; } = string.Empty;

    [DataMember(Name = "params")]
    public object? Parameters { get; set; }

    [DataMember(Name = "id")]
    public int RequestId { get; set; }

    /// <summary>
    /// Kept out of the JSON, like RequestStr; returning null means no authentication transform is
    /// applied to this request.
    /// </summary>
    [IgnoreDataMember]
    public Func<ISocketRequest, string>? Authenticate => null;

    /// <summary>
    /// Serializes the whole record each time it is read, so the text reflects the current property
    /// values.
    /// </summary>
    [IgnoreDataMember] public string RequestStr => SpanJson.JsonSerializer.Generic.Utf16.Serialize(this);
}
