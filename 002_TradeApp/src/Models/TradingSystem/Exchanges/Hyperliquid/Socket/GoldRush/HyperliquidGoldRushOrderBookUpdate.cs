/*
 * Holds one batch of order book diffs and the single time they share.
 */
#nullable disable
#pragma warning disable CS8618
#pragma warning disable CS8073

using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.GoldRush;

internal sealed record HyperliquidGoldRushOrderBookUpdate
{
	/// <summary>
	/// Kept as a raw long, not converted to DateTime.
	/// </summary>
	[DataMember(Name = "time")]
	public long Timestamp { get; set; }

	/// <summary>
	/// Each diff reuses the snapshot's message type.
	/// </summary>
	[DataMember(Name = "book_diffs")]
	public HyperliquidOrderBookMessage[] BookDiffs { get; set; }
}
