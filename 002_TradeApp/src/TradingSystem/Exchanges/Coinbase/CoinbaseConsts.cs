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
		/// <summary>
		/// TRADEAPP_COINBASE_ENDPOINT (a base URL such as http://127.0.0.1:5104) points the REST and
		/// websocket hosts below at that one server, as BinanceConsts does for Binance.
		/// </summary>
		private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_COINBASE_ENDPOINT");

		internal static readonly string DefaultBaseRESTUrl = Endpoint("https://api.coinbase.com");
		internal static readonly string SocketURL = Endpoint("wss://advanced-trade-ws.coinbase.com");

		/// <summary>Keeps the path and swaps scheme and authority for the override's (ws/wss for socket URLs).</summary>
		internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);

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
