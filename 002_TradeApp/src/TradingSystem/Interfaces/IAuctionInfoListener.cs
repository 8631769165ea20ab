namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives auction info updates: senders pass typeof(IAuctionInfoListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IAuctionInfoListener;
