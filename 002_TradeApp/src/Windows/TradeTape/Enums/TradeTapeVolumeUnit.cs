/*
 * Trade tape volume unit, lots or USDT, with each Description holding a caption key.
 */
using System.ComponentModel;

namespace TradeApp.Windows.TradeTape.Enums;

internal enum TradeTapeVolumeUnit{
	[Description("LotsCaption")]
	Lots,
	[Description("USDCaption")]
	Usdt
}
