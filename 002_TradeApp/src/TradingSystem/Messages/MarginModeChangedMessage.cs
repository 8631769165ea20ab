/*
 * Empty record that works as a signal; all instances compare equal.
 */
namespace TradeApp.TradingSystem.Messages;

internal sealed record MarginModeChangedMessage
{ }
