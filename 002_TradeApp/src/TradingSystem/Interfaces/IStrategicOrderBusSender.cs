namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Marks a bus sender that handles strategic (stop-loss, take-profit, app-side) orders: listeners tell its
/// messages apart by checking the sender against this type.
/// </summary>
internal interface IStrategicOrderBusSender;
