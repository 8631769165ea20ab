using System.Runtime.InteropServices;
using Braroro.Enums;

namespace TradeApp.Core.Bus.Messages.Notifications;

/// <summary>
/// Активное соединение оборвалось – явное состояние на уровне инфраструктуры, связанное с биржей.
/// </summary>
[StructLayout(LayoutKind.Auto)]
internal readonly struct ExchangeLostConnectionNotificationMessage
{
    public ExchangeLostConnectionNotificationMessage(SymbolType symbolType, ExchangeType exchangeType)
    {
        SymbolType = symbolType;
        ExchangeType = exchangeType;
    }

    /// <summary>
    /// LayoutKind.Auto lets the runtime order these fields, so this struct cannot be marshaled to
    /// native code.
    /// </summary>
    public ExchangeType ExchangeType { get; init; }

    public SymbolType SymbolType { get; init; }
}
