namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives batches of tickers: senders pass typeof(IBatchTickersListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IBatchTickersListener;
