/*
 * Shows one exchange user connection in a flyout: its title, its color from settings, and a status
 * brush and visibility flag for each market type it carries. The user command connects or
 * disconnects depending on the current status. Status events refresh the brushes and, after a 100
 * ms quiet period, update the remembered target state without issuing a connect or disconnect.
 * _futureStatus is the state shared by the command path and the event path, and the status
 * subscription lasts from WhenActivate until the activation scope is disposed.
 */
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using SkiaSharp;
using System.Timers;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Timer = System.Timers.Timer;

namespace TradeApp.ViewModels.Controls.MainWindow;

internal sealed class ExchangeConnectionFlyoutControlViewModel : ViewModelBase
{
    /// <summary>
    /// Serializes status event handlers, which may arrive on different threads; the timer callback
    /// runs outside this lock.
    /// </summary>
    private readonly Lock _locker = new();

    private bool _enabled = true;

    private SolidColorBrush? _color;

    private SolidColorBrush? _spotStatusBrush;
    private SolidColorBrush? _futuresStatusBrush;
    private SolidColorBrush? _unifiedStatusBrush;

    private bool _isUnifiedConnection;
    private bool _isSpotConnection;
    private bool _isFuturesConnection;

    /// <summary>
    /// Remembered target state, where true means the connection is wanted connected. It is seeded
    /// from IsConnected and changed only in ChangeConnection, which acts only when the new value
    /// differs.
    /// </summary>
    private bool _futureStatus;
    /// <summary>
    /// Debounce timer that each status event replaces, so only the last event within 100 ms reaches
    /// ChangeConnection.
    /// </summary>
    private Timer? _changingConnectionTimer;
    private readonly IExchangeUserConnection _connection;
    private readonly ReactiveCommand<Unit, Unit> _changeConnectionCommand;

    public ExchangeConnectionFlyoutControlViewModel(IExchangeUserConnection connection)
    {
        _connection = connection;
        _futureStatus = IsConnected(connection);
        InitBrushes();
        _changeConnectionCommand = ReactiveCommand.Create(OnChangeConnectionCommand);
    }

    public IExchangeUserConnection Connection => _connection;

    public ReactiveCommand<Unit, Unit> ChangeConnectionCommand => _changeConnectionCommand;

    public string Caption => Connection.Settings.Title;

    public bool IsEnabled
    {
        get
        {
            return _enabled;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _enabled, value, "IsEnabled");
        }
    }

    public SolidColorBrush? SpotStatusBrush
    {
        get
        {
            return _spotStatusBrush;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _spotStatusBrush, value, "SpotStatusBrush");
        }
    }

    public SolidColorBrush? FuturesStatusBrush
    {
        get
        {
            return _futuresStatusBrush;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _futuresStatusBrush, value, "FuturesStatusBrush");
        }
    }

    public SolidColorBrush? UnifiedStatusBrush
    {
        get
        {
            return _unifiedStatusBrush;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _unifiedStatusBrush, value, "UnifiedStatusBrush");
        }
    }

    public bool IsUnifiedConnection
    {
        get
        {
            return _isUnifiedConnection;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _isUnifiedConnection, value, "IsUnifiedConnection");
        }
    }

    public bool IsSpotConnection
    {
        get
        {
            return _isSpotConnection;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _isSpotConnection, value, "IsSpotConnection");
        }
    }

    public bool IsFuturesConnection
    {
        get
        {
            return _isFuturesConnection;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _isFuturesConnection, value, "IsFuturesConnection");
        }
    }

    /// <summary>
    /// Treats InProgress as connected, so a connection still starting counts as on; any status
    /// other than InProgress and Connected gives false.
    /// </summary>
    private static bool IsConnected(IExchangeUserConnection connection)
    {
        if (connection.Status != ExchangeStatus.InProgress)
        {
            return connection.Status == ExchangeStatus.Connected;
        }

        return true;
    }

    public SolidColorBrush Color
    {
        get
        {
            // Built lazily from the settings' ARGB color and cached until WhenActivate clears it.
            return _color ??= new SolidColorBrush(new Color(Connection.Settings.Color.A, Connection.Settings.Color.R, Connection.Settings.Color.G, Connection.Settings.Color.B));
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _color, value, "Color");
        }
    }

    internal void WhenActivate(ReactiveUI.Primitives.Disposables.MultipleDisposable disposables)
    {
        Connection.OnStatusChanged += OnStatusConnectionChangedEvent;

        // Dropping the cached brush and raising Color makes the next read rebuild it, which picks
        // up a color changed in settings since the last activation.
        _color = null;
        RaisePropertyChanged("Color");
        InitBrushes();

        // Detaching the handler when the activation scope is disposed pairs each subscription with
        // one removal.
        ActivationDisposables.DisposeWith(System.Reactive.Disposables.Disposable.Create(delegate
        {
            Connection.OnStatusChanged -= OnStatusConnectionChangedEvent;
        }), disposables);
    }

    private void InitBrushes()
    {
        foreach (SymbolType item in EnumsNET.Enums.GetValues<SymbolType>())
        {
            // A brush and flag are set only for market types present on the connection that also
            // have a non-null per-type connection. The brush comes from the status caption mapped
            // to a color.
            if (Connection.ContainsSymbolType(item))
            {
                IExchangeUserConnectionByType? userConnection = Connection.GetUserConnection(item);
                if (userConnection is not null)
                {
                    string sKBrushCaption = ConnectionStatusEx.GetBrushCaption(userConnection.Status);
                    SolidColorBrush brush = ColorsUtility.GetBrush(sKBrushCaption);
                    switch (item)
                    {
                        case SymbolType.Spot:
                            {
                                SpotStatusBrush = brush;
                                IsSpotConnection = true;
                                break;
                            }
                        case SymbolType.Future:
                            {
                                FuturesStatusBrush = brush;
                                IsFuturesConnection = true;
                                break;
                            }
                        case SymbolType.Unified:
                            UnifiedStatusBrush = brush;
                            IsUnifiedConnection = true;
                            break;
                    }
                }
            }
        }
    }

    private void OnChangeConnectionCommand()
    {
        // Asks to connect when the status is Disconnected and to disconnect otherwise, InProgress
        // included. For example, status Connected gives false, and with _futureStatus true
        // ChangeConnection then calls DisconnectAsync.
        ChangeConnection(Connection.Status == ExchangeStatus.Disconnected, isUser: true);
    }

    private void OnStatusConnectionChangedEvent(object? sender, StatusChangedEventArgs? e)
    {
        using Lock.Scope scope = _locker.EnterScope();
        if (sender is not IExchangeUserConnection exchangeUserConnection)
        {
            return;
        }

        // Starts from the remembered target, so statuses not handled below leave it unchanged.
        bool futureStatus = _futureStatus;
        InitBrushes();
        // Without event args the sender's current status decides; InProgress and any other status
        // keep the previous value.
        if (e is null)
        {
            switch (exchangeUserConnection.Status)
            {
                case ExchangeStatus.Connected:
                    futureStatus = true;
                    break;
                case ExchangeStatus.Disconnected:
                    futureStatus = false;
                    break;
            }
        }
        else if (e.NewStatus != ExchangeStatus.InProgress)
        {
            // With args, InProgress keeps the previous target, and any other new status sets it to
            // whether that status equals Connected.
            futureStatus = e.NewStatus == ExchangeStatus.Connected;
        }

        _changingConnectionTimer?.Stop();
        _changingConnectionTimer?.Dispose();
        // One-shot 100 ms timer (AutoReset is false below). Its handler captures this event's
        // futureStatus, so the value of a replaced timer is discarded.
        _changingConnectionTimer = new Timer(100.0);
        _changingConnectionTimer.Elapsed += delegate
        {
            _changingConnectionTimer?.Stop();
            // isUser false only records the target: the connection itself changed status, so no
            // connect or disconnect is issued.
            ChangeConnection(futureStatus, isUser: false);
        };
        _changingConnectionTimer.AutoReset = false;
        _changingConnectionTimer.Start();
    }

    private void ChangeConnection(bool value, bool isUser)
    {
        if (_futureStatus != value)
        {
            _futureStatus = value;
            if (isUser)
            {
                if (_futureStatus)
                {
                    // The returned tasks are not awaited, so the command returns before connecting
                    // or disconnecting finishes.
                    Connection.ConnectAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
                else
                {
                    Connection.DisconnectAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
            }
        }
    }
}
