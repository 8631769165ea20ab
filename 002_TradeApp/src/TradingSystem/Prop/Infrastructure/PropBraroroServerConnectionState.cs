/*
 * Tracks the status of one server connection, starting at Disconnected, and raises StatusChanged
 * whenever SetStatus stores a different value.
 */
using System;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

internal sealed class PropBraroroServerConnectionState : IPropBraroroServerConnectionState
{
    private readonly PropBraroroServerKind serverKind;
    private readonly PropBraroroServerEndpoint endpoint;
    private ConnectionStatus status = ConnectionStatus.Disconnected;

    internal PropBraroroServerConnectionState(PropBraroroServerKind serverKind, PropBraroroServerEndpoint endpoint)
    {
        this.serverKind = serverKind;
        this.endpoint = endpoint;
    }

    public event EventHandler? StatusChanged;

    public PropBraroroServerKind ServerKind => serverKind;

    public PropBraroroServerEndpoint Endpoint => endpoint;

    public ConnectionStatus Status
    {
        get => status;
        private set => status = value;
    }

    /// <summary>
    /// Setting the same value again raises nothing. The new status is stored before the event
    /// fires, synchronously on the caller's thread, so handlers read the new value from Status.
    /// </summary>
    internal void SetStatus(ConnectionStatus status)
    {
        if (Status == status)
            return;

        Status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
