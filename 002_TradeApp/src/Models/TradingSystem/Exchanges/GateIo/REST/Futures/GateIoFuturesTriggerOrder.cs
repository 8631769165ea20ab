/*
 * Holds a futures trigger order from a Gate.io REST response. It is generic over the type of its
 * initial order, so one record serves every order type that implements the constraint interface.
 * Because it extends GateIoBaseTriggerOrder, record equality compares the base members too.
 */
using System.Runtime.Serialization;

using JetBrains.Annotations;

using SpanJson;

using Braroro.JSON;

using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

internal sealed record GateIoFuturesTriggerOrder<T>
	: GateIoBaseTriggerOrder,
	  IEquatable<GateIoFuturesTriggerOrder<T>>
where T:IGateIoFuturesTriggerOrderInitial
{
	[DataMember(Name = "initial")]
	public T? Order {get;set;}

	[DataMember(Name = "trigger")]
	public GateIoFuturesTriggerOrderTrigger Trigger {get;set;}

	[JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
	[DataMember(Name = "create_time")]
	public DateTime CreateTime {get;set;}

	/// <summary>
	/// The JSON field finish_time is stored in TriggerTime, which is nullable so it can be empty.
	/// </summary>
	[DataMember(Name = "finish_time")]
	[JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
	public DateTime? TriggerTime {get;set;}

	[JsonCustomSerializer(typeof(SpanEnumFromStringConverter<GateIoTriggerOrderFinishType>))]
	[DataMember(Name = "finish_as")]
	public GateIoTriggerOrderFinishType FinishType {get;set;}

	[UsedImplicitly(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.WithMembers)]
	public GateIoFuturesTriggerOrder()
	{
	}
}
