using System;
using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

// https://www.gate.io/docs/apiv4/en/#get-futures-candlesticks
sealed record GateIoFuturesKline: IEquatable<GateIoFuturesKline>
{
	// Open time
	// required
	[DataMember(Name = "t")]
	public long OpenTime { get; set; }

	// Trading volume
	// required
	[DataMember(Name = "v")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Volume { get; set; }

	// Close price
	// required
	[DataMember(Name = "c")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal ClosePrice { get; set; }

	// Highest price
	// required
	[DataMember(Name = "h")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal HighPrice { get; set; }

	// Lowest price
	// required
	[DataMember(Name = "l")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal LowPrice { get; set; }

	// Open price
	// required
	[DataMember(Name = "o")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal OpenPrice { get; set; }
}

/// <summary>
/// Records give both types value equality and a generated ToString over their properties, so the
/// explicit IEquatable only restates what the compiler already supplies. Properties are settable so
/// SpanJson can fill them by the short DataMember names; the custom converters take the prices,
/// volume and leverage from JSON text into decimal and int.
/// </summary>
sealed record GateIoFuturesLeverageResponse: IEquatable<GateIoFuturesLeverageResponse>
{
	// Contract name
	// required
	[DataMember(Name = "contract")]
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public string Contract { get; set; } = string.Empty;

	// Leverage size
	// required
	// Gate.io returns this as a string ("10").
	[DataMember(Name = "leverage")]
	[JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
	public int Leverage { get; set; }
}
