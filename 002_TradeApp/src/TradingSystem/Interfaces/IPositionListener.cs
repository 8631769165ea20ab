namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives position updates: senders pass typeof(IPositionListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IPositionListener;
