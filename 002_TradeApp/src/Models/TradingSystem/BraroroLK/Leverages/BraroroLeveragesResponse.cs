/*
 * Wraps the leverage items sent under the "leverages" key and defaults to an empty list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.Leverages;

internal sealed record BraroroLeveragesResponse
{
    [DataMember(Name = "leverages")]
    public List<BraroroLeverageItem> Leverages { get; init; } = [];
}
