/*
 * Manages a user's session with the remote service: it holds the API credentials, runs a staged
 * connection, polls the server for messages and keeps the unread indicator in step. Connection
 * work runs through ReturnProxy: LoadRMSBlockAsync, then the socket, cloud config and teams
 * stages, under one cancellation source that StopPendingOperations can cancel. Background polling
 * every ten minutes strips HTML from server messages and merges them into MessagesSource under
 * MessagesLocker. Changes are written back to the local database through a deferred executor, and
 * main windows are updated on the UI thread. The expected order is construction, LoadFromDB, Init,
 * and finally DisposeAsync.
 */
using TradeApp.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.Validation;
using TradeApp.Models.TradingSystem.BraroroLK.Leverages;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.REST;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.Tables.Notifications;
using TradeApp.Models.Notification;
using TradeApp.Models.Configuration.Layout;
using TradeApp.Models.Authorization;
using TradeApp.Core;
using TradeApp.Core.Enums;
using System.ComponentModel;
using System.Net;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using Polly;
using Polly.Retry;
using ReactiveUI;
using SpanJson;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Braroro;

internal sealed class BraroroLK : IAsyncDisposable
{
    private static readonly Regex BraroroBreakPatern = new("<br\\s*/?>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex BraroroLinkPattern = new(@"<a\s+[^>]*?href\s*=\s*[""'](?<url>[^""']+)[""'][^>]*>(?<inner>.*?)</a>", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex BraroroHtmlTagPattern = new("<.*?>", RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Both lazies are static, so every instance shares one teams object and one socket processor;
    /// DisposeAsync only unsubscribes from the socket and never disposes it.
    /// </summary>
    private static readonly Lazy<BraroroTeams> BraroroTeamsSource = new(() => new BraroroTeams());
    private static readonly Lazy<BraroroSocketProcessor> BraroroSocketSource = new(() => new BraroroSocketProcessor());
    /// <summary>
    /// Process-wide 0/1 flag, read and written only through Interlocked, so the
    /// leverage-unavailable toast is published at most once until it is reset.
    /// </summary>
    private static int RiskTiersLoadFailedNotified;

    internal readonly Lock MessagesLocker = new();
    /// <summary>
    /// Every database save of the message list goes through this executor and never runs inline on
    /// the caller's thread.
    /// </summary>
    private readonly DeferredExecutor dbExecutor = new(1000);
    private readonly Lock initializationLocker = new();
    /// <summary>
    /// Single-slot gate that lets only one LoadFromServerPeriodicServicesAsync run at a time; a
    /// later caller skips its run rather than waiting.
    /// </summary>
    private readonly SemaphoreSlim periodicSyncLocker = new(1, 1);

    private CancellationTokenSource? aLKCancelationSource;
    private Task? periodicSyncTask;

    /// <summary>
    /// Set to 1 while ReadAllMessagesAsync is running, so overlapping calls return false at once.
    /// </summary>
    private int messagesLoadStateFlag;
    private ExchangeProxy? proxyLKSource;
    /// <summary>
    /// Set to 1 while ReturnProxy is running; ReInitializeLnConnecitonAsync polls it to wait for
    /// the running attempt to end.
    /// </summary>
    private int lkInitializationStateFlag;
    private CancellationTokenSource? currentInitializationCancellationSource;

    /// <summary>
    /// Cancellation source of the periodic services run in progress, if any; StopPendingOperations
    /// cancels it, and the run clears it when it finishes.
    /// </summary>
    private CancellationTokenSource? stateWriteCts;

    internal BraroroLK(BraroroSignatureService? signatureService = null)
    {
        SignatureService = signatureService ?? new();
        MessagesSource = [];
        // CloudConfig gets this instance and UserLimits gets LoadUserLimitsCoreAsync, so both work
        // with the credentials held here.
        CloudConfig = new BraroroCloudConfig(this);
        UserLimits = new BraroroUserLimitsService(LoadUserLimitsCoreAsync);
        UserLimits.PropertyChanged += OnUserLimitsCorePropertyChanged;
        CloudConfig.SynchronizationStateChanged += CloudConfigOnSynchronizationStateChanged;
        // The language and socket subscriptions are removed again in DisposeAsync.
        ProgramCore.Localizer.OnLanguageChanged += LocalizerOnOnLanguageChanged;
        BraroroSocket.OnReconnected += BraroroSocketOnReconnected;
    }

    public AppAuthorizationServerType ServerType { get; private set; }

    internal string ApiKey { get; private set; } = string.Empty;
    internal string SecretKey { get; private set; } = string.Empty;
    internal string UserID { get; set; } = string.Empty;
    internal BraroroSignatureService SignatureService { get; init; }
    internal List<MessageRecord> MessagesSource { get; private set; }
    internal BraroroTeams BraroroTeams => BraroroTeamsSource.Value;
    internal BraroroSocketProcessor BraroroSocket => BraroroSocketSource.Value;
    internal BraroroCloudConfig CloudConfig { get; }
    internal BraroroUserLimitsService UserLimits { get; }
    internal bool InitialConnection { get; private set; } = true;

    internal ExchangeProxy? Proxy
    {
        get => proxyLKSource;
        set
        {
            // An equal proxy is ignored. When no proxy is set yet, the setter always goes on, even
            // for null.
            if (proxyLKSource is not null && proxyLKSource.Equals(value))
            {
                return;
            }

            // Stores the proxy ID (or null) in the general config so LoadFromDB can restore it on
            // the next start.
            ProgramCore.ConfigManager.General.ProxyLkId = value is null ? null : value.ID.ToString();
            proxyLKSource = value;
            // No reconnection during program start-up; in the crypto product it also waits until
            // user data is loaded. Otherwise the connection and the density and history clients
            // are rebuilt to use the new proxy.
            if (!ProgramCore.IsInitiallizing)
            {
                if (!ProductContext.Current.IsCrypto || ProgramCore.IsUserDataLoaded)
                {
                    _ = TradingCore.BraroroLK.ReInitializeLnConnecitonAsync();
                    TradingCore.DensityLifetimeClient.ReInitializeClient();
                    TradingCore.HistoryClient.ReInitializeClient();
                }
            }
        }
    }

    internal bool HasUnviewedMessages
    {
        get
        {
            // PeriodicSync changes the list on a background thread, so every read takes
            // MessagesLocker.
            using (MessagesLocker.EnterScope())
            {
                return MessagesSource.Exists(x => !x.IsSeen);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels polling first, then awaits the polling task so that no cycle is still running
        // when the rest is torn down; an OperationCanceledException from it is expected.
        aLKCancelationSource?.CancelAsync().ConfigureAwait(false);
        if (periodicSyncTask is not null)
        {
            try
            {
                await periodicSyncTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.BraroroMessagesException, e);
            }
        }

        aLKCancelationSource?.Dispose();
        ProgramCore.Localizer.OnLanguageChanged -= LocalizerOnOnLanguageChanged;
        UserLimits.PropertyChanged -= OnUserLimitsCorePropertyChanged;
        BraroroSocket.OnReconnected -= BraroroSocketOnReconnected;
        // Cancels any running initialization or periodic services run before cloud config sync is
        // stopped and the executor is disposed.
        StopPendingOperations();
        CloudConfig.StopPeriodicSync(true);
        dbExecutor.Dispose();
    }

    internal async static Task<AuthorizeResult?> AuthorizeUserAsync(NetworkCredential credential)
    {
        return await BraroroAuthorizer.AuthorizeAsync(credential).ConfigureAwait(false);
    }

    /// <summary>
    /// These wrappers pass ApiKey and SecretKey as they are at the moment of the call, so a later
    /// SetServiceCredentials does not affect a request already sent.
    /// </summary>
    internal async Task<BraroroExchangeCredentialValidationResult> ValidateApiKeyAsync(ExchangeType exchangeType, string key, CancellationTokenSource cancellationToken)
    {
        return await BraroroAPIKeyValidator.ValidateAsync(exchangeType, key, ApiKey, SecretKey, null, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<bool?> ValidateAsterReferralAsync(string publicWallet, CancellationTokenSource cancellationToken)
    {
        return await BraroroAPIKeyValidator.ValidateAsterReferralAsync(publicWallet, ApiKey, SecretKey, null, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<BraroroLeveragesResponse?> LoadRiskTiersAsync(ExchangeType exchange, CancellationTokenSource cancellationToken)
    {
        return await BraroroLeveragesProcessor.LoadRiskTiersAsync(exchange, ApiKey, SecretKey, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<bool> LoadRMSBlockAsync(BraroroMultiEndpointApiClient client, CancellationTokenSource cancellationToken)
    {
        return await BraroroRMS.LoadRMSBlockAsync(client, ApiKey, SecretKey, cancellationToken).ConfigureAwait(false);
    }

    internal void NotifyRiskTiersLoadFailedOnce()
    {
        // CompareExchange writes 1 only when the flag is 0, so among concurrent callers exactly
        // one publishes the toast.
        if (Interlocked.CompareExchange(ref RiskTiersLoadFailedNotified, 1, 0) != 0)
        {
            return;
        }

        ProgramCore.Notifier.PublishToast(AppNotification.LeverageUnavailableNotification);
    }

    internal void ResetRiskTiersLoadFailedNotification()
    {
        Interlocked.Exchange(ref RiskTiersLoadFailedNotified, 0);
    }

    internal async Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationToken = null)
    {
        return await BraroroLeveragesProcessor.SetLeverageAsync(symbol, leverage, ApiKey, SecretKey, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<bool> ReadMessageAsync(MessageRecord message, bool setAsViewed)
    {
        // The local state changes only if the server accepted the read and the caller asked for
        // the message to be marked as viewed.
        var result = await BraroroMessagesService.ReadMessagesAsync(message.ID, ApiKey, SecretKey).ConfigureAwait(false);
        if(result && setAsViewed)
        {
            message.IsSeen = true;
            dbExecutor.Execute(SaveMessageToDBAsync);
            using (MessagesLocker.EnterScope())
            {
                // The indicator is cleared only when no unseen message remains; otherwise it stays
                // on.
                if(MessagesSource.TrueForAll(x => x.IsSeen))
                {
                    ShowUnviewedMessages(false);
                }
            }
        }

        return result;
    }

    internal async Task<bool> ReadAllMessagesAsync()
    {
        // Exchange returns the old value, so a second call while one is running sees 1 and returns
        // false without contacting the server.
        if (Interlocked.Exchange(ref messagesLoadStateFlag, 1) == 1)
        {
            return false;
        }

        try
        {
            await Task.Delay(2000).ConfigureAwait(false);
            bool result = await BraroroMessagesService.ReadMessagesAsync(ApiKey, SecretKey).ConfigureAwait(false);
            if (result)
            {
                using (MessagesLocker.EnterScope())
                {
                    // The predicate assigns true and returns that value, so TrueForAll never stops
                    // early and every record is marked seen.
                    MessagesSource.TrueForAll(x => x.IsSeen = true);
                }

                dbExecutor.Execute(SaveMessageToDBAsync);
                ShowUnviewedMessages(false);
            }

            return result;
        }
        finally
        {
            // Reset in finally, so a failed or throwing server call does not leave later calls
            // blocked.
            Interlocked.Exchange(ref messagesLoadStateFlag, 0);
        }
    }

    internal void SetServiceCredentials(string apiKey, string secretKey)
    {
        // Ordinal compare: only a changed key cancels pending work and stops cloud config sync,
        // while the secret is replaced either way. No reconnection is started here.
        if (!string.Equals(ApiKey, apiKey, StringComparison.Ordinal))
        {
            StopPendingOperations();
            CloudConfig.StopPeriodicSync(true);
        }

        ApiKey = apiKey;
        SecretKey = secretKey;
    }

    internal void Init()
    {
        // Starts the staged connection without awaiting it, then starts the ten-minute message
        // polling on its own cancellation source.
        _ = ReturnProxy();

        aLKCancelationSource = new();
        periodicSyncTask = Task.Run(PeriodicSync, aLKCancelationSource.Token);
    }

    internal void LoadFromDB()
    {
        ProgramCore.LogManager.Logging(AppNotification.BraroroLKLoading);
        using (ExchangeDBContext dbContext = new())
        {
            GetServerDataFromDB(dbContext);
            // Assigning through the setter saves the proxy ID back and, outside start-up, triggers
            // a reconnection.
            Proxy = ProgramCore.ConfigManager.Proxies[ProgramCore.ConfigManager.General.ProxyLkId];
            ProgramCore.LogManager.Logging(AppNotification.BraroroLKLoaded);
        }
    }

    internal async Task ReInitializeLnConnecitonAsync()
    {
        // Cancels the running attempt's source so that it ends sooner. The loop is an atomic read
        // of the flag and waits in 100 ms steps until the attempt has left its finally block, so
        // the new ReturnProxy is not rejected by the guard.
        StopPendingOperations();
        while (Interlocked.CompareExchange(ref lkInitializationStateFlag, 0, 0) != 0)
        {
            await Task.Delay(100).ConfigureAwait(false);
        }

        _ = await ReturnProxy().ConfigureAwait(false);
    }

    internal async Task<bool> SendCloudConfigSnapshotToServerAsync(BraroroCloudConfigSectionType sectionsToSend)
    {
        bool result = await CloudConfig.SendSnapshotToServerAsync(sectionsToSend).ConfigureAwait(false);
        return result;
    }

    internal async Task<BraroroCloudConfigFullSyncResult?> LoadCloudConfigSnapshotFromServerAsync(BraroroCloudConfigSectionType sectionsToLoad)
    {
        var result = await CloudConfig.FullSyncWaitedAsync(sectionsToLoad).ConfigureAwait(false);
        return result;
    }

    internal void ApplyCloudConfigSnapshot(BraroroCloudConfigSectionType sectionsToApply, ExchangeType exchange)
    {
        // Only the LEVELS flag is acted on; other section flags passed here have no effect.
        if (sectionsToApply.HasFlag(BraroroCloudConfigSectionType.LEVELS))
        {
            CloudConfig.ApplyLevelsSnapshot(exchange);
        }
    }

    internal async Task<bool> UpdateCloudConfigSettingsAsync(BraroroCloudConfigSettingsRequest settings, CancellationTokenSource cancellationToken)
    {
        bool result = await CloudConfig.UpdateSettingsAsync(settings, cancellationToken).ConfigureAwait(false);
        return result;
    }

    private async Task<BraroroUserLimits?> LoadUserLimitsCoreAsync()
    {
        // Key and server type are captured before the request so a response can be checked against
        // them afterwards.
        string apiKeyAtRequest = ApiKey;
        AppAuthorizationServerType serverTypeAtRequest = ServerType;

        if (string.IsNullOrEmpty(apiKeyAtRequest))
        {
            throw new InvalidOperationException(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
        }

        // A single 15-second timeout covers both the request and the reading of the body.
        using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

        using HttpResponseMessage? response = await CloudConfig.GetApiClient().SendSignedAsync(
                "/v1/users/limits/",
                string.Empty,
                servicePublicKey: apiKeyAtRequest,
                serviceSecretKey: SecretKey,
                method: HttpMethod.Get,
                signatureVersion: BraroroSignatureVersion.V2,
                cancellationToken: cancellationTokenSource.Token)
            .ConfigureAwait(false);

        // If the credentials or server type changed while the request was in flight, the result
        // belongs to the old session and is discarded by throwing cancellation.
        if (!string.Equals(apiKeyAtRequest, ApiKey, StringComparison.Ordinal) || serverTypeAtRequest != ServerType)
        {
            throw new OperationCanceledException();
        }

        // A null response and any non-success status are both reported as a connection failure.
        if (response?.IsSuccessStatusCode != true)
        {
            throw new HttpRequestException(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
        }

        byte[] rawResponse = await response.Content.ReadAsByteArrayAsync(cancellationTokenSource.Token).ConfigureAwait(false);
        return JsonSerializer.Generic.Utf8.Deserialize<BraroroUserLimits>(rawResponse);
    }

    private async Task<bool> ReturnProxy()
    {
        // Only one initialization may run; a concurrent call returns false at once, without
        // cancelling the running one.
        if (Interlocked.Exchange(ref lkInitializationStateFlag, 1) == 1)
        {
            return false;
        }

        StopPendingOperations();
        using CancellationTokenSource initializationCancellationSource = new();
        // The source is published under the lock that StopPendingOperations also takes, so a stop
        // request either sees this source or runs before it exists.
        using (initializationLocker.EnterScope())
        {
            currentInitializationCancellationSource = initializationCancellationSource;
        }

        // Credentials are captured once, so every stage of this attempt uses the same pair even if
        // SetServiceCredentials runs meanwhile.
        string apiKey = ApiKey;
        string secretKey = SecretKey;

        // Passes the three stage functions, a callback that logs each reconnect attempt with the
        // service and its delay in seconds, and a condition that turns false once cloud config
        // initialization has been rejected.
        BraroroLkInitialization connectionSetup = new(StartBraroroLkConnectionAsync, TryInitializeCloudConfigAsync, StartBraroroTeamsConnectionAsync, static (service, exception, delay) =>
        {
            if (exception is not null)
            {
                ProgramCore.LogManager.Logging(AppNotification.BraroroLKConnectionException, exception);
            }

            ProgramCore.LogManager.Logging(AppNotification.BraroroLKServiceReConnecting, [service, delay.TotalSeconds]);
        }, null, () => !CloudConfig.IsInitializationRejected);

        try
        {
            var result = await connectionSetup.RunAsync(initializationCancellationSource.Token).ConfigureAwait(false);
            return result;
        }
        catch (OperationCanceledException) when (initializationCancellationSource.IsCancellationRequested)
        {
            CloudConfig.StopPeriodicSync(true);
            return false;
        }
        finally
        {
            using (initializationLocker.EnterScope())
            {
                // A newer attempt may already have replaced the reference, so it is cleared only
                // if it still points at this attempt's source.
                if (ReferenceEquals(currentInitializationCancellationSource, initializationCancellationSource))
                {
                    currentInitializationCancellationSource = null;
                }
            }

            // Cleared after the first attempt whether it succeeded, failed or was cancelled.
            InitialConnection = false;
            Interlocked.Exchange(ref lkInitializationStateFlag, 0);
        }

        async Task<bool> StartBraroroLkConnectionAsync(CancellationToken token)
        {
            using BraroroMultiEndpointApiClient client = new();
            // The stages pass initializationCancellationSource itself to the service calls, so
            // StopPendingOperations also reaches work nested inside them.
            if (!await LoadRMSBlockAsync(client, initializationCancellationSource).ConfigureAwait(false))
            {
                return false;
            }

            token.ThrowIfCancellationRequested();

            var result = await BraroroSocket.Initialize(apiKey, secretKey, initializationCancellationSource).ConfigureAwait(false);

            token.ThrowIfCancellationRequested();

            if (result)
            {
                // After a successful socket start the cached user limits are invalidated so they
                // are loaded again.
                UserLimits.Invalidate();
            }

            return result;
        }

        Task<bool> TryInitializeCloudConfigAsync(CancellationToken token)
        {
            return InitializeCloudConfigAsync(initializationCancellationSource);
        }

        async Task<bool> StartBraroroTeamsConnectionAsync(CancellationToken token)
        {
            using BraroroMultiEndpointApiClient client = new();
            ProgramCore.LogManager.Logging(AppNotification.BraroroTeamConnecting);

            var result = await BraroroTeams.Initialize(client, apiKey, secretKey, initializationCancellationSource).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            if (result)
            {
                BraroroTeams.RaiseInitialized();

                ProgramCore.LogManager.Logging(AppNotification.BraroroTeamConnected);
            }

            return result;
        }
    }

    private Task<bool> InitializeCloudConfigAsync(CancellationTokenSource cancellationSource)
    {
        return CloudConfig.InitializeAsync(cancellationSource);
    }

    private async Task PeriodicSync()
    {
        TimeSpan period = TimeSpan.FromMinutes(10);
        CancellationToken? token = aLKCancelationSource?.Token;
        while (token.HasValue && !token.Value.IsCancellationRequested)
        {
            try
            {
                var response = await BraroroMessagesService.LoadMessagesAsync(ApiKey, SecretKey, token.Value).ConfigureAwait(false);
                if (response is not null && response.Messsages is not null)
                {
                    List<MessageRecord> loadedMessages = [];
                    foreach (var message in response.Messsages)
                    {
                        // Break tags become newlines. Only the first anchor's href and inner text
                        // are kept as the link, and every anchor is removed from the text together
                        // with its inner text. Any tag left over is stripped. Example: "Hi<br><a
                        // href='x'>Go</a>" gives text "Hi\n", url "x", urlText "Go".
                        string text = BraroroBreakPatern.Replace(message.Content ?? string.Empty, "\n");
                        string url = string.Empty;
                        string urlText = string.Empty;
                        text = BraroroLinkPattern.Replace(text, match =>
                        {
                            if (string.IsNullOrEmpty(url))
                            {
                                url = match.Groups["url"].Value.Trim();
                                urlText = match.Groups["inner"].Value.Trim();
                            }

                            return string.Empty;
                        });
                        text = BraroroHtmlTagPattern.Replace(text, string.Empty);
                        loadedMessages.Add(new MessageRecord(message.ID, message.Timestamp, text, url, urlText, false));
                    }

                    if (loadedMessages.Count > 0)
                    {
                        using (MessagesLocker.EnterScope())
                        {
                            // The set of known IDs also drops duplicates within the same batch.
                            // New records are inserted at the front, and the sort then orders the
                            // whole list newest first by CreateDate.
                            HashSet<Guid> knownIds = [.. MessagesSource.Select(x => x.ID)];
                            foreach (var record in loadedMessages)
                            {
                                if (knownIds.Add(record.ID))
                                {
                                    MessagesSource.Insert(0, record);
                                }
                            }

                            MessagesSource.Sort((first, second) => second.CreateDate.CompareTo(first.CreateDate));
                        }

                        // This runs whenever the response held at least one message, whether or
                        // not any of them was new: it shows the first loaded message, saves the
                        // list and turns the unread indicator on.
                        ProgramCore.DockingManager.ActiveWindow?.ShowMessage(loadedMessages[0]);
                        dbExecutor.Execute(SaveMessageToDBAsync);
                        ShowUnviewedMessages(true);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends polling. Any other error is logged, and the loop waits for the
                // next period.
                break;
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.BraroroMessagesException, e);
            }

            try
            {
                await Task.Delay(period, token.Value).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task LoadFromServerPeriodicServicesAsync()
    {
        // A zero timeout makes this a try-enter: if a run is already in progress, this call
        // returns at once.
        if (!await periodicSyncLocker.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }

        CancellationTokenSource periodicCancellationSource = new();
        // Published so StopPendingOperations can cancel this run.
        stateWriteCts = periodicCancellationSource;
        try
        {
            // Exponential backoff from 2 s with jitter, capped at 60 s, with up to 5 retries after
            // the first attempt, so roughly 2, 4, 8, 16 and 32 s before jitter. An exception and a
            // false result both count as failures.
            RetryStrategyOptions<bool> retryOptions = new()
            {
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true,
                Delay = TimeSpan.FromSeconds(2),
                MaxDelay = TimeSpan.FromSeconds(60),
                MaxRetryAttempts = 5,
                ShouldHandle = new PredicateBuilder<bool>().Handle<Exception>().HandleResult(result => !result),
                OnRetry = static args =>
                {
                    ProgramCore.LogManager.Logging(AppNotification.SocketConnectionTimeout, ["Braroro", args.RetryDelay.TotalSeconds]);
                    return default;
                }
            };

            await new ResiliencePipelineBuilder<bool>().AddRetry(retryOptions).Build().ExecuteAsync(async pollyToken =>
            {
                bool result = await LoadRMSBlockAsync(null!, periodicCancellationSource).ConfigureAwait(false);
                if (!result)
                {
                    return result;
                }

                result = await InitializeCloudConfigAsync(periodicCancellationSource).ConfigureAwait(false);
                // A rejected cloud config initialization counts as success, so the pipeline stops
                // retrying a request the server turned down.
                if (CloudConfig.IsInitializationRejected)
                {
                    return true;
                }

                return result;
            }, periodicCancellationSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears the field only if it still holds this run's source, so a newer run's source
            // is not wiped out.
            Interlocked.CompareExchange(ref stateWriteCts, null, periodicCancellationSource);
            periodicCancellationSource.Dispose();
            periodicSyncLocker.Release();
        }
    }

    private void GetServerDataFromDB(ExchangeDBContext dbContext)
    {
        // Only messages created in the current local calendar year are loaded.
        var messages = dbContext.Messages.AsNoTracking()
            .Where(messageRecordDB => messageRecordDB.CreateDate.Year == DateTime.Now.Year).ToList();
        if (messages.Count > 0)
        {
            List<MessageRecord> messageRecords = [];

            foreach (var message in messages)
            {
                messageRecords.Add(message.GetSource());
            }

            if (messageRecords.Count > 0)
            {
                using (MessagesLocker.EnterScope())
                {
                    // Records are appended newest first, after whatever the list already holds.
                    MessagesSource.AddRange(messageRecords.OrderByDescending(x => x.CreateDate));
                }
            }
        }
    }

    private void SaveMessageToDBAsync()
    {
        ExchangeDBContext? dbContext = null;
        IDbContextTransaction? dbTransaction = null;
        try
        {
            // The whole table is replaced in one transaction. ExecuteDelete removes every stored
            // row at once, the current list is inserted, and a failure anywhere logs the error and
            // rolls back, so the old rows remain.
            dbContext = new();
            dbTransaction = dbContext.Database.BeginTransaction();
            dbContext.Messages.ExecuteDelete();

            FillDBMessagesFromSourceAsync(dbContext);
            dbContext.SaveChanges();
            dbTransaction.Commit();

        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.DBSavingExchangeConnectionsError, exception);
            DBUtility.Rollback(dbTransaction, DBUtility.RollbackType.ExchangeStorage);
        }
        finally
        {
            dbTransaction?.Dispose();
            // The connection is closed only if it was left open, and the context is disposed after
            // that.
            if (dbContext is not null && dbContext.Database.GetDbConnection().State == System.Data.ConnectionState.Open)
            {
                dbContext.Database.CloseConnection();
            }

            dbContext?.Dispose();
        }
    }

    private void FillDBMessagesFromSourceAsync(ExchangeDBContext dbContext)
    {
        // The snapshot is taken under the lock so polling cannot change the list while it is
        // enumerated.
        using (MessagesLocker.EnterScope())
        {
            List<DBMessageRecord> messageRecords = [.. MessagesSource.Select(record => new DBMessageRecord(record))];
            dbContext.AddRange(messageRecords);
        }
    }

    private void ShowUnviewedMessages(bool show)
    {
        // View models are tied to the UI thread, so the flag is set there on every main window
        // that has a view model.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var window in ProgramCore.DockingManager.GetMainWindows())
            {
                if (window.ViewModel is not null)
                {
                    window.ViewModel.HasMessages = show;
                }
            }
        }, DispatcherPriority.Default);

    }

    private void StopPendingOperations()
    {
        // Taking the same lock as ReturnProxy keeps this from racing with an attempt that is
        // publishing or clearing its source. Cached user limits are reset as well.
        using (initializationLocker.EnterScope())
        {
            stateWriteCts?.Cancel();
            currentInitializationCancellationSource?.Cancel();
            currentInitializationCancellationSource = null;
            UserLimits.Reset();
        }
    }

    private void LocalizerOnOnLanguageChanged(object? sender, string e)
    {
        // Same rule as the Proxy setter: in the crypto product nothing is reconnected until user
        // data is loaded.
        if (ProductContext.Current.IsCrypto && !ProgramCore.IsUserDataLoaded)
        {
            return;
        }

        _ = ReInitializeLnConnecitonAsync();
    }

    private void OnUserLimitsCorePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to Limits refreshes the level limit; other property changes are ignored.
        if (string.Equals(e.PropertyName, nameof(BraroroUserLimitsService.Limits), StringComparison.Ordinal))
        {
            CloudConfig.RefreshLevelLimit();
        }
    }

    private void CloudConfigOnSynchronizationStateChanged(object? sender, EventArgs e)
    {
        // Posted to the UI thread because the event can be raised from background sync work.
        Dispatcher.UIThread.Post(() =>
        {
            ProgramCore.ConfigManager.General.UpdateLevelSyncState();
        }, DispatcherPriority.Default);
    }

    private void BraroroSocketOnReconnected(object? sender, EventArgs e)
    {
        // After a socket reconnect the limits are loaded again and the LoadRMSBlockAsync and cloud
        // config sequence is rerun with retries, without awaiting it.
        UserLimits.Invalidate();
        _ = LoadFromServerPeriodicServicesAsync();
    }
}
