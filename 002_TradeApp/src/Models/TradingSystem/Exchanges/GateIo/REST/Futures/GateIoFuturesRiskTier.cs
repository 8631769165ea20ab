/*
 * Holds one futures risk tier from a Gate.io REST response: a contract name with its maximum
 * leverage and risk limit, both stored as decimals.
 */
using System.Runtime.Serialization;

using JetBrains.Annotations;

using SpanJson;

using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

internal sealed record GateIoFuturesRiskTier
	: IEquatable<GateIoFuturesRiskTier>
{
	[DataMember(Name = "contract")]
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public string? Contract {get;set;}

	[DataMember(Name = "leverage_max")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal MaxLeverage {get;set;}

	[DataMember(Name = "risk_limit")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal RiskLimit {get;set;}

	[UsedImplicitly(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.WithMembers)]
	public GateIoFuturesRiskTier()
	{
		// Contract starts empty, so a new tier never begins with it null.
		Contract = string.Empty;
	}
}
