/*
 * One candlestick: start time, open, close, high and low prices, and volume, serialized as a whole
 * by KucoinSpotKlineDataFormatter instead of member attributes.
 */
using SpanJson;
using SpanJson.Resolvers;
using TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;

[JsonCustomSerializer(typeof(KucoinSpotKlineDataFormatter))]
sealed internal record class KucoinSpotKlineData
{
	/// <summary>
	/// Takes close before high and low, so callers must pass arguments in that order.
	/// </summary>
	public KucoinSpotKlineData(long startTime, decimal openPrice, decimal closePrice, decimal highPrice, decimal lowPrice, decimal volume)
	{
		Time = startTime;
		OpenPrice = openPrice;
		HighPrice = highPrice;
		LowPrice = lowPrice;
		ClosePrice = closePrice;
		Volume = volume;
	}

	public long Time { get; set; }
	public decimal OpenPrice { get; set; }
	public decimal ClosePrice { get; set; }
	public decimal HighPrice { get; set; }
	public decimal LowPrice { get; set; }
	public decimal Volume { get; set; }
}
