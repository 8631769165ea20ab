/*
 * Gate.io futures fill record linked to its order by OrderId, where Fee is a double while PointFee
 * is a decimal.
 */
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Interfaces;

internal interface IGateIoFuturesUserTrade
{
long Id { get; set; }
string Contract { get; set; }
DateTime CreateTime { get; set; }
decimal Quantity { get; set; }
decimal Price { get; set; }
long OrderId { get; set; }
string Text { get; set; }
double Fee { get; set; }
decimal PointFee { get; set; }
GateIoTradeRole Role { get; set; }
}
