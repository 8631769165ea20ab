/*
 * Computes the order book center price and decides whether the view has drifted far enough to
 * recenter.
 */
using System;

namespace TradeApp.ViewModels.Docking.Documents;

internal static class DomAutoCentering
{
	internal static bool TryGetCenterPrice(long bestBid, long bestAsk, long renderScalePrice, out long price, bool allowCrossed = false)
	{
		long scalePrice = Math.Max(1, renderScalePrice);
		// A side counts only when positive and not long.MaxValue.
		bool hasBid = bestBid > 0 && bestBid != long.MaxValue;
		bool hasAsk = bestAsk > 0 && bestAsk != long.MaxValue;
		if (hasBid && hasAsk)
		{
			if (bestBid > bestAsk && !allowCrossed)
			{
				price = 0;
				return false;
			}
			// The Int128 sum avoids overflow. The midpoint is then floored to the scale: bid 100,
			// ask 107, scale 5 gives 103, then 100.
			price = (long)(((System.Int128)bestBid + bestAsk) / 2);
			price = price / scalePrice * scalePrice;
			return true;
		}
		price = hasBid ? bestBid : (hasAsk ? bestAsk : 0);
		price = price / scalePrice * scalePrice;
		return hasBid || hasAsk;
	}

	internal static bool ShouldCenter(long middlePrice, long centerPrice, long renderScalePrice, int rowHeight, decimal totalHeight, decimal distancePercent)
	{
		if (renderScalePrice <= 0 || rowHeight <= 0 || totalHeight <= decimal.Zero || distancePercent <= decimal.Zero || middlePrice == centerPrice)
			return false;
		// The row offset is floored before Abs is applied, so -2.5 rows counts as 3.
		decimal offsetRows = Math.Abs(Math.Round((middlePrice - (decimal)centerPrice) / renderScalePrice, 0, MidpointRounding.ToNegativeInfinity));
		// The threshold is distancePercent of half the height: a height of 400 at 50 percent gives
		// 100 px, which is 5 rows of 20.
		return offsetRows * rowHeight >= totalHeight * distancePercent / 200;
	}
}
