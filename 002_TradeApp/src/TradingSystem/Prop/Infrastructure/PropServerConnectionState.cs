/*
 * Tracks one server's kind, optional endpoint and connection status, which starts as Disconnected.
 * Status changes only through SetStatus, which raises StatusChanged so that observers learn of
 * each transition.
 */
using System;
using System.Runtime.CompilerServices;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

internal sealed class PropServerConnectionState : IPropServerConnectionState
{
    private readonly PropServerKind _serverKind;
    private readonly PropServerEndpoint? _endpoint;
    private ConnectionStatus _status;

    internal PropServerConnectionState(PropServerKind serverKind, PropServerEndpoint? endpoint)
    {
        _status = ConnectionStatus.Disconnected;

        _serverKind = serverKind;
        _endpoint = endpoint;
    }

    public event EventHandler? StatusChanged;

    public PropServerKind ServerKind => _serverKind;

    public PropServerEndpoint? Endpoint => _endpoint;

    public ConnectionStatus Status
    {
        get => _status;
        private set => _status = value;
    }

    internal void SetStatus(ConnectionStatus status)
    {
        // Reporting the same status again returns early, so StatusChanged fires only on a real
        // change.
        if (Status == status)
        {
            return;
        }

        Status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
