/*
 * Holds alert notifiers and the alerts registered under each one, and the removal methods return a
 * bool result.
 */
using TradeApp.TradingSystem.Interfaces.Data;

namespace TradeApp.TradingSystem.Interfaces;

internal interface IAlertsStorage
{
    void AddNotifier(IAlertsNotifier notifier);
    bool RemoveNotifier(IAlertsNotifier notifier);
    void AddAlert(IAlertsNotifier notifier, IAlert alert);
    bool RemoveAlert(IAlertsNotifier notifier, IAlert alert);
}
