/*
 * Reports three connection flags for the Prop exchange's trading, history and market data servers.
 * The constructor subscribes to the exchange's status event and computes the flags once right
 * away. Each event recomputes them, and Dispose unsubscribes.
 */
using Avalonia.Threading;
using ReactiveUI;
using System;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.PropBraroro;
using TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.MainWindow;

internal sealed class PropBraroroInfrastructureStatusViewModel : ViewModelBase, IDisposable
{
    private bool _disposed;

    private bool _isTradingServerConnected;
    private bool _isHistoryServerConnected;
    private bool _isMarketDataServerConnected;

    internal bool IsTradingServerConnected
    {
        get => _isTradingServerConnected;
        private set => this.RaiseAndSetIfChanged(ref _isTradingServerConnected, value, "IsTradingServerConnected");
    }

    internal bool IsHistoryServerConnected
    {
        get => _isHistoryServerConnected;
        private set => this.RaiseAndSetIfChanged(ref _isHistoryServerConnected, value, "IsHistoryServerConnected");
    }

    internal bool IsMarketDataServerConnected
    {
        get => _isMarketDataServerConnected;
        private set => this.RaiseAndSetIfChanged(ref _isMarketDataServerConnected, value, "IsMarketDataServerConnected");
    }

    internal PropBraroroInfrastructureStatusViewModel()
    {
        // The cast throws InvalidCastException if the Prop entry is of another type.
        PropBraroroExchange propBraroroExchange = (PropBraroroExchange)TradingCore.ExchangeStorage[ExchangeType.Prop];
        propBraroroExchange.OnStatusChanged += OnStatusChangedEvent;
        UpdateStatus(propBraroroExchange);
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls unsubscribe only once.
        if (!_disposed)
        {
            _disposed = true;
            TradingCore.ExchangeStorage[ExchangeType.Prop].OnStatusChanged -= OnStatusChangedEvent;
        }
    }

    /// <summary>
    /// Events from senders that are not a PropBraroroExchange are ignored.
    /// </summary>
    private void OnStatusChangedEvent(object? sender, EventArgs e)
    {
        if (sender is PropBraroroExchange exchange)
        {
            UpdateStatus(exchange);
        }
    }

    private void UpdateStatus(PropBraroroExchange exchange)
    {
        // Connected and Disconnected set all three flags alike, and only InProgress checks each
        // server separately, so trading up with history down gives true and false. Any other
        // status keeps the previous flags.
        switch (exchange.Status)
        {
            case ExchangeStatus.Connected:
                {
                    IsTradingServerConnected = true;
                    IsHistoryServerConnected = true;
                    IsMarketDataServerConnected = true;
                    break;
                }
            case ExchangeStatus.Disconnected:
                {
                    IsTradingServerConnected = false;
                    IsHistoryServerConnected = false;
                    IsMarketDataServerConnected = false;
                    break;
                }
            case ExchangeStatus.InProgress:
                {
                    // The cast throws if the market data provider is not the Prop provider type.
                    PropBraroroMarketDataProvider propBraroroMarketDataProvider = (PropBraroroMarketDataProvider)exchange.MarketDataProvider;
                    IsTradingServerConnected = exchange.UserConnections.GetStatus() == ExchangeStatus.Connected;
                    IsHistoryServerConnected = propBraroroMarketDataProvider.GetHistoryServerConnectionStatus() == ExchangeStatus.Connected;
                    IsMarketDataServerConnected = propBraroroMarketDataProvider.GetMarketDataServerConnectionStatus() == ExchangeStatus.Connected;
                    break;
                }
        }

        // The setters already raise changes on the calling thread when values change. These posted
        // raises repeat all three on the UI thread whether or not they changed, so bound views
        // refresh there.
        Dispatcher.UIThread.Post(delegate
        {
            RaisePropertyChanged("IsTradingServerConnected");
            RaisePropertyChanged("IsHistoryServerConnected");
            RaisePropertyChanged("IsMarketDataServerConnected");
        });
    }
}
