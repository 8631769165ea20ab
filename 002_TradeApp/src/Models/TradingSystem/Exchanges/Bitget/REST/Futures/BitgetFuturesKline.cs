/*
 * Holds one futures candle as a mutable record. SpanJson serializes it through
 * BitgetFuturesKlineFormatter rather than by property names.
 */
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Bitget.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

[JsonCustomSerializer(typeof(BitgetFuturesKlineFormatter))]
internal sealed record BitgetFuturesKline
{
	public BitgetFuturesKline(
		long startTime,
		decimal openPrice,
		decimal highPrice,
		decimal lowPrice,
		decimal closePrice,
		decimal volume,
		decimal quoteVolume)
	{
		// The startTime argument is stored as OpenTime and volume as BaseVolume; the other five
		// values keep their names.
		OpenTime = startTime;
		OpenPrice = openPrice;
		HighPrice = highPrice;
		LowPrice = lowPrice;
		ClosePrice = closePrice;
		BaseVolume = volume;
		QuoteVolume = quoteVolume;
	}

	public long OpenTime { get; set; }

	public decimal QuoteVolume { get; set; }

	public decimal ClosePrice { get; set; }

	public decimal HighPrice { get; set; }

	public decimal LowPrice { get; set; }

	public decimal OpenPrice { get; set; }

	public decimal BaseVolume { get; set; }
}
