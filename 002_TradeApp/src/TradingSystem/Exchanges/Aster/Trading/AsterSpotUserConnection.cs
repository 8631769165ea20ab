/*
 * Manages one account's spot user connection: the REST service, server-time sync, listen-key
 * authorization, the user-data socket, and order placement, cancellation and modification.
 * ConnectAsync runs time sync, account check, socket setup and the initial load in order, then
 * attaches to the exchange lifecycle; DisconnectAsync undoes these steps. The Status setter is the
 * central point for state changes. It remembers that a connection existed, clears the account on a
 * later disconnect, and starts ReInitializeAccountAsync on reconnect. It publishes other changes
 * on the bus and through OnStatusChanged. Order calls report results through events and record
 * round-trip time in Order.Ping.
 */
using SpanJson;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal partial class AsterSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable,
  IAuthorizable, ISecureConnection, IBusSender
{
  /// <summary>
  /// Given to the account socket as its ping timeout.
  /// </summary>
  private readonly TimeSpan? _pingTimeout = TimeSpan.FromSeconds(20);
  
  /// <summary>
  /// Guards _listenKeyCancellationTokenSource, which the Status setter, ReInitializeAccountAsync
  /// and DisposeAsync cancel or replace from different call paths.
  /// </summary>
  private readonly Lock _socketLocker = new();
  private IListenKey? _listenKey;
  private ExchangeWebSocket? _accountSocket;
  private AsterBaseRestService? _rest;
  private bool _isDisposed;
  private ConnectionStatus _status = ConnectionStatus.Disconnected;
  private bool _isRotten;
  /// <summary>
  /// Set once Connected is left. It decides whether a later Connected counts as a reconnect that
  /// must reload the account, and InitializeAccountAsync resets it.
  /// </summary>
  private bool _wasConnected;
  private bool _isBanned;
  /// <summary>
  /// Cancels a running ReInitializeAccountAsync. It is replaced for each reinitialization and
  /// cancelled on disconnect, on disposal and on a first Connected.
  /// </summary>
  private CancellationTokenSource? _listenKeyCancellationTokenSource;
  /// <summary>
  /// Written by the socket message handler and read by the initialization loop, which may run on
  /// different threads.
  /// </summary>
  private volatile bool _isInitializingNow;
  private volatile bool _needToReInitialize;
  private ConnectionIssueReason? _lastConnectionIssue;
  /// <summary>
  /// Filled by GetServerTimeAsync and IsValidAPIKeyByExchange; every signed request is sent with
  /// it.
  /// </summary>
  private SyncDateTime _syncDateTime;
  private bool _accountCanTrade;
  private DateTime? _bannedUntil;

  public AsterSpotUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
  {
    Owner = owner;
    Handler = handler;
  }

  public event EventHandler<OrderPlacedEventArgs>? OnOrderPlaced;

  public event EventHandler<EventArgs>? OnStatusChanged;

  public event EventHandler<OrderIdInfo>? OnOrderPlacedError;

  public event EventHandler<OrderCancelledEventArgs>? OnOrderCancelled;

  public event EventHandler<OrderIdInfo>? OnOrderCancelledError;

  public event EventHandler<OrdersCancelledEventArgs>? OnOrdersCancelled;
  
  public SymbolType SymbolType => SymbolType.Spot;

  public ConnectionStatus Status
  {
    get => _status;
    private set
    {
      var old = _status;

      if (value == old)
        return;

      // если из connected перешли в любое другое состояние, то ставим флаг, что было соединение
      if (old == ConnectionStatus.Connected)
        _wasConnected = true;
      else if (_wasConnected)
      {
        // если до этого было соединение, то при отключении - чистим данные
        if (value == ConnectionStatus.Disconnected)
        {
          // After an earlier connection, Disconnected stops any running reinitialization and
          // clears the spot account.
          lock (_socketLocker)
            _listenKeyCancellationTokenSource?.Cancel();

          Owner.Account.ClearAccount(SymbolType);
        }

        // реконнект
        if (value == ConnectionStatus.Connected)
        {
          // Connected after a prior connection is treated as a reconnect. The account reload
          // starts unawaited, and this call returns without storing or publishing Connected. Once
          // the load succeeds, ReInitializeAccountAsync assigns Connected again. By then
          // InitializeAccountAsync has reset _wasConnected, so that second assignment goes
          // through.
          _ = ReInitializeAccountAsync();
          return;
        }
      }
      else if (value == ConnectionStatus.Connected)
      {
        // A first Connected, with no earlier connection, cancels and drops any pending
        // reinitialization source.
        lock (_socketLocker)
        {
          _listenKeyCancellationTokenSource?.Cancel();
          _listenKeyCancellationTokenSource?.Dispose();
          _listenKeyCancellationTokenSource = null;
        }
      }

      // The bus message is sent before _status is stored, and OnStatusChanged fires only
      // afterwards.
      ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem,
        (object)value, GuidUtility.GenerateNotCryptoQualityGuid());

      _status = value;

      OnStatusChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  public ConnectionIssueReason? LastConnectionIssue
  {
    get => _lastConnectionIssue;
    private set => _lastConnectionIssue = value;
  }

  public SyncDateTime SyncDateTime
  {
    get => _syncDateTime;
    private set => _syncDateTime = value;
  }

  /// <summary>
  /// Times an unsigned ping and returns the elapsed milliseconds. It returns null when _rest is
  /// unavailable or the call fails. A successful ping clears the ban state. Code -1003 marks the
  /// connection banned until the time ProcessException reports, and it is processed only when not
  /// already banned.
  /// </summary>
  public Task<long?> PingAsync(bool isLoggable)
  {
    return PingInternalAsync(isLoggable);

    async Task<long?> PingInternalAsync(bool isLoggable)
    {
      if (_rest is null || _rest.IsDisposed)
        return null;

      using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

      try
      {
        // возможно, это выдаст ошибку 403 (заблокирован IP за частые запросы)
        var sw = Stopwatch.StartNew();
        await _rest.SendPublicAsync<object>("/api/v3/ping", HttpMethod.Get, token: cts.Token)
          .ConfigureAwait(false);
        sw.Stop();

        BannedUntil = null;
        IsBanned = false;

        return sw.ElapsedMilliseconds;
      }
      catch (DefaultRestException ex)
      {
        if (ex.ApiException?.Code == -1003)
        {
          if (!IsBanned)
          {
            ex.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out var bannedUntil);
            BannedUntil = bannedUntil;
            IsBanned = true;
          }
        }
        // она говорит о внутренней ошибке аккаунта - игнорим её:
        // {"code":-1099,"msg":"Not found, authenticated, or authorized"}
        else if (ex.ApiException?.Code != -1099)
        {
          ex.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out _);
        }
      }
      catch (Exception ex)
      {
        // Non-API failures such as timeouts are logged only when the caller asks for it.
        if (isLoggable)
          ProgramCore.LogManager.Logging(AppNotification.ExchangePingFailed,
            [Owner.Type, SymbolType, Owner.Settings.Title], ex);
      }

      return null;
    }
  }

  /// <summary>
  /// Returns the stored SyncDateTime unchanged when _rest is unavailable, but default after a
  /// failure. ConnectAsync calls IsEmpty on the result to detect that case.
  /// </summary>
  public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    if (_rest?.IsDisposed ?? true)
      return SyncDateTime;

    try
    {
      using var cts = cancellationTokenSource == null
        ? new CancellationTokenSource()
        : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

      cts.CancelAfter(TimeSpan.FromSeconds(120));
      var serverTime = await _rest.SendPublicAsync<AsterServerTime>("/api/v3/time", HttpMethod.Get,
        token: cts.Token).ConfigureAwait(false);

      SyncDateTime = new SyncDateTime(serverTime.ServerTime, DateTime.UtcNow, 0);
    }
    catch (DefaultRestException ex)
    {
      ex.ProcessException(ExchangeType, SymbolType, this);
      return default;
    }
    catch (Exception ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed,
        [Owner.Type, SymbolType, Owner.Settings.Title], ex);
      return default;
    }

    return SyncDateTime;
  }

  /// <summary>
  /// Keeps the listen key alive with a signed PUT. On an exchange error it authorizes again and,
  /// when both a socket and a key exist, reconnects the socket to the new key's URL and returns
  /// true. Every other failure returns false.
  /// </summary>
  public async Task<bool> PingListenKeyAsync(string listenKey)
  {
    if (_rest?.IsDisposed ?? true)
      return false;

    try
    {
      using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

      await _rest.SendSignedAsync<object>("/api/v3/listenKey", HttpMethod.Put, SyncDateTime, 45000,
          token: cts.Token,
          query: new Dictionary<string, object>(StringComparer.Ordinal) { { "listenKey", listenKey } })
        .ConfigureAwait(false);

      return true;
    }
    catch (DefaultRestException ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.ExchangePingListenKeyFailed,
        [Owner.Type, SymbolType, Owner.Settings.Title], ex);

      if (!await AuthorizeAsync().ConfigureAwait(false))
        return false;

      // Copied to locals so the null check and the reconnect use the same values.
      var socket = _accountSocket;
      var key = _listenKey?.Key;

      if (socket == null || key == null)
        return false;

      await socket.ReconnectAsync(ConnectionIssueReason.ListenKeyExpired,
        AsterConsts.DefaultSpotSocketUrl + "/ws/" + key).ConfigureAwait(false);

      return true;
    }
    catch (Exception ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.ExchangePingListenKeyFailed,
        [Owner.Type, SymbolType, Owner.Settings.Title], ex);
      return false;
    }
  }
  
  public string BaseURL => AsterConsts.DefaultSpotRESTUrl;

  [IgnoreDataMember]
  public ExchangeType ExchangeType => Owner.Type;
  
  [IgnoreDataMember]
  public bool AccountCanTrade
  {
    get => _accountCanTrade;
    private set => _accountCanTrade = value;
  }

  [IgnoreDataMember]
  public bool IsRotten
  {
    // Setting true forces Reconnecting with ConnectionLost. Setting false clears the issue and
    // falls back to the socket's own status, or to Disconnected when there is no socket. Because
    // this goes through the Status setter, going from Reconnecting to Connected after an earlier
    // connection starts a reinitialization.
    get => _isRotten;
    set
    {
      if (_isRotten == value)
        return;

      _isRotten = value;
      LastConnectionIssue = !IsRotten ? null : ConnectionIssueReason.ConnectionLost;
      Status = IsRotten ? ConnectionStatus.Reconnecting : _accountSocket?.Status ?? ConnectionStatus.Disconnected;
    }
  }

  [IgnoreDataMember]
  public bool IsActive => Status == ConnectionStatus.Connected;

  [IgnoreDataMember]
  public DateTime? BannedUntil
  {
    get => _bannedUntil;
    set => _bannedUntil = value;
  }
  
  /// <summary>
  /// A change is passed to the spot market-data provider, broadcast as a BannedStatusMessage to
  /// IBannedStatusListener and used to set or clear the ban issue reason. Assigning the current
  /// value does nothing.
  /// </summary>
  internal bool IsBanned
  {
    get => _isBanned;
    set
    {
      if (_isBanned == value)
        return;

      _isBanned = value;
      Exchange.MarketDataProvider[SymbolType].IsBanned = value;
      ProgramCore.BusService.SendMessage(this, typeof(IBannedStatusListener),
        new BannedStatusMessage(_isBanned));
      LastConnectionIssue = !value ? null : ConnectionIssueReason.ConnectionBanned;
    }
  }
  
  protected IExchangeUserConnection Owner { get; }
  protected HttpMessageHandler? Handler { get; }

  /// <summary>
  /// Looked up in the exchange storage by owner type on every access.
  /// </summary>
  [IgnoreDataMember]
  private IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type];

  /// <summary>
  /// Removes any previous key from the authorizer before asking for a new one. On success it
  /// subscribes OnListenKeyExpired to the new key so key rotations reach the socket.
  /// </summary>
  public async Task<bool> AuthorizeAsync()
  {
    ProgramCore.LogManager.Logging(AppNotification.ListenKeyAuthorizationStarted, [Exchange.Type, SymbolType]);

    // если уже был объект ключа - то сбрасываем его в ничего не знающее состояние
    if (_listenKey != null)
      Exchange.Authorizer.RemoveListenKey(this);

    _listenKey = await Exchange.Authorizer.AuthorizeAsync(this).ConfigureAwait(false);

    if (_listenKey is null)
    {
      ProgramCore.LogManager.Logging(AppNotification.ListenKeyAuthorizationFailed, [Exchange.Type, SymbolType]);
      return false;
    }

    _listenKey.OnExpired += OnListenKeyExpired;

    ProgramCore.LogManager.Logging(AppNotification.ListenKeyAuthorizationAuthorized, [Exchange.Type, SymbolType]);

    return true;
  }

  
  /// <summary>
  /// Moves the expiry subscription from the old key to the new one. It then reconnects the socket
  /// to the new key's URL and blocks until the reconnect finishes.
  /// </summary>
  private void OnListenKeyExpired(IListenKey old, IListenKey @new)
  {
    old.OnExpired -= OnListenKeyExpired;
    
    _listenKey = @new;
    
    _listenKey.OnExpired += OnListenKeyExpired;
    
    _accountSocket?.ReconnectAsync(ConnectionIssueReason.ListenKeyExpired, 
      AsterConsts.DefaultSpotSocketUrl + "/ws/" + _listenKey.Key).Wait();
  }

  /// <summary>
  /// On success it publishes the account, restores saved spot account data, stores whether trading
  /// is allowed and notifies the user when it is not. It also resets _wasConnected so the Status
  /// setter treats the next Connected as a plain connect; ReInitializeAccountAsync relies on this.
  /// </summary>
  public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    var result = await InitializeAsync(cancellationTokenSource).ConfigureAwait(false);

    if (result.Result)
    {
      ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem,
        Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());

      Owner.Account.RestoreAccountData(Owner, SymbolType.Spot);
      AccountCanTrade = result.CanTrade;
      
      if (!result.CanTrade)
      {
        var notificationSettings = new NotificationSettings(NotificationType.Toast)
          .WithExchange(Owner.Type);
        ProgramCore.Notifier.Publish(AppNotification.UserConnectionByTypeAccountDisabledByBalanceSpot, 
          notificationSettings, [Owner.Settings.Title]);
        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountDisabledByBalanceSpot, 
          [SymbolType, Owner.Type, Owner.Settings.Title]);
      }

      _wasConnected = false;
      if (AccountCanTrade)
        ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);

      return true;
    }

    return false;
  }

  /// <summary>
  /// Returns true at once when a socket already exists. Otherwise it authorizes a listen key and
  /// builds the socket URL from the spot socket base, "/ws/" and the key. It then wires the
  /// handlers, attaches the periodic ping request and connects. A failed connect closes the socket
  /// so a later call starts fresh.
  /// </summary>
  public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    if (_accountSocket != null)
      return true;

    var result = await AuthorizeAsync().ConfigureAwait(false);

    if (!result)
      return false;
    
    if (_listenKey == null)
    {
      ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeListenKeyNotObtained,
        [Owner.Type, SymbolType, Owner.Settings.Title]);

      return false;
    }

    string url = AsterConsts.DefaultSpotSocketUrl + "/ws/" + _listenKey.Key;

    _accountSocket = new ExchangeWebSocket(_pingTimeout, Exchange.Proxy, url,
      true);

    if (_accountSocket == null)
      return false;

    _accountSocket.OnMessageReceived += OnMessageReceived;
    _accountSocket.OnStatusChanged += OnSocketStatusChanged;
    _accountSocket.OnReconnected += OnSocketReconnected;

    var pingArgs = CreatePingArgs();

    _accountSocket.AttachSubscriptionArgs(null, pingArgs);

    var result2 = await _accountSocket.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);

    if (!result2)
    {
      await CloseSocket().ConfigureAwait(false);

      ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed,
        [SymbolType, Owner.Type, _listenKey]);

      return false;
    }

    return true;
  }

  /// <summary>
  /// Returns true without connecting when spot is disabled for the exchange, leaving the status at
  /// None. Each step is ANDed into result and followed by ThrowIfCancellationRequested with the
  /// token and the result. If the final result is false, ConnectionLostException is thrown. Every
  /// failure path closes the socket, walks the status through Disconnecting to Disconnected and
  /// records a matching issue reason.
  /// </summary>
  public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
  {
    if (_isDisposed)
      return false;

    if (!Exchange.IsConnectSpot)
    {
      Status = ConnectionStatus.None;
      return true;
    }

    try
    {
      Status = ConnectionStatus.Connecting;
      var cancellationToken = cancellationTokenSource?.Token;

      ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting,
        [SymbolType, Owner.Settings.Title, Owner.Type]);

      // Any REST service left from a previous connect is disposed before it is replaced.
      _rest?.Dispose();

      var httpHandler = global::Braroro.Utils.HttpUtility.Create(Handler, Exchange.Proxy);
      // A wallet connection signs as its agent (EIP-712); an API-key connection with its secret (HMAC).
      _rest = Owner.Settings.ConnectionType == UserConnectionType.Wallet
        ? new AsterWalletRestService(httpHandler, Owner.Settings.Credential.PublicWallet,
          Owner.Settings.Credential.APIKey, SymbolType.Spot, new AsterPublicWalletSignatureService(Owner.Settings.Credential.APISecret),
          Exchange.Proxy != null || Handler != null)
        : new AsterApiRestService(httpHandler, Owner.Settings.Credential.APIKey, SymbolType.Spot,
          new AsterSignatureService(Owner.Settings.Credential.APISecret), Exchange.Proxy != null || Handler != null);

      // With an injected handler, the method stops here and returns true.
      if (Handler != null)
        return true;

      // запрос времени с сервера
      var serverTime = await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false);
      var result = !serverTime.IsEmpty();
      BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, result);

      // проверка ключа
      result &= await CheckAccountAsync(cancellationTokenSource).ConfigureAwait(false);
      BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, result);

      // A non-trading account only raises a notice, and connecting continues.
      if (!AccountCanTrade)
      {
        var notificationSettings = new NotificationSettings(NotificationType.Toast)
          .WithExchange(Owner.Type);
        ProgramCore.Notifier.Publish(AppNotification.InvalidAccountStatus, notificationSettings,
          [Owner.Settings.Title]);
        ProgramCore.LogManager.Logging(AppNotification.InvalidAccountStatus,
          [SymbolType, Owner.Type, Owner.Settings.Title]);
      }

      // autorequest listen key & open sockets
      result &= await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);
      BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, result);

      result &= await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);
      BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, result);

      if (result)
      {
        // On a first connect _wasConnected is false, so this assignment publishes Connected
        // directly.
        Status = ConnectionStatus.Connected;

        Exchange.Lifecycle.Attach(this);

        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected,
          [SymbolType, Owner.Settings.Title, Owner.Type]);
      }
      else
        throw new ConnectionLostException();

      return result;
    }
    catch (OperationCanceledException)
    {
      await CloseSocket().ConfigureAwait(false);
      LastConnectionIssue = ConnectionIssueReason.User;
      // Passing through Disconnecting matches the sequence of a normal disconnect. When
      // _wasConnected is set, Disconnected also cancels any reinitialization and clears the
      // account.
      Status = ConnectionStatus.Disconnecting;
      Status = ConnectionStatus.Disconnected;

      return false;
    }
    catch (ConnectionLostException)
    {
      await CloseSocket().ConfigureAwait(false);
      LastConnectionIssue = ConnectionIssueReason.ConnectionLost;
      Status = ConnectionStatus.Disconnecting;
      Status = ConnectionStatus.Disconnected;

      ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect,
        [Owner.Type, SymbolType, Owner.Settings.Title]);
    }
    catch (Exception ex)
    {
      await CloseSocket().ConfigureAwait(false);
      LastConnectionIssue = ConnectionIssueReason.AppIssue;
      Status = ConnectionStatus.Disconnecting;
      Status = ConnectionStatus.Disconnected;

      ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect,
        [Owner.Type, SymbolType, Owner.Settings.Title], ex);
    }

    return false;
  }

  /// <summary>
  /// Only Connected or Reconnecting get the full teardown: detaching from the lifecycle, closing
  /// the socket, releasing the listen key, disposing REST and ending in Disconnected. In any other
  /// state it only closes a socket, after first turning Disabled into Disconnected.
  /// </summary>
  public async Task DisconnectAsync()
  {
    if (_isDisposed)
      return;

    switch (Status)
    {
      case ConnectionStatus.Connected:
      case ConnectionStatus.Reconnecting:
        LastConnectionIssue = ConnectionIssueReason.User;
        Status = ConnectionStatus.Disconnecting;

        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting,
          [SymbolType, Owner.Settings.Title, Owner.Type]);

        Exchange.Lifecycle.Detach(this);
        await CloseSocket().ConfigureAwait(false);

        if (_listenKey != null)
        {
          _listenKey.OnExpired -= OnListenKeyExpired;
          Exchange.Authorizer.RemoveListenKey(this);
        }

        _rest?.Dispose();
        Status = ConnectionStatus.Disconnected;

        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected,
          [SymbolType, Owner.Settings.Title, Owner.Type]);

        break;
      default:
        if (Status == ConnectionStatus.Disabled)
          Status = ConnectionStatus.Disconnected;

        await CloseSocket().ConfigureAwait(false);
        break;
    }
  }

  /// <summary>
  /// Disconnects, then cancels and drops the reinitialization source under the lock. The
  /// _isDisposed flag turns later ConnectAsync, DisconnectAsync and DisposeAsync calls into no-ops.
  /// </summary>
  public async ValueTask DisposeAsync()
  {
    if (_isDisposed)
      return;

    await DisconnectAsync().ConfigureAwait(false);

    lock (_socketLocker)
    {
      _listenKeyCancellationTokenSource?.Cancel();
      _listenKeyCancellationTokenSource?.Dispose();
      _listenKeyCancellationTokenSource = null;
    }

    GC.SuppressFinalize(this);
    _isDisposed = true;
  }

  /// <summary>
  /// Requests a new listen key with a signed POST. It returns null when REST is unavailable or the
  /// call fails.
  /// </summary>
  public async Task<string?> CreateListenKeyAsync()
  {
    if (_rest?.IsDisposed ?? true)
      return null;

    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120));

    try
    {
      var result = await _rest.SendSignedAsync<AsterListenKey>("/api/v3/listenKey", HttpMethod.Post,
        SyncDateTime, 45000, token: cts.Token).ConfigureAwait(false);

      return result.ListenKey;
    }
    catch (DefaultRestException ex)
    {
      ex.ProcessException(ExchangeType, SymbolType, this);
    }
    catch (Exception ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.ExchangeCreateListenKeyFailed,
        [Owner.Type, SymbolType, Owner.Settings.Title], ex);
    }

    return null;
  }

  /// <summary>
  /// Sends the query built by GeneratePlaceOrderQuery and times the round trip into order.Ping. On
  /// success it raises OnOrderPlaced with the exchange id (invariant culture) and the client id. On
  /// failure it raises OnOrderPlacedError, clears the position's closing flag, and processes or
  /// logs the error. Nothing is thrown to the caller.
  /// </summary>
  public Task PlaceNewOrderAsync(Order order, string? senderID)
  {
    return PlaceNewOrderInternalAsync(order, senderID);

    async Task PlaceNewOrderInternalAsync(Order order, string? senderID)
    {
      if (_rest?.IsDisposed ?? true)
      {
        ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Aster.Spot.PlaceNewOrder");
        return;
      }

      Stopwatch? stopwatch = null;
      Dictionary<string, object>? query = null;

      try
      {
        query = GeneratePlaceOrderQuery(order);
        // The stopwatch starts only after the query is built. If building throws, for example
        // because a limit order has no Price, stopwatch stays null and Ping becomes 0.
        stopwatch = Stopwatch.StartNew();

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

        var result = await _rest.SendSignedAsync<AsterOrder>("/api/v3/order", HttpMethod.Post,
            SyncDateTime, 45000, token: cts.Token, query: query)
          .ConfigureAwait(false);

        stopwatch.Stop();
        order.Ping = (uint)stopwatch.ElapsedMilliseconds;

        OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(result.OrderID.ToString(System.Globalization.CultureInfo.InvariantCulture), result.ClientOrderID));
      }
      catch (DefaultRestException ex)
      {
        stopwatch?.Stop();
        order.Ping = (uint)(stopwatch?.ElapsedMilliseconds ?? 0);
        if (order.Position != null)
          order.Position.IsClosing = false;
        OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
        ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, query);
      }
      catch (Exception ex)
      {
        stopwatch?.Stop();
        order.Ping = (uint)(stopwatch?.ElapsedMilliseconds ?? 0);
        if (order.Position != null)
          order.Position.IsClosing = false;
        OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
        ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed,
          [Exchange.Type, Owner.Settings.Title, order], ex);
      }
    }
  }

  /// <summary>
  /// Limit, Market, TriggerLimit and TriggerMarket are supported; every other type returns false.
  /// </summary>
  public bool IsSupportOrder(Order order)
  {
    return order.Type switch
    {
      OrderType.Limit or OrderType.Market or
        OrderType.TriggerLimit or OrderType.TriggerMarket => true,
      _ => false
    };
  }

  /// <summary>
  /// True only when the exchange confirmed the cancel; ModifyOrdersAsync places the replacement on
  /// that alone.
  /// </summary>
  public Task<bool> CancelOrderAsync(Order order, string? senderID)
  {
    return CancelOrderInternalAsync(order, senderID);

    async Task<bool> CancelOrderInternalAsync(Order order, string? senderID)
    {
      if (_rest?.IsDisposed ?? true)
      {
        ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Aster.{SymbolType}.CancelOrder");
        return false;
      }

      // The order is addressed by its client id, and the same id is sent as newClientOrderId.
      var query = new Dictionary<string, object>(StringComparer.Ordinal);
      query.Add("symbol", order.Symbol.Name);
      query.Add("origClientOrderId", order.ClientID);
      query.Add("newClientOrderId", order.ClientID);

      var sw = Stopwatch.StartNew();
      // Cleared while the request is in flight; every path below sets it again.
      order.Ping = null;

      try
      {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

        var result = await _rest.SendSignedAsync<AsterOrder>("/api/v3/order", HttpMethod.Delete,
            SyncDateTime, 45000, token: cts.Token, query: query)
          .ConfigureAwait(false);

        sw.Stop();
        order.Ping = (uint)sw.ElapsedMilliseconds;

        OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(result.OrderID.ToString(System.Globalization.CultureInfo.InvariantCulture), result.ClientOrderID));
        return true;
      }
      catch (DefaultRestException ex)
      {
        sw.Stop();
        order.Ping = (uint)sw.ElapsedMilliseconds;

        // An "Unknown order" message is treated as the order no longer existing. The order is
        // marked Cancelled and reported with OrderNotExist, yet the method still returns false, so
        // ModifyOrdersAsync places no replacement.
        if (ex.ApiException?.Message != null && ex.ApiException.Message.Contains("Unknown order"))
        {
          // setting flag about the order not exists
          order.Status = OrderStatus.Cancelled;

          OnOrderCancelled?.Invoke(this,
            new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID)
            {
              OrderNotExist = true
            });
        }
        else
        {
          OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
        }

        ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, query);
      }
      catch (Exception ex)
      {
        sw.Stop();
        order.Ping = (uint)sw.ElapsedMilliseconds;
        ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed,
          [order, Exchange.Type, SymbolType, Owner.Settings.Title], ex);
        OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
      }

      return false;
    }
  }

  /// <summary>
  /// The interface form discards the bool result.
  /// </summary>
  Task IExchangeUserConnectionByType.CancelOrderAsync(Order order, string senderID) => CancelOrderAsync(order, senderID);

  /// <summary>
  /// Starts one cancel per order at once and waits for all of them. Results come only through the
  /// cancel events, and an empty list completes immediately.
  /// </summary>
  public Task CancelOrdersAsync(List<Order> orders, string? senderID)
  {
    return CancelOrdersInternalAsync(orders, SymbolType, senderID);

    async Task CancelOrdersInternalAsync(List<Order> orders, SymbolType symbolType, string? senderID)
    {
      var tasks = new List<Task>();

      foreach (var order in orders)
        tasks.Add(CancelOrderAsync(order, senderID));

      await Task.WhenAll(tasks).ConfigureAwait(false);
    }
  }

  /// <summary>
  /// The locally known orders for the symbol are captured before the request, so OnOrdersCancelled
  /// lists those orders rather than what the exchange removed. Code -2011 is not processed, but it
  /// still returns false.
  /// </summary>
  public Task<bool> CancelAllOrdersAsync(Symbol symbol, string? senderID)
  {
    return CancelAllOrdersInternalAsync(symbol, SymbolType.Spot, senderID);

    async Task<bool> CancelAllOrdersInternalAsync(Symbol symbol, SymbolType symbolType, string? senderID)
    {
      if (_rest?.IsDisposed ?? true)
      {
        ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Aster.{SymbolType}.CancelAllOrders");
        return false;
      }

      var query = new Dictionary<string, object>(StringComparer.Ordinal);
      query.Add("symbol", symbol.Name);
      var result = false;

      try
      {
        // получаем список ордеров
        var orders = Owner.Account.GetOrders().Where(x => Equals(x.Symbol, symbol)).ToList();

        // отменяем все выбранные ордера для указанного рынка
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

        await _rest.SendSignedAsync<AsterAPIException>("/api/v3/allOpenOrders", HttpMethod.Delete,
            SyncDateTime, 45000, token: cts.Token, query: query)
          .ConfigureAwait(false);

        OnOrdersCancelled?.Invoke(this,
          new OrdersCancelledEventArgs(symbol, orders.Select(x =>
            new OrderCancelledEventArgs(x.ExchangeOrderID, x.ClientID))));

        result = true;
      }
      catch (DefaultRestException ex)
      {
        if (ex.ApiException == null || ex.ApiException.Code != -2011)
          ex.ProcessException(ExchangeType, SymbolType, this, senderID, symbol, null, query);
      }
      catch (Exception ex)
      {
        ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelAllOrdersFailed,
          [Exchange.Type, Owner.Settings.Title, symbol.Title], ex);
      }

      return result;
    }
  }

  /// <summary>
  /// Modification is a cancel followed by a fresh placement, 100 ms apart per pair. The placement
  /// is not awaited, and is skipped unless the cancel was confirmed: a refused or timed-out cancel
  /// leaves the original resting, and an unknown order was already filled or cancelled. The lists
  /// are paired by index, so originalOrders must be at least as long as modifiedOrders.
  /// </summary>
  public async Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string? senderID,
    Guid chainID)
  {
    // используем мягкую модификацию
    for (int i = 0; i < modifiedOrders.Count; i++)
    {
      // For example, with two pairs where the first cancel fails, pair 0 is skipped without the
      // delay, and pair 1 is cancelled and then replaced.
      if (!await CancelOrderAsync(originalOrders[i], senderID)
        .ConfigureAwait(false))
        continue;

      _ = PlaceNewOrderAsync(modifiedOrders[i], senderID)
        .ConfigureAwait(false);

      await Task.Delay(100)
        .ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Spot has no leverage, so this always reports failure.
  /// </summary>
  public Task<bool> SetLeverageAsync(Symbol symbol, object leverage,
    CancellationTokenSource? cancellationTokenSource = null)
  {
    return Task.FromResult(false);
  }

  /// <summary>
  /// Spot has no leverage-based position limit.
  /// </summary>
  public decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
  {
    return null;
  }

  /// <summary>
  /// Buying power is the quote asset's total balance, not its available balance. It is null when
  /// the asset is unknown, and leverage is ignored.
  /// </summary>
  public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
  {
    return Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Spot)?.TotalBalance;
  }

  /// <summary>
  /// Spot needs nothing loaded here, so this and the next two methods report success.
  /// </summary>
  public Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null)
  {
    return Task.FromResult(true);
  }

  public Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null)
  {
    return Task.FromResult(true);
  }

  public Task<bool> UpdateAssetsAsync()
  {
    return Task.FromResult(true);
  }

  /// <summary>
  /// Wallet connections are accepted without checks. For API-key users whose referral status is
  /// unknown or negative, the referral service is asked first. A null answer means no response, and
  /// false stores NotReferral and rejects the credentials. Otherwise the key is checked with the
  /// exchange and the settings are marked validated. REST errors, transport failures, timeouts and
  /// bad characters each map to their own result.
  /// </summary>
  public virtual async Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential,
    CancellationTokenSource cancellationToken)
  {
    try
    {
      if (Owner.Settings.ConnectionType == UserConnectionType.Wallet)
        return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid);
      
      if (Owner.Settings.IsReferralUser is UserReferralStatus.Unknown or UserReferralStatus.NotReferral)
      {
        var result = await TradingCore.BraroroLK.ValidateAsterReferralAsync(
          Owner.Settings.Credential.PublicWallet!, cancellationToken).ConfigureAwait(false);

        if (result == null)
        {
          var notificationSettings = new NotificationSettings(NotificationType.Toast)
            .WithExchange(Owner.Type);
          ProgramCore.Notifier.Publish(AppNotification.AppAuthNoResponse, notificationSettings);
          ProgramCore.LogManager.Logging(AppNotification.AppAuthNoResponse);
          return new CredentialValidationResult(ExchangeCredentialValidationStatus.NoResponseReceived);
        }
        
        if (result == false)
        {
          Owner.Settings.IsReferralUser = UserReferralStatus.NotReferral;
          
          var notificationSettings = new NotificationSettings(NotificationType.Toast)
            .WithExchange(Owner.Type);
          ProgramCore.Notifier.Publish(AppNotification.APIForRefferalOnlyHint, notificationSettings);
          ProgramCore.LogManager.Logging(AppNotification.APIForRefferalOnlyHint, 
            StringUtility.MaskApiKey(Owner.Settings.Credential.PublicWallet));
          return new CredentialValidationResult(ExchangeCredentialValidationStatus.NotReferral,
            AppNotification.APIForRefferalOnlyHint);
        }

        Owner.Settings.IsReferralUser = UserReferralStatus.IsReferral;
      }

      await IsValidAPIKeyByExchange().ConfigureAwait(false);

      Owner.Settings.IsValidated = true;

      return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid);
    }
    catch (DefaultRestException ex)
    {
      return ProcessRestConnectionException(ex);
    }
    catch (HttpRequestException ex) // запрос не отправлен, так как недоступны общие http настройки если используется прокси
    {
      return ISecureConnection.ProcessConnectionException(ex, Exchange.Proxy, false);
    }
    catch (TaskCanceledException ex) // запрос не отправлен, так как недоступны общие http настройки если используется прокси
    {
      return ISecureConnection.ProcessConnectionException(ex, Exchange.Proxy, false);
    }
    catch (FormatException ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.IncorrectCredentialChars);
      return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid,
        AppNotification.IncorrectCredentialChars, ex.Message);
    }
    catch (Exception ex)
    {
      ProgramCore.LogManager.Logging(AppNotification.AppAuthUnknownException,
        [Owner.Type, SymbolType, Owner.Settings.Title], ex);
      return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid,
        AppNotification.UnknownConnectionException, ex.Message);
    }
  }

  /// <summary>
  /// Maps exchange codes to validation results: -2015 means an invalid key and -2008 a bad key
  /// format. -1022 is reported as an invalid secret with the key-format message. Any other code, or
  /// no API error at all, yields Invalid with the unspecified-error message.
  /// </summary>
  protected CredentialValidationResult ProcessRestConnectionException(DefaultRestException ex)
  {
    if (ex.ApiException == null)
    {
      ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, -1, ex);
      return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid,
        AppNotification.ExchangeUnspecifiedError);
    }

    switch (ex.ApiException.Code)
    {
      case -2015:
      {
        var notificationSettings = new NotificationSettings(NotificationType.Toast)
          .WithExchange(Owner.Type);
        ProgramCore.Notifier.Publish(AppNotification.ExchangeInvalidAPIKey, notificationSettings);
        ProgramCore.LogManager.Logging(AppNotification.ExchangeInvalidAPIKey,
          StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));
        return new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid,
          AppNotification.ExchangeInvalidAPIKey);
      }
      case -2008:
      {
        var notificationSettings = new NotificationSettings(NotificationType.Toast)
          .WithExchange(Owner.Type);
        ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, notificationSettings);
        ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat,
          StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));
        return new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid,
          AppNotification.ExchangeAPIKeyInvalidFormat);
      }
      case -1022:
      {
        var notificationSettings = new NotificationSettings(NotificationType.Toast)
          .WithExchange(Owner.Type);
        ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, notificationSettings);
        ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat,
          StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));
        return new CredentialValidationResult(ExchangeCredentialValidationStatus.APISecretInvalid,
          AppNotification.ExchangeAPIKeyInvalidFormat);
      }
    }

    var code = ex.ApiException?.Code ?? -1;
    ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, code, ex);
    return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid,
      AppNotification.ExchangeUnspecifiedError);
  }

  /// <summary>
  /// Items the mapper cannot convert are skipped, and a failed request leaves the daily trades
  /// untouched.
  /// </summary>
  public Task LoadTradesAsync(Symbol symbol)
  {
    return LoadTradesInternalAsync(symbol);

    async Task LoadTradesInternalAsync(Symbol symbol)
    {
      var result = await RequestTradesAsync(symbol).ConfigureAwait(false);

      if (result != null)
      {
        var trades = new List<Trade>(result.Length);

        foreach (var item in result)
        {
          var trade = AsterTradeMapper.ToTrade(item, Exchange, symbol.Type);
          if (trade != null)
            trades.Add(trade);
        }

        Owner.Account.UpdateDailyTrades(symbol, trades);
      }
    }
  }

  /// <summary>
  /// Client order ids are a fixed prefix followed by a generated order id.
  /// </summary>
  public string GenerateClientOrderID()
  {
    return "x---" + GuidUtility.GenerateOrderID();
  }

  public bool IsSupportType(SymbolType type)
  {
    return type == SymbolType;
  }
  
  /// <summary>
  /// Builds the order parameters from the converted spot type. MARKET sends quantity only, and
  /// LIMIT adds time in force and price. STOP and TAKE_PROFIT send price and quantity, plus
  /// stopPrice when it is set. Prices go through Symbol.GetRealPrice, and the priced types need
  /// Price set or the null-forgiving access throws. Any other converted type gets only the four
  /// base fields.
  /// </summary>
  internal static Dictionary<string, object> GeneratePlaceOrderQuery(Order order)
  {
    var type = AsterEnumConverters.ConvertOrderTypeToSpot(order.Type);
    
    var query = new Dictionary<string, object>(StringComparer.Ordinal)
    {
      {"symbol",order.Symbol.Name},
      {"side",order.Side == OrderSide.Buy ? AsterOrderSide.BUY : AsterOrderSide.SELL},
      {"type",type},
      {"newClientOrderId",order.ClientID},
    };
    
    switch (type)
    {
      case AsterSpotOrderType.MARKET:
        query.Add("quantity", order.Quantity);
        break;
      case AsterSpotOrderType.LIMIT:
        query.Add("timeInForce", AsterEnumConverters.ConvertTimeInForce(order.TimeInForce));
        query.Add("price", order.Symbol.GetRealPrice(order.Price!.Value));
        query.Add("quantity", order.Quantity);
        break;
      case AsterSpotOrderType.STOP:
      case AsterSpotOrderType.TAKE_PROFIT:
        query.Add("price", order.Symbol.GetRealPrice(order.Price!.Value));
        query.Add("quantity", order.Quantity);
        if (order.StopPrice.HasValue)
          query.Add("stopPrice", order.Symbol.GetRealPrice(order.StopPrice.Value));
        break;
    }

    return query;
  }
}
