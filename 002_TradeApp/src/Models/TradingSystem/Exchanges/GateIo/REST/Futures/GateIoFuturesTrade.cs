/*
 * Holds one futures trade from a Gate.io REST response: its id, creation time, contract, size and
 * price. As a record, it compares equal by value across all five properties.
 */
using System.Runtime.Serialization;

using JetBrains.Annotations;

using SpanJson;

using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

internal sealed record GateIoFuturesTrade
	: IEquatable<GateIoFuturesTrade>
{
	[DataMember(Name = "id")]
	public long Id {get;set;}

	/// <summary>
	/// create_time_ms is read through a converter from a double, unlike the trigger order's
	/// create_time, which is read from a long.
	/// </summary>
	[JsonCustomSerializer(typeof(SpanDateTimeFromDoubleConverter))]
	[DataMember(Name = "create_time_ms")]
	public DateTime CreateTime {get;set;}

	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	[DataMember(Name = "contract")]
	public string? Contract {get;set;}

	[DataMember(Name = "size")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Quantity {get;set;}

	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	[DataMember(Name = "price")]
	public decimal Price {get;set;}

	[UsedImplicitly(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.WithMembers)]
	public GateIoFuturesTrade()
	{
		Contract = string.Empty;
	}
}
