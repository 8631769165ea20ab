/*
 * Mirrors the connection status of the trading, history and market data servers as three booleans
 * for the window header. The constructor subscribes to each server's StatusChanged event and reads
 * the current statuses. Each event is passed through a dispatch delegate, by default a post to the
 * UI thread, and then applied to the matching property, which raises change notification only when
 * the value flips. Dispose unsubscribes, and the disposal flag is checked both when an event
 * arrives and when the dispatched work runs.
 */
using System;
using Avalonia.Threading;
using ReactiveUI;
using Braroro.Enums;
using TradeApp.TradingSystem.Prop.Infrastructure;

namespace TradeApp.ViewModels.Controls.MainWindow;

internal sealed class PropInfrastructureStatusViewModel : ViewModelBase, IDisposable
{
    private readonly PropInfrastructureConnectionState _state;
    /// <summary>
    /// Runs status updates on the chosen thread; the second constructor lets a caller replace the
    /// UI-thread post, for example to run updates inline.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private bool _isTradingServerConnected;
    private bool _isHistoryServerConnected;
    private bool _isMarketDataServerConnected;
    private bool _isDisposed;

    /// <summary>
    /// The header's status control: status changes are applied on the UI thread.
    /// </summary>
    internal PropInfrastructureStatusViewModel(PropInfrastructureConnectionState state)
        : this(state, action => Dispatcher.UIThread.Post(action))
    {
    }

    internal PropInfrastructureStatusViewModel(PropInfrastructureConnectionState state, Action<Action> dispatch)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));

        _state.TradingServer.StatusChanged += OnStatusChanged;
        _state.HistoryServer.StatusChanged += OnStatusChanged;
        _state.MarketDataServer.StatusChanged += OnStatusChanged;

        // Seeds the properties from the current statuses, since events only report changes that
        // happen after subscribing.
        RefreshStatuses();
    }

    internal bool IsTradingServerConnected
    {
        get => _isTradingServerConnected;
        private set => this.RaiseAndSetIfChanged(ref _isTradingServerConnected, value);
    }

    internal bool IsHistoryServerConnected
    {
        get => _isHistoryServerConnected;
        private set => this.RaiseAndSetIfChanged(ref _isHistoryServerConnected, value);
    }

    internal bool IsMarketDataServerConnected
    {
        get => _isMarketDataServerConnected;
        private set => this.RaiseAndSetIfChanged(ref _isMarketDataServerConnected, value);
    }

    public void Dispose()
    {
        // A second Dispose returns here, so the handlers are removed only once.
        if (_isDisposed)
            return;

        _isDisposed = true;
        _state.TradingServer.StatusChanged -= OnStatusChanged;
        _state.HistoryServer.StatusChanged -= OnStatusChanged;
        _state.MarketDataServer.StatusChanged -= OnStatusChanged;
    }

    private static bool IsConnected(ConnectionStatus status)
    {
        return status == ConnectionStatus.Connected;
    }

    private static void DispatchToUi(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// Receives events from all three servers; the sender tells them apart.
    /// </summary>
    private void OnStatusChanged(object sender, EventArgs args)
    {
        if (_isDisposed)
            return;

        _dispatch(() =>
        {
            // Status is read when the dispatched work runs, not when the event was raised, so the
            // latest status wins.
            if (sender is IPropServerConnectionState server)
                ApplyStatus(sender, server.Status);
        });
    }

    private void RefreshStatuses()
    {
        IsTradingServerConnected = IsConnected(_state.TradingServer.Status);
        IsHistoryServerConnected = IsConnected(_state.HistoryServer.Status);
        IsMarketDataServerConnected = IsConnected(_state.MarketDataServer.Status);
    }

    private void ApplyStatus(object server, ConnectionStatus status)
    {
        // Checked again because posted work can run after Dispose.
        if (_isDisposed)
            return;

        var isConnected = IsConnected(status);

        // Sender is compared by reference with the three server objects; a sender matching none of
        // them changes nothing.
        if (server == _state.TradingServer)
            IsTradingServerConnected = isConnected;
        else if (server == _state.HistoryServer)
            IsHistoryServerConnected = isConnected;
        else if (server == _state.MarketDataServer)
            IsMarketDataServerConnected = isConnected;
    }
}
