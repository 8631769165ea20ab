namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives ticks: senders pass typeof(ITickListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface ITickListener;
