/*
 * Pointer event kinds the chart handles: enter, exit, move, press, wheel and release.
 */
using Avalonia;
using Avalonia.Input;

namespace TradeApp.Windows.ChartNew {
	public enum PointerEventType {
		Enter,
		Exit,
		Move,
		Press,
		Wheel,
		Release,
	}
}
