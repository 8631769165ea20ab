/*
 * Binds the settings panel of one exchange user connection: it exposes the connection's settings
 * and credential, and the options shared by every connection of the same exchange type, looked up
 * in TradingCore.ExchangeStorage by Connection.Type. Each credential setter trims invisible
 * characters, skips values that have not changed, resets the state derived from the old value and
 * disconnects a live connection. WhenActivated and HandleDeactivation must be called in pairs: the
 * first subscribes to connection, history and market data events, and the second removes those
 * subscriptions. Status events are debounced through a one-shot 100 ms timer before IsConnected
 * and StatusBrush change. ConnectPublicWalletAsync runs a browser-based wallet authorization that
 * waits for the external API server to complete a session. A second call while it runs cancels it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Timers;
using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Localization;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Timer = System.Timers.Timer;

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class UserConnectionViewModel : ViewModelBase
{
    /// <summary>
    /// Serializes Connection_OnStatusChanged, so that reading _isConnected and replacing
    /// _statusTimer cannot interleave when status events arrive on different threads.
    /// </summary>
    private readonly Lock _statusSynchro = new();
    /// <summary>
    /// State shown by the connect toggle. It changes only through SetIsConnected, either from the
    /// user (which also connects or disconnects) or from status events (which only reflect the
    /// status).
    /// </summary>
    private bool _isConnected;
    private string _history = string.Empty;
    private SolidColorBrush _statusBrush;
    /// <summary>
    /// One-shot timer that is recreated on every status event. Only the last event within 100 ms
    /// reaches UpadteExchangeUserConnectionState.
    /// </summary>
    private Timer? _statusTimer;
    private bool _isPublicWalletConnecting;
    /// <summary>
    /// Non-null only while a wallet authorization is running. A second run of
    /// ConnectPublicWalletCommand cancels through it.
    /// </summary>
    private CancellationTokenSource? _connectWalletSessionCts;
    private bool _isWalletConectionFailed;
    private bool _isPublicWalletConnected;
    private readonly IExchangeUserConnection _connection;

    /// <summary>
    /// The backing field is set directly, so nothing connects here. InProgress counts as connected,
    /// so a connection that is still starting shows the toggle on.
    /// </summary>
    public UserConnectionViewModel(IExchangeUserConnection connection)
    {
        // The command wraps an async void method, so it completes at the method's first await, not
        // when the authorization finishes. The method handles its own errors.
        ConnectPublicWalletCommand = ReactiveCommand.Create(ConnectPublicWalletAsync);
        _connection = connection;
        ColorBrush = new(Connection.Settings.Color);
        ExchangeStatus status = connection.Status;
        _isConnected = status is ExchangeStatus.Connected or ExchangeStatus.InProgress;
        IsPublicWalletConnected = !string.IsNullOrEmpty(Connection.Settings.Credential.PublicWallet) && Connection.Settings.ConnectionType == UserConnectionType.Wallet;
        // Starts as the connection's history joined by newlines. After WhenActivated,
        // History_OnCollectionChanged keeps it current.
        History = string.Join(Environment.NewLine, Connection.History);
        ClearSelectedProxy = ReactiveCommand.Create(() => { Proxy = null; });
    }
    internal ReactiveCommand<Unit, Unit> ConnectPublicWalletCommand { get; private set; }
    /// <summary>
    /// One static proxy list from the configuration, shared by every instance.
    /// </summary>
    public static AvaloniaList<ExchangeProxy> Proxies => ProgramCore.ConfigManager.Proxies;
    public bool IsLoading { get; set; }
    public IExchangeUserConnection Connection => _connection;
    public SvgImage Icon => TradingCore.ExchangeStorage[Connection.Type].Icon;
    public SolidColorBrush StatusBrush
    {
        get => _statusBrush;
        set => this.RaiseAndSetIfChanged(ref _statusBrush!, value);
    }
    public string Name
    {
        get => Connection.Settings.Title;
        set
        {
            if (Connection.Settings.Title.Equals(value))
                return;
            Connection.Settings.Title = value;
            RaisePropertyChanged(nameof(Name));
        }
    }
    /// <summary>
    /// This and most of the properties below read the exchange entry rather than the connection, so
    /// changing them also changes every other connection of the same exchange type.
    /// </summary>
    public bool CanSeparateSF => TradingCore.ExchangeStorage[Connection.Type].CanSeparateSFConnection;
    /// <summary>
    /// Also raises both Enabled properties, because each of them depends on both flags.
    /// </summary>
    public bool IsConnectSpot
    {
        get => TradingCore.ExchangeStorage[Connection.Type].IsConnectSpot;
        set
        {
            if (TradingCore.ExchangeStorage[Connection.Type].IsConnectSpot.Equals(value))
                return;
            TradingCore.ExchangeStorage[Connection.Type].IsConnectSpot = value;
            RaisePropertyChanged(nameof(IsConnectSpot));
            RaisePropertyChanged(nameof(IsConnectSpotEnabled));
            RaisePropertyChanged(nameof(IsConnectFuturesEnabled));
        }
    }
    public bool IsConnectFutures
    {
        get => TradingCore.ExchangeStorage[Connection.Type].IsConnectFutures;
        set
        {
            if (TradingCore.ExchangeStorage[Connection.Type].IsConnectFutures.Equals(value))
                return;
            TradingCore.ExchangeStorage[Connection.Type].IsConnectFutures = value;
            RaisePropertyChanged(nameof(IsConnectFutures));
            RaisePropertyChanged(nameof(IsConnectSpotEnabled));
            RaisePropertyChanged(nameof(IsConnectFuturesEnabled));
        }
    }
    /// <summary>
    /// Example: spot is on and futures is off, so !true || false gives false and the spot box is
    /// disabled. With both on, both boxes stay enabled, so at least one market always stays
    /// checked.
    /// </summary>
    public bool IsConnectSpotEnabled => !IsConnectSpot || IsConnectFutures;
    public bool IsConnectFuturesEnabled => !IsConnectFutures || IsConnectSpot;

    /// <summary>
    /// After the flag changes, the exchange's UserConnections collection is told through OnModify
    /// that this connection was modified.
    /// </summary>
    public bool Autoconnection
    {
        get => Connection.Settings.AutoConnect;
        set
        {
            if (Connection.Settings.AutoConnect.Equals(value))
                return;
            Connection.Settings.AutoConnect = value;

            TradingCore.ExchangeStorage[Connection.Type].UserConnections.OnModify(Connection);
            RaisePropertyChanged(nameof(Autoconnection));
        }
    }

    /// <summary>
    /// A change in either direction clears IsFavorite on every other connection of the exchange.
    /// The connection becomes the exchange default only if it is connected at that moment.
    /// </summary>
    public bool IsFavorite
    {
        get => Connection.Settings.IsFavorite;
        set
        {
            if (Connection.Settings.IsFavorite.Equals(value))
                return;
            Connection.Settings.IsFavorite = value;

            IExchange exchange = TradingCore.ExchangeStorage[Connection.Type];
            foreach (IExchangeUserConnection userConnection in exchange.UserConnections)
            {
                if (!ReferenceEquals(userConnection, Connection))
                    userConnection.Settings.IsFavorite = false;
            }

            if (Connection.Status == ExchangeStatus.Connected)
                exchange.DefaultExchangeUserConnection = Connection;
            RaisePropertyChanged(nameof(IsFavorite));
        }
    }
    /// <summary>
    /// True only when the exchange has two or more user connections.
    /// </summary>
    public bool IsFavoriteVisible => TradingCore.ExchangeStorage[Connection.Type].UserConnections.Skip(1).Any();
    public bool IsSupportedConnectionTypes => TradingCore.ExchangeStorage[Connection.Type].IsSupportedConnectionTypes;
    public List<UserConnectionType>? SupportedConnectionTypes => TradingCore.ExchangeStorage[Connection.Type].SupportedConnectionTypes;
    /// <summary>
    /// False when SupportedConnectionTypes is null, because a null Count is never equal to 1.
    /// </summary>
    public bool IsSingleConnectionType => SupportedConnectionTypes?.Count == 1;
    /// <summary>
    /// Ignored while IsLoading is set. The new type is stored first, so the later calls, including
    /// CreateUserConnections, see it.
    /// </summary>
    public UserConnectionType ConnectionType
    {
        get => Connection.Settings.ConnectionType;
        set
        {
            if (value == Connection.Settings.ConnectionType || IsLoading)
                return;
            Connection.Settings.ConnectionType = value;
            // A new connection type invalidates the keys and wallet. The secret and wallet go
            // through their setters, which also reset validation and disconnect; the key's setter
            // refuses an empty key, so it is cleared on the credential.
            Connection.Settings.Credential.APIKey = string.Empty;
            APISecret = string.Empty;
            PublicWallet = string.Empty;
            // Recomputed after the wallet has just been cleared, so the wallet button returns to
            // its new-connect state.
            IsPublicWalletConnected = !string.IsNullOrEmpty(Connection.Settings.Credential.PublicWallet) &&
                                      Connection.Settings.ConnectionType == UserConnectionType.Wallet;
            if (Connection.Status == ExchangeStatus.Connected)
                Connection.DisconnectAsync().ConfigureAwait(false);
            Connection.CreateUserConnections(null, true);

            // All of these derive from the type or from the cleared credential, so each is raised
            // after every change has been applied.
            RaisePropertyChanged(nameof(APIKey));
            RaisePropertyChanged(nameof(ConnectionType));
            RaisePropertyChanged(nameof(IsWalletConnection));
            RaisePropertyChanged(nameof(AllowApiPublicWallet));
            RaisePropertyChanged(nameof(IsAllowConnection));
            RaisePropertyChanged(nameof(IsRefferalPanelVisible));
            RaisePropertyChanged(nameof(IsPublicWalletConnected));
            RaisePropertyChanged(nameof(IsNetworkVisible));
            RaisePropertyChanged(nameof(SelectedNetwork));
        }
    }
    public HashSet<NetworkType> AvailableNetworks => TradingCore.ExchangeStorage[Connection.Type].AvailableNetworks;
    /// <summary>
    /// Shown only for wallet connections on exchanges that offer more than one network.
    /// </summary>
    public bool IsNetworkVisible => ConnectionType == UserConnectionType.Wallet && AvailableNetworks.Count > 1;
    /// <summary>
    /// Follows the same reset sequence as ConnectionType: a network change clears the key, secret
    /// and wallet, disconnects a connected connection and recreates the user connections.
    /// </summary>
    public NetworkType SelectedNetwork
    {
        get => Connection.Settings.Network;
        set
        {
            if (value == Connection.Settings.Network || IsLoading)
                return;
            Connection.Settings.Network = value;
            Connection.Settings.Credential.APIKey = string.Empty;
            APISecret = string.Empty;
            PublicWallet = string.Empty;
            IsPublicWalletConnected = !string.IsNullOrEmpty(Connection.Settings.Credential.PublicWallet) &&
                                      Connection.Settings.ConnectionType == UserConnectionType.Wallet;
            if (Connection.Status == ExchangeStatus.Connected)
                Connection.DisconnectAsync().ConfigureAwait(false);
            Connection.CreateUserConnections(null, true);
            RaisePropertyChanged(nameof(APIKey));
            RaisePropertyChanged(nameof(SelectedNetwork));
            RaisePropertyChanged(nameof(IsAllowConnection));
            RaisePropertyChanged(nameof(IsPublicWalletConnected));
        }
    }
    /// <summary>
    /// Visible for non-wallet connections on exchanges flagged IsOnlyForReferral, until the
    /// settings are validated.
    /// </summary>
    public bool IsRefferalPanelVisible => !IsWalletConnection && TradingCore.ExchangeStorage[Connection.Settings.Type].IsOnlyForReferral && !Connection.Settings.IsValidated;

    public bool IsWalletConnection => Connection.Settings.ConnectionType == UserConnectionType.Wallet;
    [RequiredLocalized(ErrorMessage = "APIKeyRequired")]
    public string APIKey
    {
        get => Connection.Settings.Credential.APIKey;
        set
        {
            // A null value counts as empty, so it is rejected below rather than stored.
            value ??= string.Empty;
            value = StringUtility.TrimInvisible(value);
            if (Connection.Settings.Credential.APIKey.Equals(value, StringComparison.Ordinal))
                return;
            // An empty or duplicate key throws DataValidationException, which the binding shows as
            // a validation error, and the value is not stored (a new connection type or network
            // clears the key on the credential itself).
            if (string.IsNullOrEmpty(value))
                throw new DataValidationException(ProgramCore.Localizer["APIKeyRequired"]);
            // Scans every stored connection of every exchange. This connection cannot match,
            // because its key already differs from value, as checked above.
            foreach (IExchangeUserConnection connection in TradingCore.ExchangeUserConnectionStorage)
            {
                if (connection.Settings.Credential.APIKey.Equals(value, StringComparison.Ordinal))
                    throw new DataValidationException(ProgramCore.Localizer["APIKeyDuplicatesHint"]);
            }

            Connection.Settings.Credential.APIKey = value;
            // Validation, referral status, permissions and key ownership are reset to unknown or
            // false, so results obtained for the old key do not carry over to the new one.
            Connection.Settings.IsValidated = false;
            Connection.Settings.IsReferralUser = UserReferralStatus.Unknown;
            Connection.Account.Permissions = TradingPermissionType.Unknown;
            Connection.Settings.IsKeyBelongsToAuthUser = KeyBelongsToAuthUserEnum.Unknown;
            // Only a Connected connection is disconnected. The call is not awaited, so the setter
            // returns before the disconnect finishes. A connection that is InProgress is left
            // alone.
            if (Connection.Status == ExchangeStatus.Connected)
                Connection.DisconnectAsync().ConfigureAwait(false);
            RaisePropertyChanged(nameof(APIKey));
            RaisePropertyChanged(nameof(IsAllowConnection));
        }
    }
    /// <summary>
    /// Unlike APIKey, an empty value is accepted, which lets ConnectionType and SelectedNetwork
    /// clear the secret through this setter.
    /// </summary>
    [RequiredLocalized(ErrorMessage = "APISecretRequired")]
    public string APISecret
    {
        get => Connection.Settings.Credential.APISecret;
        set
        {
            if (value is null)
                value = string.Empty;
            value = StringUtility.TrimInvisible(value);
            if (Connection.Settings.Credential.APISecret.Equals(value, StringComparison.Ordinal))
                return;
            Connection.Settings.Credential.APISecret = value;
            Connection.Settings.IsValidated = false;
            Connection.Settings.IsReferralUser = UserReferralStatus.Unknown;
            Connection.Account.Permissions = TradingPermissionType.Unknown;
            Connection.Settings.IsKeyBelongsToAuthUser = KeyBelongsToAuthUserEnum.Unknown;
            if (Connection.Status == ExchangeStatus.Connected)
                Connection.DisconnectAsync().ConfigureAwait(false);
            RaisePropertyChanged(nameof(APISecret));
            RaisePropertyChanged(nameof(IsAllowConnection));
        }
    }
    /// <summary>
    /// Shown only for API-key connections whose credential also asks for a public wallet.
    /// </summary>
    public bool AllowApiPublicWallet => Connection.Settings.ConnectionType == UserConnectionType.ApiKey && Connection.Settings.Credential.PublicWalletRequired;
    /// <summary>
    /// Resets only the referral status. Validation and permissions tied to the key stay as they
    /// are.
    /// </summary>
    [RequiredLocalized(ErrorMessage = "PublicWalletRequired")]
    public string PublicWallet
    {
        get => Connection.Settings.Credential.PublicWallet;
        set
        {
            value ??= string.Empty;
            value = StringUtility.TrimInvisible(value);
            if (Connection.Settings.Credential.PublicWallet.Equals(value, StringComparison.Ordinal))
                return;
            Connection.Settings.Credential.PublicWallet = value;
            Connection.Settings.IsReferralUser = UserReferralStatus.Unknown;
            if (Connection.Status == ExchangeStatus.Connected)
                Connection.DisconnectAsync().ConfigureAwait(false);
            RaisePropertyChanged(nameof(PublicWallet));
            RaisePropertyChanged(nameof(IsAllowConnection));
        }
    }
    /// <summary>
    /// Set by ConnectPublicWalletAsync when the exchange refuses to approve the agent.
    /// </summary>
    internal bool IsWalletConectionFailed
    {
        get => _isWalletConectionFailed;
        set => this.RaiseAndSetIfChanged(ref _isWalletConectionFailed, value);
    }
    public bool AllowPassPhrase => Connection.Settings.Credential.PassPhraseRequired;
    public bool EnablePassPhraseHint => !string.IsNullOrWhiteSpace(Connection.Settings.PassPhraseHint);
    public string PassPhraseHint => Connection.Settings.PassPhraseHint;
    [RequiredLocalized(ErrorMessage = "PassPhraseRequired")]
    public string PassPhrase
    {
        get => Connection.Settings.Credential.PassPhrase;
        set
        {
            value ??= string.Empty;
            value = StringUtility.TrimInvisible(value);
            if (Connection.Settings.Credential.PassPhrase.Equals(value, StringComparison.Ordinal))
                return;
            Connection.Settings.Credential.PassPhrase = value;
            if (Connection.Status == ExchangeStatus.Connected)
                Connection.DisconnectAsync().ConfigureAwait(false);

            RaisePropertyChanged(nameof(PassPhrase));
            RaisePropertyChanged(nameof(IsAllowConnection));
        }
    }
    public bool IsBrowserUserTokenRequired => Connection.Settings.Credential.IsBrowserUserTokenRequired;
    /// <summary>
    /// A non-blank token clears the exchange proxy. IsProxyEnabled is raised because it depends on
    /// the tokens of all the exchange's connections.
    /// </summary>
    public string BrowserUserToken
    {
        get => Connection.Settings.Credential.BrowserUserToken;
        set
        {
            value ??= string.Empty;
            value = StringUtility.TrimInvisible(value);
            if (Connection.Settings.Credential.BrowserUserToken.Equals(value, StringComparison.Ordinal))
                return;
            Connection.Settings.Credential.BrowserUserToken = value;
            if (!string.IsNullOrWhiteSpace(value))
                Proxy = null;
            if (Connection.Status == ExchangeStatus.Connected)
                Connection.DisconnectAsync().ConfigureAwait(false);

            RaisePropertyChanged(nameof(BrowserUserToken));
            RaisePropertyChanged(nameof(IsAllowConnection));
            RaisePropertyChanged(nameof(IsProxyEnabled));
        }
    }
    public bool AllowMarginModeChange => Connection.Settings.AllowMarginModeChange;

    public ExchangeType ExchangeType => Connection.Type;
    public bool IsBraroroConnection => Connection.IsBraroro;
    public ReactiveCommand<Unit, Unit> ClearSelectedProxy { get; }
    /// <summary>
    /// Shared by the exchange. When its current proxy is null, the value is always assigned and the
    /// notifications are always raised, even if value is also null.
    /// </summary>
    public ExchangeProxy Proxy
    {
        get => TradingCore.ExchangeStorage[Connection.Type].Proxy;
        set
        {
            IExchange exchange = TradingCore.ExchangeStorage[Connection.Type];
            if (exchange.Proxy is not null && exchange.Proxy.Equals(value))
                return;
            exchange.Proxy = value;
            RaisePropertyChanged(nameof(Proxy));
            RaisePropertyChanged(nameof(ProxyType));
        }
    }
    /// <summary>
    /// Example: with a proxy selected, switching to a type other than All only stores the type.
    /// With no proxy selected, any switch reconnects market data. The condition reads ProxyType
    /// after the assignment, so it sees the new value.
    /// </summary>
    public ProxyType ProxyType
    {
        get => TradingCore.ExchangeStorage[Connection.Type].ProxyType;
        set
        {
            if (value == ProxyType)
                return;
            IExchange exchange = TradingCore.ExchangeStorage[Connection.Type];
            exchange.ProxyType = value;
            if (Proxy is null || (Proxy is not null && ProxyType == ProxyType.All))
                exchange.ReconnectMarketDataAsync().ConfigureAwait(false);
            RaisePropertyChanged(nameof(ProxyType));
        }
    }
    /// <summary>
    /// False when no proxies are configured, or when any connection of this exchange holds a
    /// browser token.
    /// </summary>
    public bool IsProxyEnabled
    {
        get
        {
            if (ProgramCore.ConfigManager.Proxies.Count > 0)
            {
                return TradingCore.ExchangeStorage[Connection.Type].UserConnections
                    .All(x => string.IsNullOrWhiteSpace(x.Settings.Credential.BrowserUserToken));
            }
            return false;
        }
    }
    public MarginMode MarginMode
    {
        get => Connection.Settings.MarginMode;
        set
        {
            if (value == Connection.Settings.MarginMode)
                return;
            Connection.Settings.MarginMode = value;
            RaisePropertyChanged(nameof(MarginMode));
        }
    }
    /// <summary>
    /// Ignored unless IsAllowConnection holds. OnModify is raised only for a connection whose
    /// WasConnected is false.
    /// </summary>
    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            if (!IsAllowConnection)
                return;

            SetIsConnected(value, connect: true);
            IExchangeUserConnection connection = Connection;
            if (!connection.WasConnected)
                TradingCore.ExchangeStorage[connection.Type].UserConnections.OnModify(connection);
        }
    }

    /// <summary>
    /// API-key connections need a credential that is not empty. Every other connection type needs a
    /// non-blank public wallet.
    /// </summary>
    public bool IsAllowConnection
    {
        get
        {
            if (ConnectionType == UserConnectionType.ApiKey)
                return !Connection.Settings.Credential.IsEmpty;
            return !string.IsNullOrWhiteSpace(PublicWallet);
        }
    }
    public bool IsInProgress => Connection.Status == ExchangeStatus.InProgress;
    /// <summary>
    /// The brush is rebuilt from the color, so the two are raised together.
    /// </summary>
    public Color Color
    {
        get => Connection.Settings.Color;
        set
        {
            if (Connection.Settings.Color.Equals(value))
                return;
            Connection.Settings.Color = value;
            ColorBrush = new(value);
            RaisePropertyChanged(nameof(Color));
            RaisePropertyChanged(nameof(ColorBrush));
        }
    }
    public SolidColorBrush ColorBrush { get; set; }
    public bool IsPublicWalletConnecting
    {
        get => _isPublicWalletConnecting;
        set
        {
            this.RaiseAndSetIfChanged(ref _isPublicWalletConnecting, value);
            RaisePropertyChanged(nameof(IsPublicWalletNewConnect));
        }
    }
    /// <summary>
    /// True only when the wallet is neither connected nor connecting. Both setters raise it.
    /// </summary>
    internal bool IsPublicWalletNewConnect => !IsPublicWalletConnected && !IsPublicWalletConnecting;
    internal bool IsPublicWalletConnected
    {
        get => _isPublicWalletConnected;
        set
        {
            this.RaiseAndSetIfChanged(ref _isPublicWalletConnected, value);
            RaisePropertyChanged(nameof(IsPublicWalletNewConnect));
        }
    }
    internal bool HasServerTypes => TradingCore.ExchangeStorage[Connection.Type].MarketDataProvider.HasServerTypes;
    /// <summary>
    /// Changing the server type reconnects the exchange's market data without waiting for it to
    /// finish.
    /// </summary>
    internal ServerType ServerType
    {
        get => TradingCore.ExchangeStorage[Connection.Type].ServerType;
        set
        {
            IExchange exchange = TradingCore.ExchangeStorage[Connection.Type];
            if (value == exchange.ServerType)
                return;
            exchange.ServerType = value;
            exchange.ReconnectMarketDataAsync().ConfigureAwait(false);
            RaisePropertyChanged(nameof(ServerType));
        }
    }
    public string History
    {
        get => _history;
        set => this.RaiseAndSetIfChanged(ref _history, value);
    }
    /// <summary>
    /// Calling the status handler with null event args syncs the toggle and brush with the current
    /// status. Each call adds its own subscriptions, so a call without a matching
    /// HandleDeactivation leaves handlers attached, and those handlers keep this view model
    /// referenced.
    /// </summary>
    internal void WhenActivated()
    {
        Connection.OnStatusChanged += Connection_OnStatusChanged;
        TradingCore.ExchangeStorage[Connection.Type].MarketDataProvider.OnProxyChanged += OnMarketProxyChanged;
        TradingCore.ExchangeStorage[Connection.Type].MarketDataProvider.OnStatusChanged += OnMarketStatusChanged;
        Connection.History.CollectionChanged += History_OnCollectionChanged;
        Connection_OnStatusChanged(Connection, null);
        RaisePropertyChanged(nameof(IsProxyEnabled));
    }
    internal void HandleDeactivation()
    {
        // Disposing stops a pending debounced update.
        _statusTimer?.Dispose();
        Connection.OnStatusChanged -= Connection_OnStatusChanged;
        TradingCore.ExchangeStorage[Connection.Type].MarketDataProvider.OnProxyChanged -= OnMarketProxyChanged;
        TradingCore.ExchangeStorage[Connection.Type].MarketDataProvider.OnStatusChanged -= OnMarketStatusChanged;
        Connection.History.CollectionChanged -= History_OnCollectionChanged;
    }
    /// <summary>
    /// Rebuilds the whole text from a snapshot of the collection on every change.
    /// </summary>
    private void History_OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs es)
    {
        string[] items = Connection.History.ToArray();
        History = string.Join(Environment.NewLine, items);
    }
    /// <summary>
    /// With null args, only Connected or Disconnected changes the state. With args, InProgress
    /// keeps the previous state and any other status means connected only when it is Connected.
    /// Example: Connected, then InProgress, then Disconnected gives true, true, false.
    /// </summary>
    private void Connection_OnStatusChanged(object? sender, StatusChangedEventArgs? e)
    {
        using Lock.Scope scope = _statusSynchro.EnterScope();
        if (sender is not IExchangeUserConnection connection)
            return;
        bool isConnected = _isConnected;
        if (e is null)
        {
            switch (connection.Status)
            {
                case ExchangeStatus.Connected:
                    isConnected = true;
                    break;
                case ExchangeStatus.Disconnected:
                    isConnected = false;
                    break;
            }
        }
        else if (e.NewStatus != ExchangeStatus.InProgress)
            isConnected = e.NewStatus == ExchangeStatus.Connected;
        if (_statusTimer is not null)
        {
            _statusTimer.Stop();
            _statusTimer.Dispose();
        }
        // Elapsed runs on a thread-pool thread. The lambda captures this event's connection and
        // computed state, so a timer replaced within 100 ms never applies its value.
        _statusTimer = new Timer(100);
        _statusTimer.Elapsed += (_, _) => UpadteExchangeUserConnectionState(connection, isConnected);
        _statusTimer.AutoReset = false;
        _statusTimer.Start();
    }
    /// <summary>
    /// Passes connect as false, so mirroring a status never starts a connect or a disconnect. The
    /// brush is taken from the status at the moment the timer fires.
    /// </summary>
    private void UpadteExchangeUserConnectionState(IExchangeUserConnection connection, bool isConnected)
    {
        _statusTimer?.Stop();
        SetIsConnected(isConnected, connect: false);
        StatusBrush = ColorsUtility.GetBrush(connection.Status.GetBrushCaption());
    }
    /// <summary>
    /// Returns early when nothing changed, so the same value never triggers a second connect or
    /// disconnect. Only the IsConnected setter passes connect as true.
    /// </summary>
    private void SetIsConnected(bool isConnected, bool connect)
    {
        if (_isConnected == isConnected)
            return;
        _isConnected = isConnected;
        if (connect)
        {
            if (_isConnected)
                Connection.ConnectAsync().ConfigureAwait(false);
            else
                Connection.DisconnectAsync().ConfigureAwait(false);
        }
        RaisePropertyChanged(nameof(IsConnected));
    }
    /// <summary>
    /// The connection may only be allowed once market data status changes, so that check is
    /// re-evaluated here.
    /// </summary>
    private void OnMarketStatusChanged(object? sender, ConnectionStatus e) => RaisePropertyChanged(nameof(IsAllowConnection));
    /// <summary>
    /// Works as a toggle: while an authorization runs, a call only requests cancellation of it and
    /// returns.
    /// </summary>
    private async void ConnectPublicWalletAsync()
    {
        if (IsPublicWalletConnecting)
        {
            //CHECK CONNECT IS PROGRESS. IF yes CANCEL
            if (_connectWalletSessionCts is not null)
            {
                try
                {
                    await _connectWalletSessionCts.CancelAsync().ConfigureAwait(true);
                }
                catch (Exception e)
                {
                    ProgramCore.LogManager.Logging(AppNotification.PublicWalletAuthException, e);
                }
            }
            return;
        }

#pragma warning disable S2930
        // Kept in a local so the outer finally disposes this run's source, even after the field
        // has been cleared or replaced.
        CancellationTokenSource connectWalletSessionCts = new();
#pragma warning restore S2930
        try
        {
            _connectWalletSessionCts = connectWalletSessionCts;
            CancellationToken cancellationToken = connectWalletSessionCts.Token;
            string? publicWalletAuthSessionId = null;
            // The flags are reset before any await, so the UI shows the connecting state from the
            // start.
            IsWalletConectionFailed = false;
            IsPublicWalletConnected = false;
            IsPublicWalletConnecting = true;
            try
            {
                IExchange exchange = TradingCore.ExchangeStorage[Connection.Type];
                IWalletAuthService? authService = exchange.GetWalletAuthService(Connection.Settings.Network);
                // When the exchange has no auth service for the network, the method returns early.
                // The inner finally still clears IsPublicWalletConnecting, and no session exists
                // to cancel.
                if (authService is null)
                    return;
                //DISCONNECT CONNECTION BEFORE WALLET AUTH, ONLY FOR ASTER
                if (Connection.Type == ExchangeType.Aster && Connection.Status is not ExchangeStatus.Disconnected)
                    await Connection.DisconnectAsync().ConfigureAwait(true);
                else if (Connection.Status == ExchangeStatus.Connected)
                    Connection.DisconnectAsync().ConfigureAwait(false);
                string? agentWalletPrivateKey;
                // Cancellation is checked before the server session is created, so a cancel that
                // arrives during the awaited disconnect stops the run here.
                cancellationToken.ThrowIfCancellationRequested();
                // Continuations run asynchronously, so the server thread that completes the task
                // does not run the rest of this method inline. The registration cancels the task
                // when the user cancels, and it is removed at the end of the scope.
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                using var _ = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
                // Registers the session on the external API server together with tcs. The string
                // that tcs is completed with becomes agentWalletPrivateKey.
                publicWalletAuthSessionId = ProgramCore.ExternalAPIServer.CreatePublicWalletAuthSession(authService, tcs);
                //TRY OPEN BROWSER AND CONNECT
                string? serverAddress = TradingCore.SymbolsManager.ServerAddresses.FirstOrDefault();
                // When no server address exists, the null interpolates as empty, so the URL starts
                // at /connect_wallet.html. The state parameter carries the session id.
                string url = $"{serverAddress}/connect_wallet.html?" +
                             $"port={ExternalApiServer.Port}" +
                             $"&network={Connection.Settings.Network}" +
                             $"&state={publicWalletAuthSessionId}" +
                             $"&lang={TradeApp.Core.ProgramCore.Localizer.LKLanguage}";

                // Shell execution lets the system's default handler open the URL.
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
                using CancellationTokenSource timeoutCts = new(TimeSpan.FromMinutes(2));
                using CancellationTokenSource linked =
                    CancellationTokenSource.CreateLinkedTokenSource(connectWalletSessionCts.Token, timeoutCts.Token);
                // Throws OperationCanceledException when the user cancels or after two minutes. A
                // timeout leaves connectWalletSessionCts uncancelled, so it falls into the second
                // catch.
                agentWalletPrivateKey = await tcs.Task.WaitAsync(linked.Token).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                bool isApproved = await authService.ApproveAgentOnExchangeAsync(exchange, Connection.Settings, agentWalletPrivateKey).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                // The result of the approval sets exactly one of the two flags, so the UI shows
                // either success or failure.
                IsPublicWalletConnected = isApproved;
                IsWalletConectionFailed = !isApproved;
                RaisePropertyChanged(nameof(PublicWallet));
                RaisePropertyChanged(nameof(IsAllowConnection));
                // Goes through the IsConnected setter, so the connection starts only if
                // IsAllowConnection holds at this point.
                if (isApproved)
                    IsConnected = true;
            }
            catch (OperationCanceledException) when (connectWalletSessionCts.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                // Cancellation by the user or by the timeout is swallowed silently. Any other
                // failure is logged, and IsWalletConectionFailed stays false as reset at the
                // start.
                ProgramCore.LogManager.Logging(AppNotification.PublicWalletAuthException, e);
            }
            finally
            {
                // The server session is cancelled whenever one was created, whether the run
                // succeeded, failed or was cancelled.
                if (publicWalletAuthSessionId is not null)
                    ProgramCore.ExternalAPIServer.CancelPublicWalletAuthSession(publicWalletAuthSessionId);
                // The field is cleared before the flag is, so a call arriving after this point
                // starts a new run instead of cancelling a finished one.
                _connectWalletSessionCts = null;
                IsPublicWalletConnecting = false;
            }
        }
        finally
        {
            connectWalletSessionCts.Dispose();
        }
    }
    /// <summary>
    /// Raised so a proxy changed on the market data provider shows up in this panel.
    /// </summary>
    private void OnMarketProxyChanged(object? sender, EventArgs e) => RaisePropertyChanged(nameof(Proxy));
}
