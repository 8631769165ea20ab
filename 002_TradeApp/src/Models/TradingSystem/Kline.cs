/*
 * One candlestick for an interval; UpdateFromTick folds each trade tick into the close, volume,
 * high and low.
 */
namespace TradeApp.Models.TradingSystem;

using Braroro.Enums;

sealed class Kline
{
	internal const int CacheSize = 53;

	public Kline()
	{
	}

	public Kline(decimal openPrice,
	             decimal closePrice,
	             long startTime,
	             decimal highPrice,
	             decimal lowPrice,
	             decimal volume,
	             KlineIntervalType intervalType)
	{
		OpenPrice = openPrice;
		ClosePrice = closePrice;
		StartTime = startTime;
		HighPrice = highPrice;
		LowPrice = lowPrice;
		Volume = volume;
		IntervalType = intervalType;
	}

	public decimal OpenPrice { get; set; }

	public decimal ClosePrice { get; set; }

	public long StartTime { get; set; }

	public decimal HighPrice { get; set; }

	public decimal LowPrice { get; set; }

	public decimal Volume { get; set; }

	public bool IsClosed { get; set; }

	public KlineIntervalType IntervalType { get; set; }

	/// <summary>
	/// Converts the tick's raw price and quantity through the symbol. Volume grows by the absolute
	/// quantity when ConversionRate is 1, otherwise by quantity times price: 2 at 100 adds 200.
	/// Open price, start time and IsClosed are left unchanged.
	/// </summary>
	internal void UpdateFromTick(Tick tick)
	{
		var closePrice = tick.Symbol.GetRealPrice(tick.Price);

		ClosePrice = closePrice;

		var quantity = tick.Symbol.GetRealQuantity(tick.Quantity);

		Volume += Math.Abs(tick.Symbol.ConversionRate == 1 ? quantity : quantity * closePrice);
		HighPrice = Math.Max(HighPrice, closePrice);
		LowPrice = Math.Min(LowPrice, closePrice);
	}
}
