/*
 * Wraps one page of a paged KuCoin list: the items array plus the current page and total page
 * count. Items has no default, so callers must handle null.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;

[DataContract]
internal sealed record KucoinRestDataList<T>
{
    [DataMember(Name = "items")]
    public T[]? Items { get; set; }

    [DataMember(Name = "currentPage")]
    public int CurrentPage { get; set; }

    [DataMember(Name = "totalPage")]
    public int TotalPage { get; set; }
}
