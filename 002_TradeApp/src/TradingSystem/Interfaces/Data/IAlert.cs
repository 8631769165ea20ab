/*
 * Minimal alert contract that exposes only the symbol the alert is for.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Interfaces.Data;

internal interface IAlert{
	Symbol Symbol{ get; }
}
