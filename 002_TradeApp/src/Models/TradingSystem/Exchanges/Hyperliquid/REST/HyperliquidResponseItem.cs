/*
 * One response item: a "type" string tagging its kind, plus a "data" object whose "statuses" are
 * typed by T.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

[DataContract]
internal sealed record HyperliquidResponseItem<T>
{
    [DataMember(Name = "type")]
    public string Type { get; set; } = string.Empty;

    [DataMember(Name = "data")]
    public HyperliquidResponseData<T>? Data { get; set; }
}
