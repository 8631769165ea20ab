namespace TradeApp.Core.Interfaces;

/// <summary>
/// Marks an object that sends on the bus; listeners choose through IBusListener.IsSenderReceiving
/// whether they take its messages.
/// </summary>
internal interface IBusSender;
