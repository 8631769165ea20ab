/*
 * Alerts are added to and removed from the notifier passed in on each call. Registering or
 * removing a notifier throws NotSupportedException.
 */
using System;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;

namespace TradeApp.TradingSystem.Alerts;

internal sealed class AlertsStorage : IAlertsStorage
{
    public void AddNotifier(IAlertsNotifier notifier)
    {
        throw new NotSupportedException();
    }

    public bool RemoveNotifier(IAlertsNotifier notifier)
    {
        throw new NotSupportedException();
    }
    
    /// <summary>
    /// The call goes straight to the notifier, so this storage keeps no alerts itself.
    /// </summary>
    public void AddAlert(IAlertsNotifier notifier, IAlert alert) => notifier.AddAlert(alert);

    public bool RemoveAlert(IAlertsNotifier notifier, IAlert alert) => notifier.RemoveAlert(alert);
}
