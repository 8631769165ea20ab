/*
 * Maps a user fills socket message: a snapshot flag plus the fills, which default to an empty
 * array rather than null.
 */
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;

internal sealed record HyperliquidFillsMessage
{
	[DataMember(Name = "isSnapshot")]
	public bool IsSnapshot { get; set; }

	[DataMember(Name = "fills")]
	public HyperliquidUserTrade[] Fills { get; set; } = Array.Empty<HyperliquidUserTrade>();
}
