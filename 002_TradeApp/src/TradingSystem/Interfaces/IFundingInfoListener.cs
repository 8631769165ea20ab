namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives funding info updates: senders pass typeof(IFundingInfoListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IFundingInfoListener;
