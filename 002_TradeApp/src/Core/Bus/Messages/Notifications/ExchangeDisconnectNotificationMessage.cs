using Braroro.Enums;

namespace TradeApp.Core.Bus.Messages.Notifications;

/// <summary>
/// Соединение прервано (или еще не установлено) – явное состояние на уровне инфраструктуры, связанное с биржей.
/// </summary>
internal readonly struct ExchangeDisconnectNotificationMessage
{
    /// <summary>
    /// Also sent before any connection exists, so handlers must not assume a connect came first.
    /// </summary>
    public ExchangeDisconnectNotificationMessage(ExchangeType exchangeType)
    {
        ExchangeType = exchangeType;
    }

    public ExchangeType ExchangeType { get; init; }
}
