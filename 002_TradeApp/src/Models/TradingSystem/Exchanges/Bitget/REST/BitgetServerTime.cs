using JetBrains.Annotations;

using SpanJson;
using SpanJson.Serialization;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;

/// <summary>
/// Represents the Bitget server time response.
/// </summary>
/// <example>
/// <code>
/// {"serverTime":"1695870232435"}
/// </code>
/// </example>
[PublicAPI]
[DataContract]
internal sealed record BitgetServerTime
{
	/// <summary>
	/// Current server time in milliseconds since the Unix epoch.
	/// </summary>
	[DataMember(Name = "serverTime")]
	[JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
	public DateTime ServerTime { get; set; }
}
