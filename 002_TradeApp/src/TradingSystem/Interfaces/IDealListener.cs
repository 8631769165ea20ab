namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives deals: senders pass typeof(IDealListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IDealListener;
