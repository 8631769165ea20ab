using System;
using TradeApp.TradingSystem.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;

/// <summary>
/// Обработчик для связывания между собой текущих данных OKX и обобщёнными версиями программы
/// </summary>
internal static class OKXTradeMapper
{
	/// <summary>
	/// Преобразование одной сделки биржевого формата в абстрактную сделку из обобщённой версии программы
	/// </summary>
	public static Tick? ToTick(this OKXTrade okxTrade, Symbol symbol)
	{
		// A public trade's side is its taker's, so a trade reported as buy is a Buy.
		OrderSide tradeSide = okxTrade.Side switch
		{
			Enums.OKXTradeSide.buy => OrderSide.Buy,
			_ => OrderSide.Sell,
		};

		long tradeQuantity;
		if (symbol.Type == SymbolType.Future)
			tradeQuantity = symbol.GetLongQuantity(okxTrade.Quantity * symbol.ContractValue!.Value);
		else
			tradeQuantity = symbol.GetLongQuantity(okxTrade.Quantity);

		return new Tick(symbol, symbol.GetLongPrice(okxTrade.Price),
		tradeQuantity, okxTrade.Timestamp, tradeSide);
	}

	/// <summary>
	/// Преобразование одного тикера биржевого формата в тикер из обобщённой версии программы
	/// </summary>
	public static Ticker? ToTicker(this OKXTicker okxTicker, IExchange exchange, SymbolType type)
	{
		Symbol? symbol = exchange.SymbolStorage[okxTicker.Symbol, type];
		if (symbol is null)
			return null;

		decimal lastPrice = okxTicker.LastPrice.GetValueOrDefault();
		decimal volume;
		// Futures volume is multiplied by the last price; spot volume is used as reported.
		if (symbol.Type == SymbolType.Future)
			volume = okxTicker.Volume * lastPrice;
		else
			volume = okxTicker.Volume;

		// The change is a percentage of the open price, e.g. open 100 and last 105 give 5; a zero
		// open gives 0 to avoid dividing by zero.
		return new Ticker(symbol, symbol.GetLongPrice(lastPrice), volume,
		null, okxTicker.OpenPrice == 0 ? decimal.Zero :
		(lastPrice * 100m / okxTicker.OpenPrice) - 100m, okxTicker.BestBidPrice,
		okxTicker.BestAskPrice, UpdateType.Snapshot, null);
	}

	/// <summary>
	/// Преобразование одной сделки биржевого формата в абстрактную сделку из обобщённой версии программы
	/// </summary>
	public static Trade? ToTrade(this OKXUserTrade okxTrade, IExchange exchange, SymbolType type)
	{
		Symbol? symbol = exchange.SymbolStorage[okxTrade.Symbol, type];
		if (symbol is null)
		{
			LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol,
			new object[] { exchange.Type, okxTrade }, null);
			return null;
		}

		long tradeQuantity;
		// Futures quantities are in contracts and need a non-null ContractValue on the symbol.
		if (symbol.Type == SymbolType.Future)
			tradeQuantity = symbol.GetLongQuantity(okxTrade.Quantity * symbol.ContractValue!.Value);
		else
			tradeQuantity = symbol.GetLongQuantity(okxTrade.Quantity);
		OrderSide tradeSide = okxTrade.Side switch
		{
			Enums.OKXTradeSide.buy => OrderSide.Buy,
			_ => OrderSide.Sell,
		};

		return new Trade(symbol, symbol.GetLongPrice(okxTrade.Price),
		tradeQuantity, okxTrade.Timestamp, tradeSide)
		{ Fee = Math.Abs(okxTrade.Commission) };
	}
}
