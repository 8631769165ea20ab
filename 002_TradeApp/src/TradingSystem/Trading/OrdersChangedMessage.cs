namespace TradeApp.TradingSystem.Trading;

/// <summary>
/// Tells order listeners that the strategic orders (stop-loss, take-profit, app-side) changed, so they
/// read them again; it carries no orders itself.
/// </summary>
internal sealed record OrdersChangedMessage;
