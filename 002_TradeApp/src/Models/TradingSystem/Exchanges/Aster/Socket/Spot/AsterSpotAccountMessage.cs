using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;

/// <summary>
/// Defaults to an empty array so code reading Assets sees no items, not null, when B is absent.
/// </summary>
internal sealed record AsterSpotAccountMessage : AsterSocketMessage
{
	/// <summary>
	/// List of asset balances
	/// </summary>
	[DataMember(Name = "B")]
	public AsterSpotAssetMessage[] Assets { get; set; } = [];
}

/// <summary>
/// One asset entry; Available and Locked are separate values, so the total is their sum.
/// </summary>
internal sealed record AsterSpotAssetMessage
{
	/// <summary>
	/// Token (asset) name, interned as it comes from small dictionary
	/// </summary>
	[SpanJson.JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	[DataMember(Name = "a")]
	public string Asset { get; set; } = string.Empty;

	/// <summary>
	/// Free (available) balance of the asset
	/// </summary>
	[SpanJson.JsonCustomSerializer(typeof(SpanDecimalConverter))]
	[DataMember(Name = "f")]
	public decimal Available { get; set; } = 0;

	/// <summary>
	/// Locked (reserved in orders) balance of the asset
	/// </summary>
	[DataMember(Name = "l")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Locked { get; set; } = 0;
}
