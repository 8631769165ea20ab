namespace TradeApp.Core.Interfaces;

/// <summary>
/// Marks a bus listener that receives banned-status changes: senders pass typeof(IBannedStatusListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface IBannedStatusListener;
