/*
 * Holds one asset's balance from a Hyperliquid REST response and maps its JSON keys to properties.
 * Decimal amounts are read through a custom span-based converter.
 */
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

internal sealed record HyperliquidBalanceItem
{
    [DataMember(Name = "coin")]
    public string Asset { get; set; }

    [DataMember(Name = "token")]
    public int TokenIndex { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "total")]
    public decimal TotalBalance { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "hold")]
    public decimal Locked { get; set; }

    /// <summary>
    /// Asset starts as an empty string rather than null until a value is assigned.
    /// </summary>
    public HyperliquidBalanceItem()
    {
        Asset = string.Empty;
    }
}
