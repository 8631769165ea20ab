/*
 * Chart button with a Shift offset, drawn on a Skia canvas when hovered.
 */
using SkiaSharp;
using TradeApp.ViewModels.Docking.Documents;
using Avalonia;

namespace TradeApp.Windows.ChartNew;

internal interface IChartButton{
	Point Shift{ get; set; }
	void DrawHovered(ChartViewModelNew chartViewModel, SKCanvas frame);
}
