namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives trades: senders pass typeof(ITradeListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface ITradeListener;
