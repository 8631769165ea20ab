/*
 * Wraps one page of the REST products response, holding the products array and, when present, its
 * pagination data.
 */
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST;

[DataContract]
internal sealed record CoinbaseSymbols
{
    [DataMember(Name = "products")]
    public CoinbaseSymbol[] Symbols { get; set; } = default!;
    
    [DataMember(Name = "pagination")]
    public CoinbaseProductsPagination? Pagination { get; set; }
}
