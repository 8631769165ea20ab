/*
 * The base record reads only the top-level "status", so status can be read without knowing T; the
 * generic subclass adds the "response" body as T.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

[DataContract]
internal record HyperliquidRestResponse
{
    [DataMember(Name = "status")]
    public string Status { get; set; } = string.Empty;
}

[DataContract]
internal sealed record HyperliquidRestResponse<T> : HyperliquidRestResponse
{
    [DataMember(Name = "response")]
    public T? Message { get; set; }
}
