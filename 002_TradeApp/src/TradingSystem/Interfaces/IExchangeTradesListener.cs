namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives exchange trades: senders pass typeof(IExchangeTradesListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IExchangeTradesListener;
