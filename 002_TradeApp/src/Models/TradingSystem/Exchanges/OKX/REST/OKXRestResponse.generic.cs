#region Using Directives

using System.Runtime.Serialization;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

/// <inheritdoc />
internal sealed class OKXRestResponse<T> : OKXRestResponse
{
    /// <summary>
    /// Response data
    /// </summary>
    [DataMember(Name = "data")]
    public T Data { get; set; } = default(T)!;
}
