using System.ComponentModel;

namespace TradeApp.Windows.DOM.Enums;

/// <summary>
///     Defines the type of DOM PopUp.
/// </summary>
internal enum MouseTradeType{
	/// <summary>
	///     limit orders
	/// </summary>
	[Description( "MouseTradeTypeLimitOrder" )]
	LimitOrders,

	/// <summary>
	///     stop orders
	/// </summary>
	[Description( "MouseTradeTypeStopOrder" )]
	StopOrders
}

/// <summary>
///     Represents the DOM command type.
/// </summary>
internal enum MouseWheelBtnCommandType{
	/// <summary>
	///     Close order.
	/// </summary>
	[Description( "MouseWheelCloseOrder" )]
	CloseOrder,

	/// <summary>
	///     Range ruler.
	/// </summary>
	[Description( "MouseWheelRangeRuler" )]
	RangeRuler,

	/// <summary>
	///     Centering.
	/// </summary>
	[Description( "MouseWheelCentering" )]
	Centering
}
