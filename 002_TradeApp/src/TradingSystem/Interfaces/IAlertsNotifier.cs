using System.Net;
using TradeApp.TradingSystem.Interfaces.Data;

namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Defines a contract for sending notifications about alarms to external services.
/// </summary>
internal interface IAlertsNotifier
{
    /// <summary>
    /// Alerts are added per notifier; RemoveAlert returns false when the alert was not present.
    /// </summary>
    void AddAlert(IAlert alert);
    bool RemoveAlert(IAlert alert);
    NetworkCredential Credential { get; }
}
