namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives order book updates: senders pass typeof(IOrderBookListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IOrderBookListener;
