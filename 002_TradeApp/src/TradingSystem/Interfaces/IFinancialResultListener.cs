namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives financial results: senders pass typeof(IFinancialResultListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IFinancialResultListener;
