/*
 * Spot strategic order handler for the Braroro variant. It only hands the main handler and
 * ExchangeType.BybitBraroro to the Bybit spot base.
 */
using TradeApp.TradingSystem.Exchanges.Bybit.Trading;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.BraroroLink;

internal sealed class BybitBraroroSpotStrategicOrderHandler : BybitSpotStrategicOrderHandler {
	public BybitBraroroSpotStrategicOrderHandler(StrategicOrderHandler mainHandler)
		: base(mainHandler, ExchangeType.BybitBraroro) { }
}
