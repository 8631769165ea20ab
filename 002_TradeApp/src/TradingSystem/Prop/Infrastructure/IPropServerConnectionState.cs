/*
 * Exposes the current connection status of one Prop server endpoint, with a change event, and
 * defines the three server kinds.
 */
using Braroro.Enums;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

internal interface IPropServerConnectionState
{
    event EventHandler? StatusChanged;

    PropServerKind ServerKind { get; }

    PropServerEndpoint Endpoint { get; }

    ConnectionStatus Status { get; }
}

internal enum PropServerKind
{
    Trading,
    History,
    MarketData
}
