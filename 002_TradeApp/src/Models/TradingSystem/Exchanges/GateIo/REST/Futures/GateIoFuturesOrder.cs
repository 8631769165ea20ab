using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

/// <summary>
/// Futures order as the REST API returns it (/api/v4/futures/{settle}/orders): the same fields as
/// the futures.orders channel pushes.
/// </summary>
internal sealed record GateIoFuturesOrder : GateIoFuturesOrderMessage;
