namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus listener that receives asset (balance) updates: senders pass typeof(IAssetListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IAssetListener;
