/*
 * Holds one futures account balance entry, binding JSON keys to properties by DataMember names and
 * reading the asset text through SpanStringPoolConverter.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

internal sealed record KucoinFuturesAccount
{
    [DataMember(Name = "currency")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Asset { get; set; } = string.Empty;

    /// <summary>
    /// The wire key keeps the spelling unrealisedPNL, and changing that name would stop this value
    /// from binding.
    /// </summary>
    [DataMember(Name = "unrealisedPNL")]
    public decimal UnrealizedPnl { get; set; }

    [DataMember(Name = "orderMargin")]
    public decimal OrderMargin { get; set; }

    [DataMember(Name = "positionMargin")]
    public decimal PositionMargin { get; set; }

    [DataMember(Name = "availableBalance")]
    public decimal AvailableBalance { get; set; }
}
