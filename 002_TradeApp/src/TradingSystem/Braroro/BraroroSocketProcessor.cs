/*
 * Keeps one websocket session to the Braroro account service. It gets a signed key over HTTP,
 * builds the socket URL from the endpoint that last answered, connects, and sends each incoming
 * JSON message by its "type" field to the teams, alerts, risk-block, subscription or cloud-config
 * handlers. Sent alerts are remembered by uuid in a bounded table, so later alert messages can be
 * matched to this client. Cloud-config saves run one at a time: a per-section waiter is registered
 * before the write and is completed by an ok message, failed by an error message, or dropped on
 * timeout.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.RateLimiting;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Enums;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.UserNotifications;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket;
using TradeApp.Models.TradingSystem.BraroroLK.Mappers;
using TradeApp.Models.TradingSystem.BraroroLK.Socket;
using TradeApp.Models.TradingSystem.BraroroLK.RMS;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.TradingSystem.Exchanges;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Braroro;

internal sealed class BraroroSocketProcessor
{
    /// <summary>
    /// Alerts sent by this client, keyed by uuid with ordinal comparison. An entry marks an
    /// incoming alert as self-sent and supplies the exchange used for error notifications.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, object?>> _alertsInProgress = new(StringComparer.Ordinal);

    /// <summary>
    /// Uuids in the order they were added to _alertsInProgress, so the oldest can be evicted once
    /// ten are held.
    /// </summary>
    private readonly LinkedList<string> _alertsOrder = new();

    /// <summary>
    /// Pending acknowledgement waiters, one per section. AwaitCloudConfigUpdateAsync adds and
    /// removes them; the ok and error handlers complete them.
    /// </summary>
    private readonly ConcurrentDictionary<BraroroCloudConfigSectionType, TaskCompletionSource<BraroroCloudConfigClientUpdateMessage?>> _cloudConfigAckWaiters = new();

    /// <summary>
    /// Lets only one cloud-config save run at a time, so at most one waiter is normally registered.
    /// </summary>
    private readonly SemaphoreSlim _cloudConfigAckLock = new(1, 1);

    /// <summary>
    /// Version read from the outgoing request, kept only while its save is pending and cleared in
    /// the same finally block as the waiter.
    /// </summary>
    private readonly ConcurrentDictionary<BraroroCloudConfigSectionType, long> _cloudConfigLastKnownVersions = new();

    /// <summary>
    /// Linked to the caller's token in Initialize, and cancelled and cleared by DisposeSocketAsync.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    /// <summary>
    /// Passed to the cloud-config tasks that incoming messages start without awaiting, so those
    /// tasks stop when the socket is torn down.
    /// </summary>
    private CancellationToken _operationCancellationToken;

    /// <summary>
    /// Parsed once. {0} is the key returned by the key endpoint and {1} is the localizer's
    /// language.
    /// </summary>
    private CompositeFormat _socketConnectFormat = CompositeFormat.Parse("ws/connect/?key={0}&lang={1}&client=TERMINAL");

    private ExchangeWebSocket? _socket;

    public event EventHandler<ConnectionStatus>? OnStatusChanged;

    public event EventHandler? OnReconnected;

    /// <summary>
    /// Reads Disconnected while no socket exists, for example before Initialize or after a failed
    /// connect.
    /// </summary>
    public ConnectionStatus SocketStatus => _socket?.Status ?? ConnectionStatus.Disconnected;

    public async Task<bool> Initialize(string servicePublicKey, string serviceSecretKey, CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            // Tears down any previous socket and token first, so calling Initialize again never
            // leaves two sockets attached to these handlers.
            await DisposeSocketAsync().ConfigureAwait(false);

            // A linked source, so both the caller's cancellation and DisposeSocketAsync cancel the
            // operation token.
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource?.Token ?? CancellationToken.None);
            _operationCancellationToken = _cancellationTokenSource.Token;

            // A null URL means the key request failed. The throw sends control to the catch, which
            // logs and returns false.
            var relativeUrl =
                await GetRelativeUrl(cancellationTokenSource).ConfigureAwait(false) ?? throw new ConnectionLostException();

            _socket = new ExchangeWebSocket(TimeSpan.FromSeconds(120), TradingCore.BraroroLK.Proxy, relativeUrl, true);
            // Handlers are attached before ConnectAsync, so the first status change and messages
            // reach them. DisposeSocketAsync detaches the same four.
            _socket.OnMessageReceived += SocketUserStreamOnMessageReceived;
            _socket.OnStatusChanged += SocketUserStreamOnStatusChanged;
            _socket.OnReconnecting += SocketUserStreamOnReconnecting;
            _socket.OnReconnected += SocketUserStreamOnReconnected;

            var result = await _socket.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);

            if (!result)
            {
                // Disposing the failed socket sets _socket to null, so the finally block reports
                // Disconnected.
                await DisposeSocketAsync().ConfigureAwait(false);
                throw new ConnectionLostException();
            }

            return result;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BraroroSocketException, ex);
            return false;
        }
        finally
        {
            // Runs on both success and failure, so subscribers always receive the final status.
            OnStatusChanged?.Invoke(this, _socket?.Status ?? ConnectionStatus.Disconnected);
        }
    }

    private async Task<string?> GetRelativeUrl(CancellationTokenSource? cancellationTokenSource = null)
    {
        // Reads the credentials from TradingCore.BraroroLK on every call, including reconnects, so
        // the current keys are used each time.
        var response = await GetWebsocketKey(TradingCore.BraroroLK.ApiKey, TradingCore.BraroroLK.SecretKey, cancellationTokenSource).ConfigureAwait(false);

        if (response == null)
            return null;

        // Example: key "abc" and language "en" give "ws/connect/?key=abc&lang=en&client=TERMINAL".
        var websocketKey = string.Format(CultureInfoUtility.DefaultCultureInfo, _socketConnectFormat, response, ProgramCore.Localizer.LKLanguage);

        // The host comes from the last endpoint that answered, so the socket goes to the same
        // server that issued the key, unencrypted only when that server is (TRADEAPP_ACCOUNT_SERVER).
        var lastWorkingUri = BraroroMultiEndpointApiClient.LastWorkingUri;
        return $"{(lastWorkingUri?.Scheme == Uri.UriSchemeHttp ? "ws" : "wss")}://{lastWorkingUri?.Authority}/{websocketKey}";
    }

    private static async Task<string?> GetWebsocketKey(string servicePublicKey, string serviceSecretKey, CancellationTokenSource? cancellationTokenSource = null)
    {
        // Every failure becomes null: an exception, a timeout, a null response or a non-success
        // status. Callers treat null as having no URL.
        try
        {
            using var cts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            // Caps the key request at 120 seconds, even when the caller supplies no token.
            cts.CancelAfter(TimeSpan.FromSeconds(120));

            using var braroroApiClient = new BraroroMultiEndpointApiClient();
            using var responseMessage =
                await braroroApiClient.SendSignedAsync(
                        "/v1/ws/key/",
                        string.Empty,
                        servicePublicKey,
                        serviceSecretKey,
                        HttpMethod.Get,
                        cancellationToken: cts.Token)
                    .ConfigureAwait(false);

            if (!(responseMessage?.IsSuccessStatusCode ?? false))
                return null;

            var rawResponse = await responseMessage.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);

            // The body is UTF-8 JSON, and its Key field is the value placed in the connect URL.
            return JsonSerializer.Generic.Utf8.Deserialize<BraroroWebsocketKeyResponse>(rawResponse).Key;
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.BraroroTeamsException, e);
            return null;
        }
    }

    /// <summary>
    /// With no socket this returns a completed task, so nothing is written and the caller gets no
    /// error.
    /// </summary>
    internal Task Send(BraroroSocketRequest request) => _socket?.Send(request) ?? Task.CompletedTask;

    /// <summary>
    /// Sends a Cloud Config update and waits for the immediate transport ACK.
    /// </summary>
    internal async Task<BraroroCloudConfigClientUpdateMessage?> SendCloudConfigUpdateAndAwaitAck(BraroroCloudConfigSectionType section,
        BraroroSocketRequest request,
        TimeSpan ackTimeout,
        CancellationToken cancellationToken = default)
    {
        // Returns null without registering a waiter, which is the same result a timeout gives.
        if (SocketStatus != ConnectionStatus.Connected)
            return null;

        object? versionSource = null;
        // Only a boxed long stored under "version" counts. Any other value, or no data at all,
        // leaves the expected version null, and no version is recorded.
        var expectedPreviousVersion = request.Data is { } requestData && requestData.TryGetValue("version", out versionSource) && versionSource is long value ? value : null as long?;
        return await AwaitCloudConfigUpdateAsync(section,
            () => Send(request),
            ackTimeout,
            expectedPreviousVersion,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Registers the section ACK waiter before the write so fast responses cannot arrive first.
    /// Cancellation and timeout remove the registration through a finally path.
    /// </summary>
    internal async Task<BraroroCloudConfigClientUpdateMessage?> AwaitCloudConfigUpdateAsync(BraroroCloudConfigSectionType section,
        Func<Task> send,
        TimeSpan ackTimeout,
        long? expectedPreviousVersion = null,
        CancellationToken cancellationToken = default)
    {
        // Taken outside the try block, so a cancellation while waiting here throws to the caller
        // instead of returning null.
        await _cloudConfigAckLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        // Asynchronous continuations stop the socket receive thread that completes this waiter
        // from running the caller's code inline.
        var ackWaiter = new TaskCompletionSource<BraroroCloudConfigClientUpdateMessage?>(TaskCreationOptions.RunContinuationsAsynchronously);

        if (expectedPreviousVersion.HasValue) _cloudConfigLastKnownVersions[section] = expectedPreviousVersion.Value;
        // Registered before send runs, so an acknowledgement that arrives during the write still
        // finds the waiter.
        _cloudConfigAckWaiters[section] = ackWaiter;

        try
        {
            await send().ConfigureAwait(false);

            // The timeout starts only after send completes, so ackTimeout limits just the wait for
            // the reply.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            timeoutCts.CancelAfter(ackTimeout);

            // On timeout or caller cancellation the waiter is cancelled. The await then throws
            // OperationCanceledException, which is turned into null.
            using var _ = timeoutCts.Token.Register(() => ackWaiter.TrySetCanceled(timeoutCts.Token));

            return await ackWaiter.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (BraroroCloudConfigRejectedException)
        {
            // Это валидный ответ сервера, а не ошибка транспорта, поэтому он не логируется.
            throw;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager?.Logging(AppNotification.BraroroSocketException, ex);
            return null;
        }
        finally
        {
            // The key-value overload removes the entry only while it still maps to this waiter.
            _cloudConfigAckWaiters.TryRemove(new KeyValuePair<BraroroCloudConfigSectionType, TaskCompletionSource<BraroroCloudConfigClientUpdateMessage?>>(section, ackWaiter));
            _cloudConfigLastKnownVersions.TryRemove(section, out _);

            // Released last, after both dictionaries are cleaned, so the next save starts with no
            // leftover state.
            _ = _cloudConfigAckLock.Release();
        }
    }

    /// <summary>
    /// Fails the single pending Cloud Config save with a rejection when the server reports a Cloud Config error.
    /// </summary>
    internal bool HandleCloudConfigError(string eventType)
    {
        // Acts only on these two types. Other "error." types are logged by the message handler but
        // fail no save.
        if (eventType is not "error.invalid_query_params" and not "cloud_config.error")
            return false;

        // With zero waiters or several, the error cannot be tied to one save, so nothing is
        // failed.
        if (_cloudConfigAckWaiters.Count != 1)
            return false;

        // The awaiting AwaitCloudConfigUpdateAsync rethrows this rejection to its caller instead
        // of returning null.
        return _cloudConfigAckWaiters.Values.FirstOrDefault()?.TrySetException(new BraroroCloudConfigRejectedException(eventType)) == true;
    }

    internal Task SendAlert(Dictionary<string, object?> requestParams)
    {
        // With no socket the alert is neither recorded nor sent.
        if (_socket == null)
            return Task.CompletedTask;
        // Example: with ten uuids held, an eleventh alert first evicts the oldest, so at most ten
        // are tracked.
        if (_alertsOrder.Count >= 10)
        {
            var alertId = _alertsOrder.First?.Value;

            _alertsOrder.RemoveFirst();

            _ = _alertsInProgress.TryRemove(alertId, out _);
        }

        // The "uuid" entry is required. The indexer throws KeyNotFoundException when it is absent.
        var uuid = requestParams["uuid"].ToString();

        // For a duplicate uuid, TryAdd fails: the first parameters and their place in the order
        // are kept, and the request is still sent.
        if (_alertsInProgress.TryAdd(uuid, requestParams))
            _alertsOrder.AddLast(uuid);

        ProgramCore.LogManager.Logging(AppNotification.BraroroSocketAlertSended, requestParams);

        var request = new BraroroSocketRequest("alert.send", requestParams);

        return Send(request);
    }

    private async Task DisposeSocketAsync()
    {
        // The fields are cleared before the old source is cancelled, so code that runs during
        // cancellation sees no stale token.
        var cancellationTokenSource = _cancellationTokenSource;

        _cancellationTokenSource = null;
        _operationCancellationToken = default;

        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();

        if (_socket == null)
            return;

        // Handlers are detached before disposal, so status changes raised while the socket closes
        // do not reach this class.
        _socket.OnMessageReceived -= SocketUserStreamOnMessageReceived;
        _socket.OnReconnecting -= SocketUserStreamOnReconnecting;
        _socket.OnReconnected -= SocketUserStreamOnReconnected;
        _socket.OnStatusChanged -= SocketUserStreamOnStatusChanged;

        await _socket.DisposeAsync().ConfigureAwait(false);

        _socket = null;
    }

    /// <summary>
    /// Completes all pending Cloud Config waiters with the server acknowledgement.
    /// </summary>
    internal void HandleClientUpdateOk(ReadOnlySpan<byte> message)
    {
        // Every pending section receives the same acknowledgement data, because the message is not
        // matched to a section here.
        var socketMessage = JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage<BraroroCloudConfigClientUpdateMessage>>(message);

        if (socketMessage?.Data is null)
            return;

        // The snapshot allows safe iteration while AwaitCloudConfigUpdateAsync removes entries.
        // TryGetValue skips sections removed in the meantime.
        foreach (var section in _cloudConfigAckWaiters.Keys.ToArray())
            if (_cloudConfigAckWaiters.TryGetValue(section, out var waiter))
                _ = waiter.TrySetResult(socketMessage.Data);
    }

    private void SocketUserStreamOnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long receivedUnixMs)
    {
        // Any exception in parsing or handling is logged with the message text, so one bad frame
        // does not stop processing of later frames.
        try
        {
            var socketMessage = JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage>(message);

            if (socketMessage == null)
                return;

            switch (socketMessage.Type)
            {
                case "ping":
                    socket.Send("{\"type\": \"pong\"}");
                    break;

                case "alerts.preset_update":
                    var alertPresetMessage = JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage<BraroroTeamAlertPresets>>(message);

                    if (alertPresetMessage.Data != null)
                        TradingCore.BraroroLK.BraroroTeams.UpdatePresetsByTeam(alertPresetMessage.Data.Presets);

                    break;

                case "teams.update":
                    var alertTeamsUpdate = JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage<BraroroTeamsData>>(message);

                    if (alertTeamsUpdate.Data != null)
                        TradingCore.BraroroLK.BraroroTeams.UpdateTeams(alertTeamsUpdate.Data.Teams);

                    break;

                case "alert.get":
                    var alertResponse = JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage<BraroroTeamAlert>>(message);

                    if (alertResponse.Data != null)
                    {
                        // Self is true only when the uuid matches an alert this client sent that
                        // has not yet been evicted.
                        alertResponse.Data.Self = _alertsInProgress.ContainsKey(alertResponse.Data.Uuid);

                        TradingCore.BraroroLK.BraroroTeams.RaiseAlert(alertResponse.Data);
                    }

                    break;

                case "alert.error":
                    var alertErrorMessage = JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage<BraroroTeamError>>(message);

                    // The error is logged even when it matches no tracked alert. Only tracked
                    // alerts produce a user notification.
                    ProgramCore.LogManager.Logging(AppNotification.BraroroSocketException, alertErrorMessage.Data);

                    if (!_alertsInProgress.TryGetValue(alertErrorMessage.Data.Uuid, out var targetAlert))
                        break;

                    // With an "exchange" entry the notification is scoped to that exchange;
                    // otherwise it appears as a toast.
                    if (targetAlert.TryGetValue("exchange", out var exchange))
                    {
                        var exchangeType = ExchangeTypeUtility.FromLK(exchange.ToString());

                        var settings = new NotificationSettings(NotificationType.Both).WithExchange(exchangeType);

                        ProgramCore.Notifier.Publish(AppNotification.BraroroTeamSendAlert, settings, alertErrorMessage.Data.ToString());
                        break;
                    }

                    ProgramCore.Notifier.PublishToast(AppNotification.BraroroTeamSendAlert, alertErrorMessage.Data.ToString());

                    break;

                case "event.rms_block_init":

                    var rmsErrorMessage = JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage<RMSBlockedInitMessage>>(message);

                    if (rmsErrorMessage.Data != null)
                    {
                        // The mapped exchange selects the storage entry, and BlockedUntil is
                        // passed on to BraroroRMS.BlockTrading.
                        var exchangeRmsTypeInit = ExchangeTypeUtility.FromRmsLK(rmsErrorMessage.Data.Exchange);
                        // Only the first Braroro connection whose key belongs to the signed-in
                        // user is blocked. If none matches, the event is ignored.
                        var exchangeConnectionInit = TradingCore.ExchangeStorage[exchangeRmsTypeInit].UserConnections
                            .FirstOrDefault(x => x.IsBraroro && x.Settings.IsKeyBelongsToAuthUser == KeyBelongsToAuthUserEnum.IsBelongs);

                        if (exchangeConnectionInit != null)
                            BraroroRMS.BlockTrading(exchangeConnectionInit, rmsErrorMessage.Data.BlockedUntil);
                    }

                    break;

                case "event.rms_block_removal":

                    var rmsSuccessMessage = JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage<RMSBlockRemovedMessage>>(message);

                    if (rmsSuccessMessage.Data != null)
                    {
                        var exchangeRmsType = ExchangeTypeUtility.FromRmsLK(rmsSuccessMessage.Data.Exchange);
                        // Uses the same selection rule as the block case, so the release reaches
                        // the connection that was blocked.
                        var exchangeConnection = TradingCore.ExchangeStorage[exchangeRmsType].UserConnections
                            .FirstOrDefault(x => x.IsBraroro && x.Settings.IsKeyBelongsToAuthUser == KeyBelongsToAuthUserEnum.IsBelongs);

                        if (exchangeConnection != null)
                            BraroroRMS.ReleaseTrading(exchangeConnection);
                    }

                    break;

                // These types are recognised but not handled, so the default branch does not log
                // them as unknown.
                case "event.rms_blocked":
                case "event.daily_realized_pnl":
                case "event.rms_drawdown":
                    break;

                case "subscription.changed":
                    var userLimitsMessage = JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage<BraroroUserLimits>>(message);

                    if (userLimitsMessage.Data != null)
                        TradingCore.BraroroLK.UserLimits.Apply(userLimitsMessage.Data);

                    break;

                case "cloud_config.client_update_ok":
                    HandleClientUpdateOk(message);

                    break;

                case "cloud_config.settings":
                    var settingsMessage = JsonSerializer.Generic.Utf8.Deserialize<BraroroSocketMessage<BraroroCloudConfigSettingsMessage>>(message);

                    // Started without awaiting, with the current session's token.
                    if (settingsMessage.Data != null)
                        _ = TradingCore.BraroroLK.CloudConfig.ApplyServerSettingsAsync(settingsMessage.Data.Enabled, _operationCancellationToken);

                    break;

                case "cloud_config.invalidate":
                    // Skipped unless device sync and levels are both enabled. When it runs, an
                    // empty LEVELS update goes through the same path as a server update.
                    if (!TradingCore.BraroroLK.CloudConfig.IsDeviceSyncEnabled || !TradingCore.BraroroLK.CloudConfig.AreLevelsEnabled)
                        break;

                    _ = TradingCore.BraroroLK.CloudConfig.ApplyServerLevelUpdateAsync(new BraroroCloudConfigServerUpdateResponse<BraroroPriceLevelConfig>
                    {
                        Section = BraroroCloudConfigSectionType.LEVELS,
                        Data = []
                    }, _operationCancellationToken);

                    break;

                case "cloud_config.server_update":
                    if (!TradingCore.BraroroLK.CloudConfig.IsDeviceSyncEnabled || !TradingCore.BraroroLK.CloudConfig.AreLevelsEnabled)
                        break;
                    // Each parsed update is started without awaiting, under the same enablement
                    // check as invalidation.
                    foreach (var update in BraroroCloudConfigParser.ParseLevelUpdates(message))
                        _ = TradingCore.BraroroLK.CloudConfig.ApplyServerLevelUpdateAsync(update, _operationCancellationToken);

                    break;

                default:
                    // Cloud-config errors and every "error." type are logged with a description of
                    // the payload and the pending sections. They are then offered to
                    // HandleCloudConfigError, which acts on only two of these types.
                    if (string.Equals(socketMessage.Type, "cloud_config.error", StringComparison.Ordinal) ||
                        socketMessage.Type.StartsWith("error.", StringComparison.Ordinal))
                    {
                        var body = BraroroCloudDiagnostics.DescribeResponse(
                            message,
                            TradingCore.BraroroLK.ApiKey,
                            TradingCore.BraroroLK.SecretKey);

                        ProgramCore.LogManager.Logging(
                            AppNotification.BraroroCloudConfigError,
                            new object[]
                            {
                                socketMessage.Type,
                                body,
                                string.Join(',', _cloudConfigAckWaiters.Keys)
                            });

                        _ = HandleCloudConfigError(socketMessage.Type);

                        break;
                    }

                    // Any other type is logged by its name only.
                    ProgramCore.LogManager.Logging(AppNotification.BraroroSocketMessageLog, new[] { socketMessage.Type });

                    break;
            }
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(message), e);
        }
    }

    private async Task SocketUserStreamOnReconnecting()
    {
        // Fetches a new key and URL before the socket retries. If that fetch fails, the socket
        // keeps its previous URL.
        var url = await GetRelativeUrl().ConfigureAwait(false);

        if (url != null)
        {
            _socket?.ChangeUrl(url);
        }
    }

    private void SocketUserStreamOnReconnected(ExchangeWebSocket _)
    {
        OnReconnected?.Invoke(this, EventArgs.Empty);
    }

    private void SocketUserStreamOnStatusChanged(object? sender, EventArgs e)
    {
        // Any status other than Connected invalidates the levels snapshot, with this handler's
        // name given as the reason.
        if (SocketStatus != ConnectionStatus.Connected)
        {
            TradingCore.BraroroLK.CloudConfig.InvalidateLevelsSnapshot(nameof(SocketUserStreamOnStatusChanged));
        }

        OnStatusChanged?.Invoke(this, SocketStatus);
    }
}
