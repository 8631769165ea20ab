/*
 * Chart render styles: candle or bar.
 */
namespace TradeApp.Windows.ChartNew.Elements {
	internal enum RenderType {
		Candle,
		Bar,
	}
}
