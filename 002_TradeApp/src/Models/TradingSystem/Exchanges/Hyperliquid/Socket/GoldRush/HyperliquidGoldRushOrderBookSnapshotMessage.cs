/*
 * Wraps an order book snapshot read from the top-level "Snapshot" key.
 */
#nullable disable
#pragma warning disable CS8618
#pragma warning disable CS8073

using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.GoldRush;

internal sealed record HyperliquidGoldRushOrderBookSnapshotMessage
{
	/// <summary>
	/// The key is capitalized, unlike the lowercase keys in the update body.
	/// </summary>
	[DataMember(Name = "Snapshot")]
	public HyperliquidOrderBookMessage SnapshotData { get; set; }
}
