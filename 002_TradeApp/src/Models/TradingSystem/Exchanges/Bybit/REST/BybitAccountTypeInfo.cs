/*
 * Holds the account type strings read from the accountType JSON field, and defaults to an empty
 * array.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

using System;
using System.Runtime.Serialization;

public sealed record BybitAccountTypeInfo
{
    
    [DataMember( Name = "accountType" )]
    public string[] AccountTypes { get; set; } = Array.Empty<string>();
}
