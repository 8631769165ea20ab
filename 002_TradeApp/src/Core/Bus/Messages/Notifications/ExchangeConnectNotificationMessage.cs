using Braroro.Enums;

namespace TradeApp.Core.Bus.Messages.Notifications;

/// <summary>
/// Соединение стало активным – явное состояние на уровне инфраструктуры, связанное с биржей.
/// </summary>
internal readonly struct ExchangeConnectNotificationMessage
{
    /// <summary>
    /// Carries only the exchange, so subscribers cannot tell which symbol type connected.
    /// </summary>
    public ExchangeConnectNotificationMessage(ExchangeType exchangeType)
    {
        ExchangeType = exchangeType;
    }

    public ExchangeType ExchangeType { get; init; }
}
