/*
 * Holds the price, quantity, full price and creation time of one density level. All four are fixed
 * at construction.
 */
using System;

namespace TradeApp.Models.TradingSystem.VolumeDensity;

internal sealed class DensityLifetimeLevel
{
	public DensityLifetimeLevel(decimal price, decimal quantity, decimal fullPrice, DateTimeOffset createdTime)
	{
		Price       = price;
		Quantity    = quantity;
		FullPrice   = fullPrice;
		CreatedTime = createdTime;
	}

	public decimal         Price       { get; }
	public decimal         Quantity    { get; }
	public decimal         FullPrice   { get; }
	public DateTimeOffset  CreatedTime { get; }
}
