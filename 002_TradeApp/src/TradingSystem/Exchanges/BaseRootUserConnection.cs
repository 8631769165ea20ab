/*
 * Provides the shared core of a per-account exchange connection. It owns one sub-connection per
 * market type, keyed by SymbolType, and turns their events into one exchange status, timestamped
 * history lines and bus replies. ConnectAsync brings up the shared market data feed, validates
 * credentials and connects the futures and spot sub-connections in parallel, retrying until it
 * succeeds or is cancelled. DisconnectAsync either cancels an attempt in flight or disconnects
 * every sub-connection directly. Order requests arrive as bus messages on the Messages channel,
 * are drained by a background loop started in the constructor and are dispatched to the matching
 * sub-connection, while pending replies wait in WaitedMessages under an order ID until a placed,
 * cancelled or error event completes them. Derived classes fill Account and Connections in
 * InitAccount and CreateUserConnections, which the constructor calls before attaching the event
 * handlers.
 */
using Avalonia.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Channels;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.UserNotifications;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Exchanges.Bybit;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;
using EnumExtension = Braroro.Utils.EnumExtension;
using StringComparison = System.StringComparison;
using Task = System.Threading.Tasks.Task;

namespace TradeApp.TradingSystem.Exchanges;

internal abstract class BaseRootUserConnection : IExchangeUserConnection, IBusListener, IBusSender
{
    #region Fields
    /// <summary>
    /// Background loop running ProcessMessagesAsync. DisposeAsync disposes it only after it has run
    /// to completion, because Task.Dispose throws on a task that has not finished.
    /// </summary>
    private readonly Task? messageProcessingTask;
    /// <summary>
    /// When set, IsValidAsync accepts any non-empty credential without asking a sub-connection, and
    /// the constructor skips LoadFromDB.
    /// </summary>
    private readonly HttpMessageHandler? handler;

    /// <summary>
    /// Stops the message loop. DisposeAsync cancels it, and the loop's finally block clears this
    /// field and disposes the source, so it is null once the loop has ended.
    /// </summary>
    private CancellationTokenSource? messageProcessorCancellationTokenSource;
    /// <summary>
    /// Backing value for Status. It starts as Disconnected, so a first write of Disconnected is not
    /// a change and sends no notification.
    /// </summary>
    private ExchangeStatus status = ExchangeStatus.Disconnected;

    /// <summary>
    /// End time of the last ReconnectAsync, written in its finally block. The Status setter
    /// compares against it to hold back Connected notifications during a manual reconnect.
    /// </summary>
    private long lastConnectTime;
    /// <summary>
    /// Times of the last lost-connection notification for spot and futures.
    /// OnConnectionStatusChanged uses them to send at most one notification per market every 10000
    /// ms.
    /// </summary>
    private long lastSpotConnectProblemDate = 0;
    private long lastFuturesConnectProblemDate;
    /// <summary>
    /// True only while ReconnectAsync is running.
    /// </summary>
    private bool manualConnectingByUser;
    private bool wasConnected;

    private bool isBraroro;
    /// <summary>
    /// Each flag is set by RestoreLoaded and never cleared in this class.
    /// </summary>
    private bool wasSpotDataLoaded;
    private bool wasFuturesDataLoaded;

    private IUserConnectionSettings settings;
    private ExchangeAccount account;
    /// <summary>
    /// Inbound bus queue drained by ProcessMessagesAsync. ConnectAsync and OnOrdersCancelled also
    /// write to it.
    /// </summary>
    private Channel<BusMessage> messages;
    private Channel<Ticker> tickerMessages;
    private Channel<Tick> tickMessages;
    /// <summary>
    /// Backs ConditionHash, which the constructor sets to zero. The next field backs
    /// AdditionalConditionHash and starts at long.MaxValue.
    /// </summary>
    private long messageValueShaCode;
    private long additionalMessageValueShaCode = long.MaxValue;

    /// <summary>
    /// Timestamped lines filled by AddHistoryEvent, SendInvalidAuthNotification and
    /// LogUserConnectionStatus.
    /// </summary>
    private readonly AvaloniaList<string> history = [];

    /// <summary>
    /// One sub-connection per market type. The entry under the Spot key may itself report
    /// SymbolType.Unified, and ConnectAsync checks for that case.
    /// </summary>
    private Dictionary<SymbolType, IExchangeUserConnectionByType> connections = [];

    // For sender message
    private readonly ConcurrentDictionary<string, BusMessage> waitedMessages = new(StringComparer.Ordinal);

    /// <summary>
    /// Текущая попытка подключения
    /// </summary>
    private int connectAttemptCount = 0;

    /// <summary>
    /// Токен отмены подключения
    /// </summary>
    private CancellationTokenSource? connectionCancellationTokenSource;
    #endregion

    #region Constructors
    /// <summary>
    /// <inheritdoc cref="BaseRootUserConnection"/>
    /// </summary>
    /// <param name="settings"><inheritdoc cref="IExchangeUserConnection.Settings" path="/summary"/></param>
    /// <param name="handler"><inheritdoc cref="IHttpExchange.ExchangeHandler" path="/summary"/></param>
    protected BaseRootUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
    {
        // The listener is registered on the bus and the message loop starts before Settings is
        // assigned and before InitAccount runs. CreateUserConnections must fill Connections before
        // SubscribeConnections attaches the handlers, and UpdateProxyIDFromSettings runs last,
        // once Settings is available.
        ConditionHash = 0L;

        ((IBusListener)this).InitListener();
        ProgramCore.BusService.Subscribe(this);

        messageProcessorCancellationTokenSource = new CancellationTokenSource();
        this.handler = handler;

        messageProcessingTask = Task.Run(ProcessMessagesAsync, messageProcessorCancellationTokenSource.Token);
        Settings = settings;
        InitAccount();
        CreateUserConnections(handler, false);

        // The database load runs only when no handler was injected.
        if (this.handler is null)
        {
            LoadFromDB();
        }

        SubscribeConnections();
        UpdateProxyIDFromSettings();
    }
    #endregion

    #region Public Properties

    /// <inheritdoc/>
    public event EventHandler<StatusChangedEventArgs>? OnStatusChanged;

    /// <inheritdoc/>
    public Guid ID => Settings.ID;

    /// <inheritdoc/>
    public ExchangeStatus Status
    {
        get => status;
        set
        {
            // OnStatusChanged is raised on every assignment, even when the value does not change;
            // the notifications below fire only on a real change. In this class Connected arrives
            // only through ProcessStatusChanging, while Disconnected is set by ConnectAsync on
            // failure and by DisconnectAsync.
            var isStatusChanged = status != value;
            var statusOld = status;
            status = value;
            OnStatusChanged?.Invoke(this, new StatusChangedEventArgs(statusOld, status));

            if (!isStatusChanged)
                return;

            switch (status)
            {
                case ExchangeStatus.Connected:
                    WasConnected = true;
                    // lastConnectTime is written only after a ReconnectAsync finishes. During a
                    // manual reconnect this check therefore measures the time since the previous
                    // manual reconnect ended, and skips the notification when that is under 10000
                    // ms.
                    if (manualConnectingByUser && (TradingCore.GetFastUnixTimeMs() - lastConnectTime) < 10000L)
                    {
                        // Защита от спама уведомлениями при ручном подключении
                        break;
                    }

                    ProgramCore.NotificationProvider.TriggerExchangeConnectNotification(Type);
                    break;
                // InProgress sends no notification.
                case ExchangeStatus.Disconnected:
                    ProgramCore.NotificationProvider.TriggerExchangeDisconnectNotification(Type);
                    break;
            }
        }
    }

    /// <inheritdoc/>
    public ExchangeType Type => Settings.Type;

    /// <inheritdoc/>
    public bool IsBraroro
    {
        get => isBraroro;
        protected set => isBraroro = value;
    }

    /// <inheritdoc/>
    public bool WasConnected
    {
        get => wasConnected;
        private set => wasConnected = value;
    }

    #endregion

    #region Public Methods

    /// <inheritdoc/>
    public async Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential,
        CancellationTokenSource cancellationToken)
    {
        // The checks run in order. An empty credential is Invalid. An injected handler makes it
        // Valid. With no ISecureConnection in Connections it is also Valid, and no request is
        // made. Otherwise the first secure sub-connection decides, whether or not it is enabled,
        // and any failure reason is written to History.
        if (credential.IsEmpty)
        {
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid,
                AppNotification.AppAuthEmptyCredentials);
        }

        if (handler is not null)
        {
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid);
        }

        // Выбираем только secure connection, независимо от включенности
        var sample = Connections.Values.FirstOrDefault(x => x is ISecureConnection) as ISecureConnection;
        if (sample is null)
        {
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid);
        }

        var result = await sample.IsValidAsync(credential, cancellationToken).ConfigureAwait(false);
        if (result.InvalidReason is { } reason)
        {
            SendInvalidAuthNotification(reason, result.InvalidNotificationMessage);
        }

        return result;
    }

    private void SendInvalidAuthNotification(AppNotification notification, string? message)
    {
        // An explicit message wins; otherwise the text comes from the notification's attribute.
        // The stored line reads like "14:05:09 : text", using the prefix built by Little.
        var messageText = message ??
            NotificationService.GetNotificationMessage(AppNotificationInfoAttribute.GetAttribute(notification));

        var history = Little();
        history.Append(": ");

        history.Append(messageText);
        this.history.Add(history.ToString());
    }

    /// <inheritdoc/>
    public virtual async Task<bool> ConnectAsync()
    {
        // A second call while an attempt is running returns true at once and does not wait for
        // that attempt.
        if (Status == ExchangeStatus.InProgress)
            return true;

        Status = ExchangeStatus.InProgress;

        var exchange = TradingCore.ExchangeStorage[Type];
        // Each attempt gets a fresh source, published through ConnectionCancellationTokenSource so
        // that DisconnectAsync can cancel this attempt.
        var cancellationTokenSource = new CancellationTokenSource();
        ConnectionCancellationTokenSource = cancellationTokenSource;
        var token = cancellationTokenSource.Token;
        var isConnected = false;

        // Runs on the thread pool from the wait loop below. Any exception is logged and reported
        // as false, so the loop waits 2 seconds and tries again.
        async Task<bool> ConnectMarketDataAsync()
        {
            try
            {
                return await exchange.ConnectMarketDataAsync(null, null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, -1, ex);
                return false;
            }
        }

        async Task<bool> ConnectFuturesAsync()
        {
            // Callers start this only when a futures sub-connection exists. An already Connected
            // sub-connection returns true with no further work. A successful connect that leaves
            // it Connected or Connecting restores the account data and orders for its SymbolType.
            var connection = GetUserConnection(SymbolType.Future)!;
            var connectionResult = true;
            if (connection.Status != ConnectionStatus.Connected)
            {
                connectionResult = await connection.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
                if (connectionResult
                    && (connection.Status == ConnectionStatus.Connected || connection.Status == ConnectionStatus.Connecting))
                {
                    RestoreLoaded(connection.SymbolType);
                }
            }

            return connectionResult;
        }

        async Task<bool> ConnectSpotAsync()
        {
            // Spot starts 2 seconds after futures. A sub-connection under the Spot key that
            // reports Unified is not connected here and counts as success.
            await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);

            var connection = GetUserConnection(SymbolType.Spot)!;
            var connectionResult = true;
            if (connection.SymbolType != SymbolType.Unified && connection.Status != ConnectionStatus.Connected)
            {
                connectionResult = await connection.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
                if (connectionResult
                    && (connection.Status == ConnectionStatus.Connected || connection.Status == ConnectionStatus.Connecting))
                {
                    RestoreLoaded(connection.SymbolType);
                }
            }

            return connectionResult;
        }

        try
        {
            LogExchangeConnectionStatus(ConnectionStatus.Connecting);

            // Если указан прокси, то проверим, что можно подключиться
            if (exchange.Proxy is not null)
            {
                // A failed proxy health check ends the attempt as Disconnected with no retry. The
                // finally block still cancels and disposes the source.
                var proxyHealthCheckResult = await exchange.Proxy.CheckProxyHealthAsync(token)
                    .ConfigureAwait(false);
                if (!proxyHealthCheckResult)
                {
                    isConnected = false;
                    Status = ExchangeStatus.Disconnected;
                    LogExchangeConnectionStatus(ConnectionStatus.Disconnected);
                    return isConnected;
                }
            }

            // There is no attempt limit. The loop ends only on success, on a credential failure
            // that is not transient, or when the token is cancelled, which surfaces as
            // OperationCanceledException.
            while (true)
            {
                ++ConnectAttemptCount;

                // Waits for the shared market data provider. When it is Disconnected a connect is
                // started; in any other state it is polled every 500 ms until it reports
                // Connected.
                while (exchange.MarketDataProvider.Status != ConnectionStatus.Connected)
                {
                    token.ThrowIfCancellationRequested();

                    if (exchange.MarketDataProvider.Status == ConnectionStatus.Disconnected)
                    {
                        try
                        {
                            // The connect task itself runs with CancellationToken.None. WaitAsync
                            // only stops waiting for it when the token is cancelled, so an
                            // abandoned connect can keep running.
                            var connectionResult = await Task.Run(ConnectMarketDataAsync, CancellationToken.None)
                                .WaitAsync(token)
                                .ConfigureAwait(false);
                            if (!connectionResult)
                                await Task.Delay(2000, token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }

                        continue;
                    }

                    await Task.Delay(500, token).ConfigureAwait(false);
                }

                // From the second pass on, each retry logs Connecting with the attempt number and
                // waits 5 seconds first.
                if (ConnectAttemptCount > 1)
                {
                    LogExchangeConnectionStatus(ConnectionStatus.Connecting);
                    await Task.Delay(5000, cancellationTokenSource.Token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                }

                var validationResult = await IsValidAsync(Settings.Credential, cancellationTokenSource)
                    .ConfigureAwait(false);
                if (validationResult.Status is not ExchangeCredentialValidationStatus.Valid)
                {
                    // No response, a failed connection and a forbidden answer count as transient
                    // and restart the loop. Any other invalid result marks the exchange
                    // Disconnected and stops.
                    if (validationResult.InvalidReason is AppNotification.AppAuthNoResponse
                        or AppNotification.ExchangeConnectionFailed
                        or AppNotification.ExchangeConnectionForbidden)
                    {
                        continue;
                    }

                    Status = ExchangeStatus.Disconnected;
                    LogExchangeConnectionStatus(ConnectionStatus.Disconnected);
                    isConnected = false;
                    break;
                }

                // Futures and spot connect at the same time, and every started task has to return
                // true. With neither sub-connection present the result stays true. A false result
                // repeats the whole pass, including the market data wait and the credential check.
                var result = true;
                var tasks = new List<Task<bool>>();
                token.ThrowIfCancellationRequested();

                if (GetUserConnection(SymbolType.Future) is not null)
                    tasks.Add(Task.Run(ConnectFuturesAsync, token));

                if (GetUserConnection(SymbolType.Spot) is not null)
                    tasks.Add(Task.Run(ConnectSpotAsync, token));

                if (tasks.Count > 0)
                    result = (await Task.WhenAll(tasks).ConfigureAwait(false)).All(x => x);

                if (!result)
                    continue;

                token.ThrowIfCancellationRequested();

                // The restore request is queued on Messages for the message loop. Status is not
                // set to Connected here; it follows from sub-connection status events through
                // ProcessStatusChanging.
                var message = new BusMessage(this, new RestoreLoadedAccountMessage(this));
                Messages.Writer.TryWrite(message);

                LogExchangeConnectionStatus(ConnectionStatus.Connected);

                isConnected = true;
                break;
            }
        }
        catch (OperationCanceledException)
        {
            // При отмене подключения к бирже запускаем отключение подключения
            isConnected = false;
            // When the cancel came from DisconnectAsync, that call has already cleared
            // ConnectionCancellationTokenSource. This nested call therefore takes its second
            // branch, disconnects every sub-connection and sets Disconnected, which ends the first
            // call's wait loop.
            if (Status != ExchangeStatus.Disconnected)
                await DisconnectAsync().ConfigureAwait(false);
        }
        finally
        {
            // Runs on every exit. Cancelling here also leaves the stored source with
            // IsCancellationRequested true, which later steers DisconnectAsync to its
            // direct-disconnect branch.
            ConnectAttemptCount = 0;
            try
            {
                cancellationTokenSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // DisconnectAsync has already cancelled and disposed this source.
            }
            cancellationTokenSource.Dispose();
        }
        return isConnected;
    }

    /// <inheritdoc/>
    public async Task DisconnectAsync()
    {
        if (Status == ExchangeStatus.Disconnected)
            return;

        // The first branch applies while a connect attempt is still running and no sub-connection
        // is Reconnecting. Its source is cancelled without awaiting and then disposed, and this
        // call polls every 10 ms until ConnectAsync's cancellation handler sets Disconnected.
        // After a finished attempt the stored source is already cancelled, so the second branch
        // disconnects every sub-connection in parallel.
        var cts = ConnectionCancellationTokenSource;
        if (cts is not null && !cts.IsCancellationRequested && !Connections.Values.Any(x => x.Status == ConnectionStatus.Reconnecting))
        {
            _ = cts.CancelAsync().ConfigureAwait(false);
            cts.Dispose();
            ConnectionCancellationTokenSource = null;

            while (Status != ExchangeStatus.Disconnected)
            {
                await Task.Delay(10).ConfigureAwait(false);
            }
        }
        else if (Status != ExchangeStatus.Disconnected)
        {
            LogExchangeConnectionStatus(ConnectionStatus.Disconnecting);
            await Task.WhenAll(Connections.Values.Select(x => x.DisconnectAsync())).ConfigureAwait(false);
            Status = ExchangeStatus.Disconnected;
            LogExchangeConnectionStatus(ConnectionStatus.Disconnected);
        }
    }

    /// <inheritdoc/>
    public async Task<bool> ReconnectAsync()
    {
        // The flag lets the Status setter hold back a repeated connect notification.
        // lastConnectTime is stamped after both steps, even when one of them throws.
        manualConnectingByUser = true;
        try
        {
            await DisconnectAsync().ConfigureAwait(false);
            return await ConnectAsync().ConfigureAwait(false);
        }
        finally
        {
            manualConnectingByUser = false;
            lastConnectTime = TradingCore.GetFastUnixTimeMs();
        }
    }

    /// <inheritdoc/>
    public virtual async ValueTask DisposeAsync()
    {
        // The message loop is stopped first. Bus and event subscriptions are then removed, and
        // only after that are all sub-connections disposed together.
        messageProcessorCancellationTokenSource?.Cancel();
        messageProcessorCancellationTokenSource?.Dispose();
        if (messageProcessingTask is { Status: System.Threading.Tasks.TaskStatus.RanToCompletion })
            messageProcessingTask.Dispose();

        ProgramCore.BusService.UnSubscribe(this);
        UnsubscribeConnections();

        await Task.WhenAll(Connections.Values.Select(x => x.DisposeAsync().AsTask())).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    [MemberNotNull(nameof(Account))]
    internal abstract void InitAccount();

    /// <inheritdoc/>
    [MemberNotNull(nameof(Connections))]
    public abstract void CreateUserConnections(HttpMessageHandler? handler = null, bool needSubscribe = false);

    /// <inheritdoc/>
    public void AddWaitedMessage(string id, BusMessage message)
    {
        // TryAdd keeps the existing entry when the ID is already waiting, so a later message under
        // the same ID is dropped.
        WaitedMessages.TryAdd(id, message);
    }

    /// <inheritdoc/>
    public void AddHistoryEvent(string historyEvent)
    {
        // Produces a line such as "14:05:09 : text" from the timestamp prefix.
        var history = Little();
        history.Append(": ");

        history.Append(historyEvent);
        this.history.Add(history.ToString());
    }

    /// <inheritdoc/>
    public bool IsSenderReceiving(IBusSender sender) => true;

    /// <inheritdoc/>
    public virtual string? GetMinNotionalNotification(Order order, ref AppRestExceptionInfo? exceptionInfo)
    {
        // The price falls back from the limit price to the stop price to the top of the book: best
        // bid for buys, best ask for sells. A zero price or a zero MinNotional gives null.
        // Otherwise the minimum notional is divided by the price and rounded up to StepSizeCount
        // decimals, and the USD value is that quantity times the price, rounded up to a whole
        // number. For example, a minimum of 5 at price 3 gives 1.6666…, rounded to 1.67 with two
        // decimals, and 1.67 × 3 = 5.01 rounds up to 6.
        var price = order.Price ?? order.StopPrice
            ?? (order.Side == OrderSide.Buy ? order.Symbol.OrderBook.BestBid : order.Symbol.OrderBook.BestAsk);
        if (price == 0L || order.Symbol.MinNotional == 0L)
            return null;

        var minNotional = order.Symbol.GetRealPrice(order.Symbol.MinNotional);
        var realPrice = order.Symbol.GetRealPrice(price);
        var minNotionalInAsset = decimal.Round(minNotional / realPrice, (int)order.Symbol.StepSizeCount,
            MidpointRounding.ToPositiveInfinity);
        var usdMinNotional = Math.Ceiling(minNotionalInAsset * realPrice);
        return string.Format(CultureInfo.CurrentCulture,
            ProgramCore.Localizer["ExchangeMinNotionalThanUSDErrorNotification"],
            minNotionalInAsset.ToString(NumericUtility.InvariantCultureInfo),
            usdMinNotional.ToString(NumericUtility.InvariantCultureInfo));
    }

    /// <inheritdoc/>
    public IEnumerable<IExchangeUserConnectionByType> GetUserConnections() => Connections.Values;

    /// <inheritdoc/>
    public virtual IExchangeUserConnectionByType? GetUserConnection(SymbolType type)
    {
        // Returns null when no sub-connection is registered for the type.
        if (!Connections.TryGetValue(type, out var value))
            return null;

        return value;
    }

    /// <inheritdoc/>
    public bool ContainsSymbolType(SymbolType symbolType) => Connections.ContainsKey(symbolType);

    internal static bool CheckConnectionVisibility(IExchangeUserConnection conn)
    {
        // A connection is shown when it auto-connects, has connected at least once, or is in any
        // status other than Disconnected.
        return conn.Settings.AutoConnect || conn.WasConnected || conn.Status != ExchangeStatus.Disconnected;
    }

    internal static void ThrowIfCancellationRequested(CancellationToken? token, bool currentConnectionResult)
    {
        // Cancellation is checked first, so a cancelled token throws OperationCanceledException
        // even when the result is also false.
        token?.ThrowIfCancellationRequested();

        if (!currentConnectionResult)
            throw new ConnectionLostException();
    }

    internal static async Task<CredentialValidationResult?> ValidateBraroroKeyAsync(IExchangeUserConnection owner,
        CancellationTokenSource cancellationToken)
    {
        // Returns null when the key check raises no objection for this connection type, and a
        // failed result otherwise.
        var validationResult = await TradingCore.BraroroLK
            .ValidateApiKeyAsync(owner.Type, owner.Settings.Credential.APIKey, cancellationToken)
            .ConfigureAwait(false);

        switch (validationResult.ValidationStatus)
        {
            case ExchangeCredentialValidationStatus.Valid:
                // The key is valid on the service side. For an IsBraroro connection it only
                // records whether the key belongs to the signed-in user and warns when it does
                // not. For any other connection type the key is rejected as the wrong connection
                // type.
                if (owner.IsBraroro)
                {
                    // The ownership flag is stored on Settings in either case. Only a key that
                    // does not belong to the user is logged, with the key masked, and published to
                    // both notification channels.
                    owner.Settings.IsKeyBelongsToAuthUser = validationResult.IsKeyBelongsToAuthorizedUser
                        ? KeyBelongsToAuthUserEnum.IsBelongs
                        : KeyBelongsToAuthUserEnum.NotBelongs;

                    if (!validationResult.IsKeyBelongsToAuthorizedUser)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ApiKeyNotBelongsToAuthUser,
                            StringUtility.MaskApiKey(owner.Settings.Credential.APIKey));
                        var notificationSettings = new NotificationSettings(NotificationType.Both).WithExchange(owner.Type);
                        ProgramCore.Notifier.Publish(AppNotification.ApiKeyNotBelongsToAuthUser, notificationSettings);
                    }

                    return null;
                }

                var toastSettings = new NotificationSettings(NotificationType.Toast).WithExchange(owner.Type);
                ProgramCore.Notifier.Publish(AppNotification.ExchangeInvalidBraroroConnectionType, toastSettings);
                ProgramCore.LogManager.Logging(AppNotification.ExchangeInvalidBraroroConnectionType);
                return new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid,
                    AppNotification.ExchangeInvalidBraroroConnectionType);

            case ExchangeCredentialValidationStatus.APIKeyInvalid:
                // A key rejected by the service fails only IsBraroro connections. Other connection
                // types ignore that answer.
                if (owner.IsBraroro)
                {
                    return new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid,
                        AppNotification.ExchangeAPIKeyInvalidFormat);
                }

                return null;

            default:
                // Any other answer from the service maps to AppAuthNoResponse, which ConnectAsync
                // treats as transient when it appears as a validation reason.
                return new CredentialValidationResult(ExchangeCredentialValidationStatus.NoResponseReceived,
                    AppNotification.AppAuthNoResponse);
        }
    }

    #endregion

    #region Non-Public Methods

    private static StringBuilder Little()
    {
        // Timestamp prefix for history lines: the local time as HH:mm:ss followed by one space, in
        // a builder sized for 1024 characters.
        var sb = new StringBuilder(1024);
        sb.Append(DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture));
        sb.Append(' ');
        return sb;
    }

    protected void SubscribeConnections()
    {
        // Attaches the same handlers to every sub-connection present at this moment.
        // UnsubscribeConnections must run before Connections is replaced, so the old instances are
        // detached.
        foreach (var item in Connections)
        {
            item.Value.OnOrderCancelled += OnOrderCancelled;
            item.Value.OnOrdersCancelled += OnOrdersCancelled;
            item.Value.OnOrderPlaced += OnOrderPlaced;
            item.Value.OnOrderCancelledError += OnOrderCancelledError;
            item.Value.OnOrderPlacedError += OnOrderPlacedError;
            item.Value.OnStatusChanged += OnConnectionStatusChanged;
        }
    }

    protected void UnsubscribeConnections()
    {
        foreach (var item in Connections)
        {
            item.Value.OnOrderCancelled -= OnOrderCancelled;
            item.Value.OnOrdersCancelled -= OnOrdersCancelled;
            item.Value.OnOrderPlaced -= OnOrderPlaced;
            item.Value.OnOrderCancelledError -= OnOrderCancelledError;
            item.Value.OnOrderPlacedError -= OnOrderPlacedError;
            item.Value.OnStatusChanged -= OnConnectionStatusChanged;
        }
    }

    protected void ProcessStatusChanging(string title, ConnectionStatus newStatus, ConnectionIssueReason? connectionIssueReason)
    {
        // Reduces all sub-connection statuses to one exchange status, ignoring Disabled and None.
        // Two or more distinct statuses give InProgress; for example, spot Connected with futures
        // Reconnecting gives {Connected, Reconnecting} and so InProgress.
        var statuses = new HashSet<ConnectionStatus>();

        foreach (var connection in Connections.Values)
        {
            var connStatus = connection.Status;
            if (connStatus == ConnectionStatus.Disabled || connStatus == ConnectionStatus.None)
                continue;

            statuses.Add(connection.Status);
        }

        if (statuses.Count > 1)
        {
            Status = ExchangeStatus.InProgress;
        }
        else
        {
            // A single status maps Connected to Connected and every other value to InProgress, and
            // an empty set counts as Connected. This path therefore never sets Disconnected.
            var status = statuses.Count == 0 ? ConnectionStatus.Connected : statuses.First();
            Status = status switch
            {
                ConnectionStatus.Connected => ExchangeStatus.Connected,
                ConnectionStatus.Disconnected => ExchangeStatus.InProgress,
                ConnectionStatus.Connecting => ExchangeStatus.InProgress,
                ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,
                ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
                ConnectionStatus.Disposed => ExchangeStatus.InProgress,
                _ => throw new NotSupportedException()
            };
        }

        // The history line is written after Status has been updated.
        LogUserConnectionStatus(title, newStatus, connectionIssueReason);
    }

    protected void LogExchangeConnectionStatus(ConnectionStatus status)
    {
        // Only Connecting, Connected, Disconnecting and Disconnected produce a log entry and a
        // history line; other statuses are ignored. Connecting includes the current attempt
        // number, and Connected names the proxy type when the exchange uses a proxy.
        switch (status)
        {
            case ConnectionStatus.Connecting:
                ProgramCore.LogManager.Logging(AppNotification.ExchangeConnecting,
                    new object[] { Settings.Title, Type, ConnectAttemptCount }, null);
                AddHistoryEvent(ProgramCore.Localizer["ExchangeConnectingHistory"]);
                break;
            case ConnectionStatus.Connected:
                var exchange = TradingCore.ExchangeStorage[Type];
                if (exchange.Proxy is not null)
                {
                    var proxyType = ProgramCore.Localizer[exchange.ProxyType.GetDescription()];
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeConnectedViaProxy,
                        new object[] { Settings.Title, Type, proxyType }, null);
                }
                else
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeConnected,
                        new object[] { Settings.Title, Type }, null);
                }

                AddHistoryEvent(ProgramCore.Localizer["ExchangeConnectedHistory"]);
                break;
            case ConnectionStatus.Disconnecting:
                ProgramCore.LogManager.Logging(AppNotification.ExchangeDisconnecting,
                    new object[] { Settings.Title, Type }, null);
                AddHistoryEvent(ProgramCore.Localizer["ExchangeDisconnectingHistory"]);
                break;
            case ConnectionStatus.Disconnected:
                ProgramCore.LogManager.Logging(AppNotification.ExchangeDisconnected,
                    new object[] { Settings.Title, Type }, null);
                AddHistoryEvent(ProgramCore.Localizer["ExchangeDisconnectedHistory"]);
                break;
        }
    }

    private void LogUserConnectionStatus(string title, ConnectionStatus status, ConnectionIssueReason? reason)
    {
        // Builds a localized line with the market title. Statuses outside the five cases add
        // nothing to History.
        var needSaveHistory = true;

        var history = Little();
        history.Append(": ");
        switch (status)
        {
            case ConnectionStatus.Connected:
                history.AppendFormat(CultureInfo.CurrentCulture, ProgramCore.Localizer["UserConnectionConnectedHistory"],
                    title);

                break;
            case ConnectionStatus.Connecting:
                history.AppendFormat(CultureInfo.CurrentCulture, ProgramCore.Localizer["UserConnectionConnectingHistory"],
                    title);

                break;
            case ConnectionStatus.Disconnected:
                history.AppendFormat(CultureInfo.CurrentCulture, ProgramCore.Localizer["UserConnectionDisconnectedHistory"],
                    title);

                break;
            case ConnectionStatus.Disconnecting:
                // A disconnect reason is appended only when one is known and it is not User. A
                // reconnect reason is appended whenever one is known.
                if (reason is not null and not ConnectionIssueReason.User)
                {
                    history.AppendFormat(CultureInfo.CurrentCulture,
                        ProgramCore.Localizer["UserConnectionDisconnectionHistoryReason"], title,
                        ProgramCore.Localizer[reason.GetDescription()]);
                }
                else
                {
                    history.AppendFormat(CultureInfo.CurrentCulture,
                        ProgramCore.Localizer["UserConnectionDisconnectionHistory"], title);
                }
                break;
            case ConnectionStatus.Reconnecting:
                if (reason is not null)
                {
                    history.AppendFormat(CultureInfo.CurrentCulture,
                        ProgramCore.Localizer["UserConnectionReconnectionHistoryReason"], title,
                        ProgramCore.Localizer[reason.GetDescription()]);
                }
                else
                {
                    history.AppendFormat(CultureInfo.CurrentCulture,
                        ProgramCore.Localizer["UserConnectionReconnectionHistory"], title);
                }
                break;
            default:
                needSaveHistory = false;
                break;
        }

        if (needSaveHistory)
            History.Add(history.ToString());
    }

    /// <inheritdoc/>
    public IUserConnectionSettings Settings
    {
        // ID and Type read through Settings, so assigning a new settings object changes them as
        // well.
        get => settings;
        set => settings = value;
    }

    /// <inheritdoc/>
    public ExchangeAccount Account
    {
        get => account;
        protected set => account = value;
    }

    /// <inheritdoc/>
    public Channel<BusMessage> Messages
    {
        get => messages;
        set => messages = value;
    }
    
    /// <inheritdoc/>
    public Channel<Ticker> TickerMessages
    {
        get => tickerMessages;
        set => tickerMessages = value;
    }
    
    /// <inheritdoc/>
    public Channel<Tick> TickMessages
    {
        get => tickMessages;
        set => tickMessages = value;
    }

    /// <inheritdoc/>
    public long ConditionHash
    {
        // Plain stored value, set to zero by the constructor.
        get => messageValueShaCode;
        set => messageValueShaCode = value;
    }
    
    /// <summary>
    /// Дополнительный <see cref="ConditionHash"/>.
    /// </summary>
    public long AdditionalConditionHash
    {
        get => additionalMessageValueShaCode;
        set => additionalMessageValueShaCode = value;
    }

    /// <summary>
    /// Список событий
    /// </summary>
    [IgnoreDataMember]
    public AvaloniaList<string> History => history;
    
    /// <inheritdoc/>
    public bool WasSpotDataLoaded
    {
        // Never reset here, so it records whether that market's data was restored at least once.
        get => wasSpotDataLoaded;
        private set => wasSpotDataLoaded = value;
    }

    /// <inheritdoc/>
    public bool WasFuturesDataLoaded
    {
        get => wasFuturesDataLoaded;
        private set => wasFuturesDataLoaded = value;
    }

    /// <summary>
    /// Словарь подключений по доступным типам рынков
    /// </summary>
    protected Dictionary<SymbolType, IExchangeUserConnectionByType> Connections
    {
        get => connections;
        set => connections = value;
    }

    /// <summary> Список сообщений, которые ожидают обработки </summary>
    [IgnoreDataMember]
    protected ConcurrentDictionary<string, BusMessage> WaitedMessages => waitedMessages;

    /// <summary>
    /// Попытка подключения
    /// </summary>
    protected int ConnectAttemptCount
    {
        // Incremented once per pass of ConnectAsync's retry loop and reset to zero when
        // ConnectAsync exits.
        get => connectAttemptCount;
        set => connectAttemptCount = value;
    }

    /// <summary>
    /// Токен отмены подключения
    /// </summary>
    protected CancellationTokenSource? ConnectionCancellationTokenSource
    {
        // Holds the source of the current or last connect attempt. DisconnectAsync clears it after
        // cancelling an attempt in flight.
        get => connectionCancellationTokenSource;
        set => connectionCancellationTokenSource = value;
    }
    #endregion

    #region Non-public Methods

    private void LoadFromDB()
    {
        // Called only from the constructor, after InitAccount has set Account.
        Account.LoadFromDB(this);
    }
    #endregion

    #region Message Processing

    protected void RestoreLoaded(SymbolType symbolType)
    {
        // Unified is split into a spot restore and a futures restore. Any type other than Spot or
        // Unified marks futures as loaded. Account data is restored before the orders for that
        // type are loaded.
        if (symbolType == SymbolType.Unified)
        {
            RestoreLoaded(SymbolType.Spot);
            RestoreLoaded(SymbolType.Future);
            return;
        }

        if (symbolType == SymbolType.Spot)
            WasSpotDataLoaded = true;
        else
            WasFuturesDataLoaded = true;

        Account.RestoreLoaded(this, symbolType);
        TradingCore.TradingSystem.LoadOrders(this, symbolType);
    }

    #region Process Method 
    /// <summary>
    /// Обрабатывает сообщения из Trading Core
    /// </summary>
    private async void ProcessMessagesAsync()
    {
        // защита от падения, если вдруг отменили токен до попадания на await
        var token = this.messageProcessorCancellationTokenSource?.Token ?? CancellationToken.None;

        try
        {
            // Drains every queued message, then waits for more. WaitToReadAsync returns false once
            // the channel writer is completed, which ends the loop; a cancelled token ends it
            // through the caught OperationCanceledException.
            while (messageProcessorCancellationTokenSource is not null)
            {
                while (Messages.Reader.TryRead(out var message))
                {
                    ProcessMessage(message);
                }

                var waitResult = messageProcessorCancellationTokenSource is not null
                    && await Messages.Reader.WaitToReadAsync(token).ConfigureAwait(false);

                if (!waitResult)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clearing the field makes the outer loop condition fail. Disposing a source that
            // DisposeAsync has already disposed is harmless.
            var tokenSource = messageProcessorCancellationTokenSource;
            messageProcessorCancellationTokenSource = null;
            tokenSource?.Dispose();
        }
    }
    
    private void ProcessMessage(BusMessage busMessage)
    {
        if (busMessage is null)
            return;

        // Messages are handled one at a time on the loop. Order operations are started on the
        // sub-connection without awaiting, so their results come back through its events rather
        // than through this method.
        switch (busMessage.Value)
        {
            case InputCancelOrders x:
                {
                    // Needs a Connected sub-connection for the symbol's type. The cancel runs only
                    // for requests from the trading system, and the OutputCancelOrders reply is
                    // sent once it finishes, without a success flag.
                    var conn = GetUserConnection(x.Symbol.Type);

                    if (conn is null)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ConnectionNotFound);

                        break;
                    }

                    if (conn.Status != ConnectionStatus.Connected)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ExchangeNotConnected);

                        break;
                    }

                    if (busMessage.Sender is ITradingSystem && x.Symbol is not null)
                    {
                        var message = new BusMessage(this, new OutputCancelOrders
                        {
                            Symbol = x.Symbol,
                            ExchangeConnectionID = x.ExchangeConnectionID
                        }, busMessage.ChainID);

                        var tasks = new List<Task>
                        {
                            CancelOrdersAsync(conn, x.SourceID, x.Symbol)
                        };

                        Task.WhenAll(tasks).ContinueWith(item => ProcessCancelAllMessage(item, message, tasks));
                    }

                    break;
                }

            case InputCancelAllOrders:
                {
                    // Only requests from the trading system are handled. For each Connected
                    // sub-connection, the distinct symbols are collected from open orders of this
                    // connection that the sub-connection supports; for example, three open orders
                    // on two symbols give two cancel tasks. With no tasks, WhenAll completes at
                    // once and IsSuccess stays true.
                    if (busMessage.Sender is ITradingSystem)
                    {
                        var message = new BusMessage(this, new OutputCancelAllOrders(), busMessage.ChainID);
                        var tasks = new List<Task>();

                        foreach (var it in Connections)
                        {
                            var conn = it.Value;
                            if (conn.Status != ConnectionStatus.Connected)
                            {
                                ProgramCore.LogManager.Logging(AppNotification.ExchangeNotConnected);
                                continue;
                            }

                            // собираем список активных символов
                            var symbols = new HashSet<Symbol>();
                            foreach (var order in Account.GetOrders())
                                if (order.Status == OrderStatus.Open && order.ExchangeConnectionID == ID
                                    && conn.IsSupportType(order.Symbol.Type))
                                    symbols.Add(order.Symbol);

                            foreach (var symbol in symbols)
                                tasks.Add(CancelOrdersAsync(conn, null, symbol));
                        }

                        Task.WhenAll(tasks).ContinueWith(x => ProcessCancelAllMessage(x, message, tasks));
                    }

                    break;
                }

            case InputPlaceOrder x:
                {
                    var conn = GetUserConnection(x.Order.Symbol.Type);
                    if (conn is null)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ConnectionNotFound);
                        break;
                    }

                    if (conn.Status != ConnectionStatus.Connected)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ExchangeNotConnected);
                        break;
                    }

                    // The waiting key is the exchange order ID when one is known, otherwise the
                    // client ID. OnOrderPlaced and OnOrderPlacedError look up the client ID first,
                    // then the exchange ID. The place call is not awaited.
                    var key = string.IsNullOrEmpty(x.Order.ExchangeOrderID) ? x.Order.ClientID : x.Order.ExchangeOrderID;
                    WaitedMessages.TryAdd(key, new BusMessage(this, new OutputPlaceOrder(x.Order), busMessage.ChainID));
                    conn.PlaceNewOrderAsync(x.Order, x.SourceID);

                    break;
                }

            case InputCancelOrder x:
                {
                    var conn = GetUserConnection(x.Order.Symbol.Type);
                    if (conn is null)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ConnectionNotFound);
                        break;
                    }

                    if (conn.Status != ConnectionStatus.Connected)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ExchangeNotConnected);
                        break;
                    }

                    if (x.Order is { } order)
                    {
                        // Uses the same key rule as placing. The entry is removed by
                        // ProcessInputCancelOrderMessage on success or by OnOrderCancelledError on
                        // failure.
                        var key = string.IsNullOrEmpty(order.ExchangeOrderID) ? order.ClientID : order.ExchangeOrderID;
                        WaitedMessages.TryAdd(key, new BusMessage(this, new OutputCancelOrder { CancelOrder = x.Order }, busMessage.ChainID));
                        conn.CancelOrderAsync(order, x.SourceID);
                    }

                    break;
                }

            case InputModifyOrders x:
                {
                    var conn = GetUserConnection(x.SymbolType);

                    if (conn is null)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ConnectionNotFound);
                        break;
                    }

                    if (conn.Status != ConnectionStatus.Connected)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ExchangeNotConnected);
                        break;
                    }

                    // The chain ID is handed to the sub-connection, and this method parks no reply
                    // in WaitedMessages.
                    conn.ModifyOrdersAsync(x.ModifiedOrders, x.OriginalOrders, x.SourceID, busMessage.ChainID);

                    break;
                }

            case SetLeverageMessage message:
                {
                    var conn = GetUserConnection(message.Symbol.Type);
                    if (conn is null)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ConnectionNotFound);
                        break;
                    }

                    if (conn.Status != ConnectionStatus.Connected)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.ExchangeNotConnected);
                        break;
                    }

                    // A request equal to the current leverage is dropped; a null Leverage is
                    // always forwarded.
                    if (message.Leverage is decimal newLeverage
                        && newLeverage == Account.GetCurrentLeverage(message.Symbol))
                    {
                        break;
                    }

                    conn.SetLeverageAsync(message.Symbol, message.Leverage);

                    break;
                }
        }
    }

    #region Cancel orders
    private async Task<bool> CancelOrdersAsync(IExchangeUserConnectionByType connection, string? sourceID, Symbol symbol)
    {
        // Strategic orders for the symbol are protected. With none, a single cancel-all request is
        // sent, its duration in milliseconds is published as OutputCancelPartialOrderForCancelAll,
        // and its result is returned. Otherwise only orders whose ClientID matches no strategic
        // order are cancelled: three orders with one strategic cancel two and return true, while
        // all-strategic returns false. The result of that batch cancel is not checked.
        var strategicOrders = TradingCore.TradingSystem.StrategicOrderHandler
            .GetStrategicOrders(this, symbol);

        if (strategicOrders.Count <= 0)
        {
            var stopwatch = Stopwatch.StartNew();
            var cancelResult = await connection.CancelAllOrdersAsync(symbol, sourceID).ConfigureAwait(false);
            stopwatch.Stop();
            var elapsedMilliseconds = (uint)stopwatch.ElapsedMilliseconds;
            ProgramCore.BusService.SendMessage(this,
                new OutputCancelPartialOrderForCancelAll(symbol, elapsedMilliseconds), 0L, null);
            return cancelResult;
        }

        var ordersToClose = new List<Order>();
        foreach (var order in TradingCore.TradingSystem.GetOrders(this, symbol))
            if (!strategicOrders.Exists(o => string.Equals(o.ClientID, order.ClientID, StringComparison.Ordinal)))
                ordersToClose.Add(order);

        if (ordersToClose.Count > 0)
        {
            await connection.CancelOrdersAsync(ordersToClose, sourceID).ConfigureAwait(false);
            return true;
        }

        return false;
    }

    private void ProcessCancelAllMessage(Task completedTask, BusMessage message, List<Task> tasks)
    {
        // The reply succeeds only when every Task<bool> returned true; an empty list leaves it
        // true. Only OutputCancelAllOrders carries this flag, and OutputCancelOrders is forwarded
        // as built.
        var result = true;

        foreach (var t in tasks)
        {
            if (t is Task<bool> task)
                result &= task.Result;
        }

        if (message.Value is OutputCancelAllOrders x)
        {
            x.IsSuccess = result;
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, x, message.ChainID);
        }
        else if (message.Value is OutputCancelOrders z)
        {
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, z, message.ChainID);
        }
    }
    #endregion
    #endregion

    #region Processing of incoming events
    private void OnOrderPlaced(object? sender, OrderPlacedEventArgs e)
    {
        // The entry is removed under the first key that matches, so a second event for the same
        // order finds nothing and sends no reply.
        if (!string.IsNullOrEmpty(e.ClientOrderID) && WaitedMessages.TryRemove(e.ClientOrderID, out var message))
        {
            ProcessInputPlaceOrdersMessage(message, e);
        }
        else if (!string.IsNullOrEmpty(e.ExchangeOrderID) && WaitedMessages.TryRemove(e.ExchangeOrderID, out message))
        {
            ProcessInputPlaceOrdersMessage(message, e);
        }
    }

    private void ProcessInputPlaceOrdersMessage(BusMessage message, OrderPlacedEventArgs e)
    {
        switch (message.Value)
        {
            // The exchange-assigned ID is copied onto the order and the reply is marked
            // successful. Other value types are forwarded unchanged. Nothing is sent when no
            // trading system is available.
            case OutputPlaceOrder x:
                x.Order.ExchangeOrderID = e.ExchangeOrderID;
                x.IsSuccess = true;
                break;
            case OutputModifyOrder x:
                x.Order.ExchangeOrderID = e.ExchangeOrderID;
                x.IsSuccess = true;
                break;
        }

        if (message.Value is null) return;

        var trade = TradingCore.TradingSystem;
        if (trade is null) return;

        ProgramCore.BusService.SendMessage(this, trade, message.Value, message.ChainID);
    }

    private void OnOrderCancelled(object? sender, OrderCancelledEventArgs e)
    {
        // Unlike placement, the entry is only read here. ProcessInputCancelOrderMessage removes
        // plain cancel entries, while a modify entry stays so that a later placed or error event
        // can complete it.
        if (!string.IsNullOrEmpty(e.ClientOrderID) && WaitedMessages.TryGetValue(e.ClientOrderID, out var message))
        {
            ProcessInputCancelOrderMessage(message, e, e.ClientOrderID);
        }
        else if (!string.IsNullOrEmpty(e.ExchangeOrderID) && WaitedMessages.TryGetValue(e.ExchangeOrderID, out message))
        {
            ProcessInputCancelOrderMessage(message, e, e.ExchangeOrderID);
        }
    }

    private void ProcessInputCancelOrderMessage(BusMessage message, OrderCancelledEventArgs e, string orderId)
    {
        // A modify entry produces an OutputCancelModifyOrder for the same order. A cancel entry is
        // marked successful, records whether the order was already gone, and is removed before the
        // reply is sent.
        var trade = TradingCore.TradingSystem;
        if (trade is null) return;

        // Модификация ордера
        if (message.Value is OutputModifyOrder x)
            ProgramCore.BusService.SendMessage(this, trade, new OutputCancelModifyOrder(x.Order), message.ChainID);

        // Отмена ордера
        else if (message.Value is OutputCancelOrder y)
        {
            y.IsSuccess = true;
            y.OrderNotExist = e.OrderNotExist;
            WaitedMessages.TryRemove(orderId, out _);

            ProgramCore.BusService.SendMessage(this, trade, y, message.ChainID);
        }
    }

    private void OnOrdersCancelled(object? sender, OrdersCancelledEventArgs e)
    {
        // Bulk cancellations are queued on Messages as a key-value pair of the sending
        // sub-connection and the event arguments, rather than being handled on the thread that
        // raised the event.
        var message = new BusMessage(this, new KeyValuePair<object?, OrdersCancelledEventArgs>(sender, e));
        this.Messages.Writer.TryWrite(message);
    }

    private void OnOrderPlacedError(object? sender, OrderIdInfo orderId)
    {
        // Uses the same lookup order as OnOrderPlaced. The matching entry is removed and its reply
        // is sent with IsSuccess false.
        if (!string.IsNullOrEmpty(orderId.ClientId) && WaitedMessages.TryRemove(orderId.ClientId, out var message))
        {
            ProcessPlaceOrderError(message);
        }
        else if (!string.IsNullOrEmpty(orderId.ExchangeId) && WaitedMessages.TryRemove(orderId.ExchangeId, out message))
        {
            ProcessPlaceOrderError(message);
        }
    }

    private void ProcessPlaceOrderError(BusMessage message)
    {
        // Reply types other than place and modify are forwarded with their flag unchanged.
        switch (message.Value)
        {
            case OutputPlaceOrder x:
                x.IsSuccess = false;
                break;
            case OutputModifyOrder x:
                x.IsSuccess = false;
                break;
        }

        if (message.Value is null) return;
        var trade = TradingCore.TradingSystem;
        if (trade is null) return;

        ProgramCore.BusService.SendMessage(this, trade, message.Value, message.ChainID);
    }

    private void OnOrderCancelledError(object? sender, OrderIdInfo orderId)
    {
        // Follows the placement error path, but for cancel and modify replies.
        if (!string.IsNullOrEmpty(orderId.ClientId) && WaitedMessages.TryRemove(orderId.ClientId, out var message))
        {
            ProcessCancelOrderError(message);
        }
        else if (!string.IsNullOrEmpty(orderId.ExchangeId) && WaitedMessages.TryRemove(orderId.ExchangeId, out message))
        {
            ProcessCancelOrderError(message);
        }
    }

    private void ProcessCancelOrderError(BusMessage message)
    {
        switch (message.Value)
        {
            case OutputCancelOrder x:
                x.IsSuccess = false;
                break;
            case OutputModifyOrder x:
                x.IsSuccess = false;
                break;
        }

        if (message.Value is null) return;
        var trade = TradingCore.TradingSystem;
        if (trade is null) return;

        ProgramCore.BusService.SendMessage(this, trade, message.Value, message.ChainID);
    }
    #endregion

    #endregion

    private void OnConnectionStatusChanged(object? sender, EventArgs e)
    {
        // Each sub-connection status change recomputes the exchange status and writes a history
        // line, using the lowercase localized market name as the title.
        if (sender is not IExchangeUserConnectionByType connection) return;

        var title = ProgramCore.Localizer[connection.SymbolType.GetDescription()];

        ProcessStatusChanging(title.ToLower(CultureInfo.CurrentCulture), connection.Status, connection.LastConnectionIssue);

        if (connection.Status == ConnectionStatus.Reconnecting)
        {
            // Lost-connection notifications are throttled to one per market every 10000 ms. Only
            // Spot and Future update their timestamp; any other type reads the futures timestamp.
            var lastConnectionProblemTime = connection.SymbolType == SymbolType.Spot ?
                lastSpotConnectProblemDate : lastFuturesConnectProblemDate;

            if (TradingCore.GetFastUnixTimeMs() - lastConnectionProblemTime >= 10000L)
            {
                ProgramCore.NotificationProvider.TriggerExchangeLostConnectionNotification(connection.SymbolType, Type);

                if (connection.SymbolType == SymbolType.Spot)
                {
                    lastSpotConnectProblemDate = TradingCore.GetFastUnixTimeMs();
                }
                else if (connection.SymbolType == SymbolType.Future)
                {
                    lastFuturesConnectProblemDate = TradingCore.GetFastUnixTimeMs();
                }
            }
        }
    }

    /// <summary>
    /// Перенос прокси из настроек <see cref="IUserConnectionSettings"/> в провайдер рыночных данных.
    /// </summary>
    private void UpdateProxyIDFromSettings()
    {
        // Moves a proxy ID from settings into the market data provider only when the provider has
        // none. The setting is cleared in both cases, so a provider that already had a proxy keeps
        // it and the settings value is discarded.
        if (string.IsNullOrWhiteSpace(Settings.ProxyID))
        {
            return;
        }

        var httpExchange = (BaseRootMarketDataProvider)TradingCore.ExchangeStorage[Type].MarketDataProvider;
        if (string.IsNullOrWhiteSpace(httpExchange.ProxyID))
        {
            httpExchange.ProxyID = Settings.ProxyID;
            httpExchange.ProxyType = ProxyType.Trading;
        }

        Settings.ProxyID = null;
    }
}
