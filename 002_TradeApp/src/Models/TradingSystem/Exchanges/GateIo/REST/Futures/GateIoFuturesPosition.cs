/*
 * Holds one futures position read from a Gate.io REST JSON payload. Each property is bound by
 * DataMember to its JSON field name, and most numeric fields go through custom span converters. As
 * a record, two positions are equal only when every property matches.
 */
using System.Runtime.Serialization;

using JetBrains.Annotations;

using SpanJson;

using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

internal sealed record GateIoFuturesPosition
	: IEquatable<GateIoFuturesPosition>
{
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	[DataMember(Name = "contract")]
	public string? Contract {get;set;}

	/// <summary>
	/// The JSON field "size" is stored in Quantity, not in a property named Size.
	/// </summary>
	[DataMember(Name = "size")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Quantity {get;set;}

	[DataMember(Name = "entry_price")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal EntryPrice {get;set;}

	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	[DataMember(Name = "unrealised_pnl")]
	public decimal UnrealizedPnl {get;set;}

	[DataMember(Name = "adl_ranking")]
	public byte? AdlRanking {get;set;}

	[DataMember(Name = "leverage")]
	[JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
	public int Leverage {get;set;}

	[DataMember(Name = "cross_leverage_limit")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal CrossLeverage {get;set;}

	[DataMember(Name = "leverage_max")]
	[JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
	public int MaxLeverage {get;set;}

	[DataMember(Name = "risk_limit")]
	[JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
	public int RiskLimit {get;set;}

	[UsedImplicitly(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.WithMembers)]
	public GateIoFuturesPosition()
	{
		// Contract starts as an empty string, not null, before any field is read.
		Contract = string.Empty;
	}
}
