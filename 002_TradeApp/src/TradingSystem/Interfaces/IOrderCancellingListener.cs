namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives orders being cancelled: senders pass typeof(IOrderCancellingListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IOrderCancellingListener;
