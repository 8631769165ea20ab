/*
 * Which scale an indicator uses: none, price, volume, or custom.
 */
namespace TradeApp.Windows.ChartNew.Elements;

internal enum IndicatorScaleType{
	None,
	Price,
	Volume,
	Custom
}
