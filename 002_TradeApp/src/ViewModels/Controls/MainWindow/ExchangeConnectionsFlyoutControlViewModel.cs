/*
 * Builds the flyout's list of connection view models for one exchange type, taken from the trading
 * core's exchange storage. Only connections that pass the visibility check are included, ordered
 * by their VisualOrder setting. Activating this view model activates every child, so each
 * subscribes to its connection's status events under the same disposal scope.
 */
using Avalonia.Collections;
using ReactiveUI;
using System.Reactive.Disposables;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.MainWindow;

internal sealed class ExchangeConnectionsFlyoutControlViewModel : ViewModelBase, IActivatableViewModel
{
    private AvaloniaList<ExchangeConnectionFlyoutControlViewModel> _connections;

    private readonly IExchange _exchange;
    private readonly ViewModelActivator _activator;

    public ExchangeConnectionsFlyoutControlViewModel(ExchangeType exchangeType)
    {
        _connections = new AvaloniaList<ExchangeConnectionFlyoutControlViewModel>(10);
        _activator = new ViewModelActivator();

        _exchange = TradingCore.ExchangeStorage[exchangeType];
        Init();

        this.WhenActivated(OnWhenActivated);
    }

    public AvaloniaList<ExchangeConnectionFlyoutControlViewModel> Connections
    {
        get => _connections;
        set => _connections = value;
    }

    public ViewModelActivator Activator => _activator;

    internal void Init()
    {
        Connections.Clear();
        // With no exchange registered for the type, the list stays empty.
        if (_exchange is null)
        {
            return;
        }

        // Keyed by VisualOrder so that Values come out in ascending order; two visible connections
        // with the same VisualOrder make Add throw ArgumentException.
        SortedList<int, ExchangeConnectionFlyoutControlViewModel> sortedList = new SortedList<int, ExchangeConnectionFlyoutControlViewModel>();
        foreach (IExchangeUserConnection userConnection in _exchange.UserConnections)
        {
            if (BaseRootUserConnection.CheckConnectionVisibility(userConnection))
            {
                ExchangeConnectionFlyoutControlViewModel value = new ExchangeConnectionFlyoutControlViewModel(userConnection);
                sortedList.Add(value.Connection.Settings.VisualOrder, value);
            }
        }

        Connections.AddRange(sortedList.Values);
    }

    private void OnWhenActivated(ReactiveUI.Primitives.Disposables.MultipleDisposable disposables)
    {
        // Children added by a later Init call are not activated until the next activation.
        foreach (ExchangeConnectionFlyoutControlViewModel connection in Connections)
        {
            connection.WhenActivate(disposables);
        }
    }
}
