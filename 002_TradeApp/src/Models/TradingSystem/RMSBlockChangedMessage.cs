namespace TradeApp.Models.TradingSystem;

/// <summary>
/// Bus notice to the DOM windows that an account's risk block (RMSBlockedUntil) was set or lifted,
/// so they refresh what depends on it.
/// </summary>
internal sealed record RMSBlockChangedMessage;
