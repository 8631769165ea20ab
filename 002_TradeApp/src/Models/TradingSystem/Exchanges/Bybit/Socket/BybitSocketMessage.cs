/*
 * Records for incoming Bybit socket messages, whose JSON keys are mapped by DataMember names. The
 * base holds topic, type and op, and the generic form adds a typed data payload and the numeric
 * ts.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;

internal record BybitSocketMessage
{
	[DataMember(Name = "topic")]
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public string Topic { get; set; } = string.Empty;

	[DataMember(Name = "type")]
	public BybitTopicType Type { get; set; }

	[DataMember(Name = "op")]
	public string Operation { get; set; } = string.Empty;
}

/// <summary>
/// Data is nullable, so a message with no data key leaves it null.
/// </summary>
internal sealed record BybitSocketMessage<T> : BybitSocketMessage
{
	[DataMember(Name = "data")]
	public T? Data { get; set; }

	[DataMember(Name = "ts")]
	public long Timestamp { get; set; }
}
