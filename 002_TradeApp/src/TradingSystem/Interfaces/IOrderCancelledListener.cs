namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives cancelled orders: senders pass typeof(IOrderCancelledListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IOrderCancelledListener;
