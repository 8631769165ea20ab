namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives price level changes: senders pass typeof(IPriceLevelListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IPriceLevelListener;
