/*
 * Futures strategic order handler for the Braroro variant. It only hands the main handler and
 * ExchangeType.BybitBraroro to the Bybit futures base.
 */
using TradeApp.TradingSystem.Exchanges.Bybit.Trading;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bybit.BraroroLink;

internal sealed class BybitBraroroFutureStrategicOrderHandler : BybitFuturesStrategicOrderHandler {
	public BybitBraroroFutureStrategicOrderHandler(StrategicOrderHandler mainHandler)
		: base(mainHandler, ExchangeType.BybitBraroro) { }
}
