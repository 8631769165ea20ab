namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives order updates: senders pass typeof(IOrderListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IOrderListener;
