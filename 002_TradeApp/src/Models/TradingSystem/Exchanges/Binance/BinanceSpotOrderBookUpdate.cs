/*
 * Compares the update IDs of an order book update with a snapshot or with the previous update. It
 * decides whether the update bridges the snapshot, follows on directly, or is stale and should be
 * dropped.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance;

internal sealed class BinanceSpotOrderBookUpdate : OrderBookUpdate
{
	public long FirstUpdateId { get; set; }

	public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
	{
		// A zero snapshot ID is treated as "no snapshot yet", so any first update is accepted.
		if (lastSnapshotUpdateID == 0L)
		{
			return true;
		}
		// The update must cover the ID just after the snapshot. For snapshot 100, an update
		// spanning 95..105 passes because 101 lies inside it.
		if (FirstUpdateId <= lastSnapshotUpdateID + 1 && LastUpdateId >= lastSnapshotUpdateID + 1)
		{
			return true;
		}
		return false;
	}

	public override bool IsIncrementUpdateValid(long previousUpdateID)
	{
		return FirstUpdateId == previousUpdateID + 1;
	}

	public override bool ShouldBeDropped(long previousUpdateID)
	{
		return LastUpdateId <= previousUpdateID;
	}

	public override bool ShouldBeDroppedByDOM(long lastUpdateID)
	{
		return lastUpdateID != FirstUpdateId - 1;
	}
}
