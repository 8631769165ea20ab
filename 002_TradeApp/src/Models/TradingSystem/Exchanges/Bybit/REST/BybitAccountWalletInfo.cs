/*
 * Models one wallet entry of an account: its account type, two overall balance totals and the
 * per-coin balances nested as BybitAssetBalance records. JSON field names come from the DataMember
 * attributes, and a custom converter reads the account type into the BybitAccountType enum. Both
 * totals are nullable decimals read through a custom converter.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Braroro.Enums;
using Braroro.JSON;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

[SuppressMessage( "ReSharper", "ClassCanBeSealed.Local" )]
internal sealed record BybitAccountWalletInfo
{
    
    [DataMember( Name = "accountType" )]
    [JsonCustomSerializer( typeof(SpanEnumFromStringConverter<BybitAccountType>) )]
    public BybitAccountType AccountType { get; set; }

    /// <summary>
    /// Skipped by serialization, so it stays null after deserialization until other code sets it.
    /// </summary>
    [IgnoreDataMember]
    public SymbolType? SymbolType { get; set; }
    
    [DataMember(Name = "totalAvailableBalance")]
    [JsonCustomSerializer( typeof(SpanNullableDecimalConverter) )]
    public decimal? TotalAvaiableUsdBalance { get; set; }

    [DataMember(Name = "totalWalletBalance")]
    [JsonCustomSerializer( typeof(SpanNullableDecimalConverter) )]
    public decimal? TotalWalletBalance { get; set; }

    /// <summary>
    /// Maps the coin array and defaults to empty rather than null when never assigned.
    /// </summary>
    [DataMember(Name = "coin")]
    public BybitAssetBalance[] Assets { get; set; } = Array.Empty<BybitAssetBalance>();

}
