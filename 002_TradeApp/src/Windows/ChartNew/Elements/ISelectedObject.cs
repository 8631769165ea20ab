/*
 * Chart object that can be selected and restyled. UseStyle and UsePrice report whether the
 * selected style and price properties apply to it.
 */
using Braroro.Enums;
using Avalonia.Media;
using TradeApp.Models;

namespace TradeApp.Windows.ChartNew.Elements;

internal interface ISelectedObject{
	public Color SelectedColor{ get; set; }
	public DashStyleModel SelectedDashStyle{ get; set; }
	public int SelectedDashThick{ get; set; }
	public bool IsSelected{get;set;}
	public decimal SelectedPrice{ get; set; }
	public bool UseStyle{ get; }
	public bool UsePrice{ get; }
	bool InInteraction { get; }
}
