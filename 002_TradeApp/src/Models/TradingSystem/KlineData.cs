/*
 * Candles of one interval; changing IntervalType relabels every contained candle.
 */
namespace TradeApp.Models.TradingSystem;

using Braroro.Enums;

sealed class KlineData
{
	private KlineIntervalType _IntervalType;

	public KlineIntervalType IntervalType
	{
		get => _IntervalType;

		set
		{
			// An unchanged value returns early, and candles added afterwards keep their own
			// interval.
			if (_IntervalType == value)
			{
				return;
			}

			_IntervalType = value;
			foreach (var kline in Klines)
			{
				kline.IntervalType = value;
			}
		}
	}

	public List<Kline> Klines { get; set; }

	public KlineData()
	{
		Klines = new List<Kline>();
	}
}
