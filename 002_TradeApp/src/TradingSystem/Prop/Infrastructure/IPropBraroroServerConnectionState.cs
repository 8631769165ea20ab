/*
 * Reports the connection status for one server kind and endpoint, with an event for status
 * changes; the enum lists the server kinds.
 */
using System;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

internal interface IPropBraroroServerConnectionState
{
    event EventHandler? StatusChanged;

    PropBraroroServerKind ServerKind { get; }

    PropBraroroServerEndpoint Endpoint { get; }

    ConnectionStatus Status { get; }
}

internal enum PropBraroroServerKind
{
    Trading = 0,
    History = 1,
    MarketData = 2,
}
