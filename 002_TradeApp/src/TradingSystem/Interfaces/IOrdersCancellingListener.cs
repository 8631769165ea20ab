namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives batches of orders being cancelled: senders pass typeof(IOrdersCancellingListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IOrdersCancellingListener;
