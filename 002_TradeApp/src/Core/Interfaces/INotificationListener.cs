namespace TradeApp.Core.Interfaces;

/// <summary>
/// Marks a bus listener that receives notifications: senders pass typeof(INotificationListener) to BusService, which
/// delivers only to listeners of that type.
/// </summary>
internal interface INotificationListener;
