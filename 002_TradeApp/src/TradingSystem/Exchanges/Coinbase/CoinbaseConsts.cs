using System;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Coinbase
{
	/// <summary>
	/// String names are used to build subscription requests; the byte spans match channel names in
	/// incoming UTF-8 messages.
	/// </summary>
	internal static class CoinbaseConsts
	{
		internal static string TickersChannel { get; } = "ticker_batch";
		internal static string TradesChannel { get; } = "market_trades";
		internal static string OrderbookChannel { get; } = "level2";

		internal static ReadOnlySpan<byte> TickerChannelBytes => "ticker_batch"u8;
		internal static ReadOnlySpan<byte> TradesChannelBytes => "market_trades"u8;
		/// <summary>
		/// Order book updates arrive on a different channel name than the one subscribed to.
		/// </summary>
		internal static ReadOnlySpan<byte> OrderbookUpdateChannelBytes => "l2_data"u8;

		/// <summary>
		/// Returns an empty string for any subscription type without a channel here.
		/// </summary>
		internal static string GetSubscriptionChannel(SubscriptionType type)
		{
			return type == SubscriptionType.Tickers ? TickersChannel ?? ""
				: type == SubscriptionType.Trades ? TradesChannel ?? ""
				: type == SubscriptionType.OrderBook ? OrderbookChannel ?? ""
				: string.Empty;
		}
	}
}
