/*
 * Models one coin's balance within a wallet entry. Each amount except WalletBalance is a nullable
 * decimal, so a missing equity, lock or margin figure is kept separate from zero. WalletBalance
 * uses a non-nullable converter and defaults to zero. The coin name is read through a string-pool
 * converter.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;

[System.Diagnostics.CodeAnalysis.SuppressMessage( "ReSharper", "ClassCanBeSealed.Local" )]
[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "PropertyCanBeMadeInitOnly.Local")]
internal sealed record BybitAssetBalance
{
    
    /// <summary>
    /// Filled from the coin field, and stays empty when not assigned.
    /// </summary>
    [DataMember( Name = "coin" )]
    [JsonCustomSerializer( typeof(SpanStringPoolConverter) )]
    public string Asset { get; set; } = string.Empty;
    
    [DataMember( Name = "equity" )]
    [JsonCustomSerializer( typeof(SpanNullableDecimalConverter) )]
    public decimal? Equity { get; set; }
    
    /// <summary>
    /// Non-nullable, so a zero here cannot be told apart from an unassigned value.
    /// </summary>
    [DataMember( Name = "walletBalance" )]
    [JsonCustomSerializer( typeof(SpanDecimalConverter) )]
    public decimal WalletBalance { get; set; }
    
    [DataMember( Name = "locked" )]
    [JsonCustomSerializer( typeof(SpanNullableDecimalConverter) )]
    public decimal? Locked { get; set; }
    
    /// <summary>
    /// The JSON suffix IM in this and the next field maps to InitialMargin in the property names.
    /// </summary>
    [DataMember( Name = "totalOrderIM" )]
    [JsonCustomSerializer( typeof(SpanNullableDecimalConverter) )]
    public decimal? TotalOrderInitialMargin { get; set; }
    
    [DataMember( Name = "totalPositionIM" )]
    [JsonCustomSerializer( typeof(SpanNullableDecimalConverter) )]
    public decimal? TotalPositionInitialMargin { get; set; }
}
