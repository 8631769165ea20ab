namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives mark price updates: senders pass typeof(IMarkPriceListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IMarkPriceListener;
