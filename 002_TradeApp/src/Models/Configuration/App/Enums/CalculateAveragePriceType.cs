/*
 * Ways to calculate the average price. Each Description adds the CalculateAveragePrice prefix, so
 * it differs from the member name.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum CalculateAveragePriceType
{
	[Description("CalculateAveragePriceDynamic")]
	Dynamic,

	[Description("CalculateAveragePriceFirstDeal")]
	FirstDeal,

	[Description("CalculateAveragePriceLastDeal")]
	LastDeal,

	[Description("CalculateAveragePriceAverageFixed")]
	AverageFixed,
}
