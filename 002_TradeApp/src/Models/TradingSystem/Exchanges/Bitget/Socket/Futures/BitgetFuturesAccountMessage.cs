using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;

/// <summary>
/// Futures account balance.
/// </summary>
internal sealed record BitgetFuturesAccountMessage : BitgetAccountMessage
{
    /// <summary>
    /// Margin currency.
    /// </summary>
    [DataMember(Name = "marginCoin"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public override string Asset { get; set; } = string.Empty;

    /// <summary>
    /// Available balance.
    /// </summary>
    [DataMember(Name = "available"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public override decimal AvailableBalance { get; set; } = 0;

    /// <summary>
    /// Frozen balance.
    /// </summary>
    [DataMember(Name = "frozen"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public override decimal FrozenBalance { get; set; } = 0;
}
