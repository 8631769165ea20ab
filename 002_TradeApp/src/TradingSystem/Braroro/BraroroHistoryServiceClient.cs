/*
 * Fetches cluster and kline history from a set of history servers over gRPC. Each request goes to
 * the first server whose discovered exchange list contains the symbol's base exchange. Discovery
 * runs in the background through LoadSupportedExchanges, and both request paths await that task
 * through GetServerAddressesAsync before choosing a server. Servers that did not answer are polled
 * again with a doubling delay until a newer discovery round starts. For each server, one semaphore
 * caps concurrent calls and two sliding-window limiters cap request rates, all kept in
 * dictionaries guarded by a single lock. Each request tries the stream client first, then falls
 * back to a direct streaming gRPC call, maps the outcome to a fetch status, and lets the public
 * methods retry retryable statuses through a resilience pipeline.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading.RateLimiting;
using Grpc.Core;
using Grpc.Net.Client;
using TradeApp.Core.Enums;
using TradeApp.Core.Net;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.History;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;
using Braroro.HistoryService.Protos;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Braroro;

/// <summary>
/// gRPC-клиент Braroro HistoryService с ограничением нагрузки на history-серверы.
/// </summary>
internal sealed class BraroroHistoryServiceClient : IDisposable
{
    /// <summary>
    /// Максимальное число параллельных gRPC-запросов к одному серверу.
    /// </summary>
    private const int GrpcParallelRequestLimit = 6;

    /// <summary>
    /// Допустимое число запросов кластеров за окно ограничителя.
    /// </summary>
    private const int MaxClusterRequestPerSecond = 2;

    /// <summary>
    /// Допустимое число запросов свечей за окно ограничителя.
    /// </summary>
    private const int MaxKlineRequestPerSecond = 5;

    /// <summary>
    /// Окно ограничителей частоты запросов к серверу.
    /// </summary>
    private static readonly TimeSpan RateLimitWindow = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Таймаут gRPC-вызова получения поддерживаемых бирж.
    /// </summary>
    private static readonly TimeSpan SupportedExchangesRequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Базовый интервал ожидания перед повторной проверкой поддерживаемых бирж недоступного сервера.
    /// </summary>
    private static readonly TimeSpan DiscoveryRetryBaseDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Максимальный интервал ожидания перед повторной проверкой поддерживаемых бирж недоступного сервера.
    /// </summary>
    private static readonly TimeSpan DiscoveryRetryMaxDelay = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Concurrency gate per server address, created with GrpcParallelRequestLimit permits.
    /// AddServerRateLimiter always fills this dictionary and both limiter dictionaries together
    /// under the lock, so a key found here is also present in the other two. Keys use ordinal
    /// comparison, so addresses that differ only in case get separate limits.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _serverConcurrencySlimDict = new(StringComparer.Ordinal);

    /// <summary>
    /// Cluster limiter per server: MaxClusterRequestPerSecond permits per one-second window split
    /// into 5 segments of 200 ms. Up to 100 waiting callers are queued oldest first.
    /// </summary>
    private readonly Dictionary<string, SlidingWindowRateLimiter>
        _clusterSlidingWindowRateLimiterDict = new(StringComparer.Ordinal);

    /// <summary>
    /// Kline limiter per server: MaxKlineRequestPerSecond permits per one-second window split into
    /// 10 segments of 100 ms. It uses the same queue settings as the cluster limiter.
    /// </summary>
    private readonly Dictionary<string, SlidingWindowRateLimiter>
        _klineSlidingWindowRateLimiterDict = new(StringComparer.Ordinal);

    /// <summary>
    /// Guards the three per-server dictionaries. It is also taken while WatchUnavailableServerAsync
    /// replaces ServerAddresses. GetServerResources holds it while calling AddServerRateLimiter,
    /// which enters it again on the same thread.
    /// </summary>
    private readonly Lock _serverResourcesSync = new();

    /// <summary>
    /// Receives a lambda that reads _httpClient on each use instead of a captured instance, so it
    /// picks up the client that ReInitializeClient creates.
    /// </summary>
    private readonly BraroroHistoryStreamClient _streamClient;

    /// <summary>
    /// Not readonly because ReInitializeClient replaces it. The stream client, every fallback
    /// channel and every discovery channel share it.
    /// </summary>
    private HttpClient _httpClient;

    /// <summary>
    /// Set by Dispose. Core requests and discovery check it and throw ObjectDisposedException, and
    /// retry loops use it as their exit condition.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Starts completed, so if discovery was never started GetServerAddressesAsync returns the
    /// current ServerAddresses at once.
    /// </summary>
    private Task _loadSupportedExchangesTask = Task.CompletedTask;

    /// <summary>
    /// Discovery round counter. Each LoadSupportedExchangesCore run increments it after publishing
    /// its map, and any retry loop started for an older value stops.
    /// </summary>
    private int _discoveryGeneration;

    /// <summary>
    /// Создание клиента истории и подготовка состояния ограничения нагрузки.
    /// </summary>
    public BraroroHistoryServiceClient()
    {
        _streamClient = new BraroroHistoryStreamClient(() => _httpClient);
        // Creates the HTTP client only after the stream client exists; the stream client reads the
        // field lazily, so it never sees it unassigned.
        InitializeHttpClient();
    }

    /// <summary>
    /// Адреса history-серверов и поддерживаемые ими биржи.
    /// </summary>
    public Dictionary<string, List<ExchangeType>> ServerAddresses { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Освобождение каналов, HTTP-клиента и внутренних семафоров.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls return here without disposing anything twice.
        if (_disposed) return;
        // Setting the flag before releasing resources makes new core requests throw and makes the
        // retry loops stop at their next check.
        _disposed = true;
        _streamClient.Dispose();
        // The limiters are disposed under the same lock that GetServerResources and
        // AddServerRateLimiter take, so neither can hand out or add an entry halfway through this
        // cleanup.
        using (_serverResourcesSync.EnterScope())
        {
            foreach (var concurrencySlim in _serverConcurrencySlimDict.Values) concurrencySlim.Dispose();
            foreach (var rateLimiter in _clusterSlidingWindowRateLimiterDict.Values) rateLimiter.Dispose();
            foreach (var rateLimiter in _klineSlidingWindowRateLimiterDict.Values) rateLimiter.Dispose();
            _serverConcurrencySlimDict.Clear();
            _clusterSlidingWindowRateLimiterDict.Clear();
            _klineSlidingWindowRateLimiterDict.Clear();
        }

        // The HTTP client is disposed last, after the stream client that reads it.
        _httpClient.Dispose();
    }

    /// <summary>
    /// Выполнение запроса истории кластеров с повторами через политику устойчивости.
    /// </summary>
    /// <param name="symbol">Символ графика.</param>
    /// <param name="timeframe">Таймфрейм запроса.</param>
    /// <param name="update">Callback для обработки полученных данных.</param>
    /// <param name="cancellationToken">Токен остановки запроса.</param>
    /// <returns>
    /// Сводный результат ответа сервера (<see cref="BraroroClusterHistoryFetchResult"/>), либо
    /// <see langword="null"/>, если запрос был отменён или завершился необработанной ошибкой до получения ответа.
    /// </returns>
    public async Task<BraroroClusterHistoryFetchResult?> GetClustersRequest(Symbol symbol, TimeFrame timeframe,
        Action<IEnumerable<ClusterProto>> update, CancellationToken cancellationToken)
    {
        // Stays null only if no attempt returned before an exception ended the pipeline, for
        // example a cancellation before the first call or a rate-limit HttpIOException from the
        // core method.
        BraroroClusterHistoryFetchResult? response = null;
        try
        {
            // The lambda ignores the pipeline-supplied token and uses the caller's
            // cancellationToken for both the check and the core call.
            await PollyPolicies.RequestHistoryPipeline.ExecuteAsync(async token =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                response = await GetClustersCoreAsync(symbol, timeframe, update, cancellationToken)
                    .ConfigureAwait(false);
                // A Canceled result is turned into an exception so the pipeline stops at once. The
                // catch below swallows it, and response still holds that Canceled result.
                if (response.Status == BraroroHistoryFetchStatus.Canceled)
                    throw new OperationCanceledException(response.Message);
                // Success or a non-retryable failure, such as AuthError from code 403, ends the
                // attempts and is returned as is. Any other status, for example NotReady from code
                // 204 or Timeout, is thrown as a plain Exception so the pipeline tries again.
                if (response.Status == BraroroHistoryFetchStatus.Success || !IsRetryable(response.Status))
                    return true;
                throw new Exception(response.Message);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Reached when the pipeline gives up. The last exception is logged, and response holds
            // the last attempt's failed result, for example a Timeout status.
            LogManager.Logging(AppNotification.UnhandledException, ex);
        }

        return response;
    }

    /// <summary>
    /// Выполнение запроса истории свечей с повторами через политику устойчивости.
    /// </summary>
    /// <param name="symbol">Символ графика.</param>
    /// <param name="interval">Внутренний интервал свечей.</param>
    /// <param name="startTime">Левая граница окна.</param>
    /// <param name="endTime">Правая граница окна.</param>
    /// <param name="asyncUpdate">Оповещение о получении порции свечей.</param>
    /// <param name="cancellationToken">Токен остановки запроса.</param>
    /// <returns>
    /// Сводный результат ответа сервера (<see cref="BraroroKlinesHistoryFetchResult"/>), либо
    /// <see langword="null"/>, если запрос завершился необработанной ошибкой до получения ответа.
    /// </returns>
    public async Task<BraroroKlinesHistoryFetchResult> GetKlinesRequest(Symbol symbol,
        global::Braroro.Enums.KlineIntervalType interval, long startTime, long? endTime,
        Action<Kline[], bool>? asyncUpdate, CancellationToken cancellationToken)
    {
        // Declared nullable because no attempt may have completed when an exception ends the
        // pipeline.
        BraroroKlinesHistoryFetchResult? response = null;
        try
        {
            await PollyPolicies.RequestHistoryPipeline.ExecuteAsync(async token =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                response = await GetKlinesCoreAsync(symbol, interval, startTime, endTime, asyncUpdate,
                    cancellationToken).ConfigureAwait(false);
                if (response.Status == BraroroHistoryFetchStatus.Canceled)
                    throw new OperationCanceledException(response.Message);
                // Same rule as the cluster path: only a failure whose status IsRetryable accepts
                // is thrown for another attempt.
                if (response.Status != BraroroHistoryFetchStatus.Success && IsRetryable(response.Status))
                    throw new Exception(response.Message);
                return true;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Unlike the cluster path, cancellation is rethrown to the caller as a new exception
            // that carries neither the message nor the token.
            throw new OperationCanceledException();
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.UnhandledException, ex);
        }

        // Still null if an exception escaped before the first core call returned, even though the
        // declared return type is not nullable.
        return response!;
    }

    /// <summary>
    /// Запуск фоновой загрузки поддерживаемых бирж для списка серверов.
    /// </summary>
    /// <param name="historyServerAddresses">Адреса history-серверов.</param>
    public void LoadSupportedExchanges(List<string> historyServerAddresses)
    {
        // Not awaited here. The task is kept so that every later request waits in
        // GetServerAddressesAsync until discovery finishes. A second call replaces the task that
        // later callers wait on.
        _loadSupportedExchangesTask = LoadSupportedExchangesCore(historyServerAddresses);
    }

    /// <summary>
    /// Ожидание фоновой загрузки поддерживаемых бирж и возврат доступных серверов.
    /// </summary>
    /// <returns>Карта доступных history-серверов и поддерживаемых ими бирж.</returns>
    public async Task<Dictionary<string, List<ExchangeType>>> GetServerAddressesAsync()
    {
        // Rethrows any exception from the discovery task. The map returned is whatever
        // ServerAddresses holds at this moment, and a retry loop may replace it later.
        await _loadSupportedExchangesTask.ConfigureAwait(false);
        return ServerAddresses;
    }

    /// <summary>
    /// Один запрос истории кластеров к первому серверу, поддерживающему биржу символа.
    /// </summary>
    private async Task<BraroroClusterHistoryFetchResult> GetClustersCoreAsync(Symbol symbol, TimeFrame timeframe,
        Action<IEnumerable<ClusterProto>> update, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Built before choosing a server because its Exchange field drives that choice, and its
        // fields are copied into the streaming request.
        var request = new GetClustersRequest
        {
            Version = "1.1",
            ApiKey = TradingCore.SymbolsManager.ServerApiKey,
            User = TradingCore.BraroroLK.UserID,
            Time = TradingCore.SymbolsManager.AuthorizeTimeStamp,
            // Биржа выбирается по базовому значению символа, сама рыночная группа передается отдельным полем.
            Exchange = (uint)symbol.Exchange.GetBaseExchangeType(),
            Market = (uint)symbol.Type,
            Symbol = symbol.Name,
            Interval = timeframe.GetDescription()
        };

        var serverAddresses = await GetServerAddressesAsync().ConfigureAwait(false);
        var exchangeValue = (int)request.Exchange;
        // Keeps every server whose exchange list contains the symbol's base exchange value, after
        // a round trip through uint and int.
        var addresses = serverAddresses.Where(address => address.Value.Contains((ExchangeType)exchangeValue))
            .Select(x => x.Key).ToList();
        if (addresses.Count == 0)
        {
            // With no matching server, a synthetic code 200 response with no clusters maps to a
            // Success holding an empty list. Callers see empty history, and the pipeline does not
            // retry.
            return ToClusterFetchResult(new GetClustersResponse { Code = 200 });
        }

        // Always the first match in dictionary enumeration order; the other matching servers are
        // not tried.
        var serverAddress = addresses[0];
        // Creates the limiters on demand for an address that is missing from the resource
        // dictionaries, for example when ServerAddresses was set from outside.
        var serverConcurrencySlimDict = GetServerResources(serverAddress);
        // Item2 is the cluster limiter. The lease is requested before the concurrency gate, so a
        // caller waiting here for a rate permit does not hold a concurrency slot.
        using var lease = await serverConcurrencySlimDict.Item2.AcquireAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // A lease is refused, for example, when more than 100 callers are already queued. The
        // exception is thrown outside the inner try, so it leaves this method and reaches the
        // pipeline.
        if (!lease.IsAcquired) throw new HttpIOException(HttpRequestError.ConfigurationLimitExceeded,
            "Rate limit exceeded");
        LogManager.Logging(AppNotification.BraroroHistoryServerGetClusters,
            [request.Exchange, request.Market, request.Symbol, request.Interval]);
        // Awaited before the try, so a cancelled wait never reaches the finally's Release and the
        // semaphore count stays balanced.
        await serverConcurrencySlimDict.Item1.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                // The stream client is tried first. A non-null result is returned directly, and a
                // null result sends the request down the direct gRPC path below.
                var result = await _streamClient.GetClustersAsync(serverAddress,
                    new StreamClustersRequest
                    {
                        Exchange = request.Exchange,
                        Market = request.Market,
                        Symbol = request.Symbol,
                        Interval = request.Interval
                    },
                    update, cancellationToken).ConfigureAwait(false);
                if (result is not null)
                {
                    return result;
                }

                // A new channel is created for each call over the shared HttpClient and disposed
                // in the finally. By default the channel does not dispose an HttpClient it was
                // given, so the shared client survives.
                var handler = new GrpcChannelOptions { HttpClient = _httpClient };
                var grpcChannel = GrpcChannel.ForAddress(serverAddress, handler);
                try
                {
                    var historyClient = new HistoryService.HistoryServiceClient(grpcChannel);
                    using var responseStream = historyClient.GetClusters(request, cancellationToken: cancellationToken);
                    GetClustersResponse? firstResponse = null;
                    var clusterByTime = new Dictionary<long, ClusterProto>();
                    await foreach (var chunk in responseStream.ResponseStream.ReadAllAsync(cancellationToken)
                                       .ConfigureAwait(false))
                    {
                        // The Code and Message of the first chunk stand for the whole stream.
                        firstResponse ??= chunk;

                        foreach (var cluster in chunk.Clusters)
                        {
                            // Провайдер может отдавать один timestamp несколькими частями,
                            // поэтому они объединяются до итогового сортированного списка.
                            if (!clusterByTime.TryGetValue(cluster.TimeMs, out var mergedCluster))
                            {
                                // A copy of the first part seen for a timestamp becomes the merged
                                // instance, and later parts append their levels to it.
                                clusterByTime.Add(cluster.TimeMs, cluster.Clone());
                            }
                            else
                            {
                                // For example, parts at TimeMs 1000 with levels [a, b] and then
                                // [c] produce one cluster with [a, b, c].
                                mergedCluster.Levels.AddRange(cluster.Levels);
                            }
                        }

                        // The callback receives each raw chunk as it arrives, before merging. A
                        // callback may therefore see the same timestamp in several calls, while
                        // the returned result holds one merged cluster per timestamp.
                        update(chunk.Clusters);
                    }

                    // A stream that ends with no chunks is reported as ServerError, which
                    // IsRetryable treats as retryable.
                    if (firstResponse is null)
                    {
                        return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError,
                            "Empty server response");
                    }

                    var mergedResponse = new GetClustersResponse
                    {
                        Code = firstResponse.Code,
                        Message = firstResponse.Message
                    };
                    // Merged clusters are sorted by ascending TimeMs. If the first chunk's Code
                    // was, say, 204, the mapping below discards these clusters and returns
                    // NotReady.
                    mergedResponse.Clusters.AddRange(clusterByTime.Values.OrderBy(x => x.TimeMs));
                    return ToClusterFetchResult(mergedResponse);
                }
                finally
                {
                    grpcChannel.Dispose();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Canceled);
            }
            catch (OperationCanceledException)
            {
                return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Timeout);
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled &&
                                          cancellationToken.IsCancellationRequested)
            {
                return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Canceled, ex.Message);
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled ||
                                          ex.StatusCode == StatusCode.DeadlineExceeded)
            {
                return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Timeout, ex.Message);
            }
            catch (RpcException ex)
            {
                return BraroroClusterHistoryFetchResult.Fail(GetFailureStatus(ex.StatusCode), ex.Message);
            }
            catch (HttpRequestException ex)
            {
                return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
            }
        }
        finally
        {
            // Runs on every path once WaitAsync has succeeded, including the stream-client return
            // and every failure return.
            serverConcurrencySlimDict.Item1.Release();
        }
    }

    /// <summary>
    /// Один запрос истории свечей к первому серверу, поддерживающему биржу символа.
    /// </summary>
    private async Task<BraroroKlinesHistoryFetchResult> GetKlinesCoreAsync(Symbol symbol,
        global::Braroro.Enums.KlineIntervalType interval, long startTime, long? endTime,
        Action<Kline[], bool>? asyncUpdate, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A null endTime is sent as ToMs = -1. Limit is never assigned, so it keeps its default
        // value, and that value is copied into the streaming request.
        var request = new GetKlinesRequest
        {
            Version = "1.1",
            ApiKey = TradingCore.SymbolsManager.ServerApiKey,
            User = TradingCore.BraroroLK.UserID,
            Time = TradingCore.SymbolsManager.AuthorizeTimeStamp,
            // Биржа выбирается по базовому значению символа, сама рыночная группа передается отдельным полем.
            Exchange = (uint)symbol.Exchange.GetBaseExchangeType(),
            Market = (uint)symbol.Type,
            Symbol = symbol.Name,
            Interval = interval.GetDescription(),
            FromMs = startTime,
            ToMs = endTime ?? -1
        };

        var serverAddresses = await GetServerAddressesAsync().ConfigureAwait(false);
        var exchangeValue = (int)request.Exchange;
        var addresses = serverAddresses.Where(address => address.Value.Contains((ExchangeType)exchangeValue))
            .Select(x => x.Key).ToList();
        if (addresses.Count == 0)
        {
            // As in the cluster path, having no matching server yields an empty Success, so the
            // pipeline does not retry.
            return ToKlinesFetchResult(new GetKlinesResponse { Code = 200 });
        }

        var serverAddress = addresses[0];
        var serverResources = GetServerResources(serverAddress);
        // Item3 is the kline limiter, with the same refusal behaviour as the cluster path.
        using var lease = await serverResources.Item3.AcquireAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        if (!lease.IsAcquired)
            throw new HttpIOException(HttpRequestError.ConfigurationLimitExceeded, "Rate limit exceeded");
        // Here the concurrency slot is taken before logging, and still before the try, so a
        // cancelled wait skips the Release.
        await serverResources.Item1.WaitAsync(cancellationToken).ConfigureAwait(false);
        LogManager.Logging(AppNotification.BraroroHistoryServerGetKlines,
            [request.Exchange, request.Market, request.Symbol, request.Interval]);
        try
        {
            try
            {
                // The stream client receives the interval and asyncUpdate so it can convert and
                // report klines itself. A null result falls through to the direct call.
                var result = await _streamClient.GetKlinesAsync(serverAddress,
                    new StreamKlinesRequest
                    {
                        Exchange = request.Exchange,
                        Market = request.Market,
                        Symbol = request.Symbol,
                        Interval = request.Interval,
                        FromMs = request.FromMs,
                        ToMs = request.ToMs,
                        Limit = request.Limit
                    },
                    interval, asyncUpdate, cancellationToken).ConfigureAwait(false);
                if (result is not null)
                {
                    return result;
                }

                var handler = new GrpcChannelOptions { HttpClient = _httpClient };
                var grpcChannel = GrpcChannel.ForAddress(serverAddress, handler);
                try
                {
                    var historyClient = new HistoryService.HistoryServiceClient(grpcChannel);
                    using var responseStream =
                        historyClient.GetKlinesReverse(request, cancellationToken: cancellationToken);
                    GetKlinesResponse? firstResponse = null;
                    var klines = new List<KlineProto>();
                    await foreach (var chunk in responseStream.ResponseStream.ReadAllAsync(cancellationToken)
                                       .ConfigureAwait(false))
                    {
                        firstResponse ??= chunk;
                        // Klines are accumulated in arrival order and are not re-sorted before the
                        // final result.
                        klines.AddRange(chunk.Klines);

                        // Each non-empty chunk is wrapped with the first chunk's Code and Message,
                        // so it maps to the same status as the whole stream. It is then converted
                        // for the interval and passed to the callback with false as the second
                        // argument. This path never calls the callback with true.
                        if (asyncUpdate is not null && chunk.Klines.Count > 0)
                        {
                            var chunkResponse = new GetKlinesResponse
                            {
                                Code = firstResponse.Code,
                                Message = firstResponse.Message
                            };
                            chunkResponse.Klines.AddRange(chunk.Klines);
                            asyncUpdate(ToKlinesFetchResult(chunkResponse).ConvertToKlines(interval).ToArray(),
                                false);
                        }
                    }

                    if (firstResponse is null)
                    {
                        return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError,
                            "Empty server response");
                    }

                    var mergedResponse = new GetKlinesResponse
                    {
                        Code = firstResponse.Code,
                        Message = firstResponse.Message
                    };
                    // Unlike clusters, klines are not merged or de-duplicated; every chunk's
                    // klines are kept as received.
                    mergedResponse.Klines.AddRange(klines);
                    return ToKlinesFetchResult(mergedResponse);
                }
                finally
                {
                    grpcChannel.Dispose();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Canceled);
            }
            catch (OperationCanceledException)
            {
                return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Timeout);
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled &&
                                          cancellationToken.IsCancellationRequested)
            {
                return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Canceled, ex.Message);
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled ||
                                          ex.StatusCode == StatusCode.DeadlineExceeded)
            {
                return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Timeout, ex.Message);
            }
            catch (RpcException ex)
            {
                return BraroroKlinesHistoryFetchResult.Fail(GetFailureStatus(ex.StatusCode), ex.Message);
            }
            catch (HttpRequestException ex)
            {
                return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
            }
            catch (Exception ex)
            {
                return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
            }
        }
        finally
        {
            serverResources.Item1.Release();
        }
    }

    /// <summary>
    /// Преобразование ответа сервера с кластерами в результат запроса по коду ответа.
    /// </summary>
    private static BraroroClusterHistoryFetchResult ToClusterFetchResult(GetClustersResponse response)
    {
        // Codes map as follows: 200 to Success, 204 to NotReady (retryable), 400 to
        // UnsupportedSymbol and 403 to AuthError (both not retryable), and any other code, for
        // example 500, to ServerError (retryable).
        return response.Code switch
        {
            200 => CreateClusterSuccessResult(response),
            204 => BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.NotReady, response.Message),
            400 => BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.UnsupportedSymbol, response.Message),
            403 => BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.AuthError, response.Message),
            _ => BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, response.Message)
        };
    }

    /// <summary>
    /// Преобразование ответа сервера со свечами в результат запроса по коду ответа.
    /// </summary>
    private static BraroroKlinesHistoryFetchResult ToKlinesFetchResult(GetKlinesResponse response)
    {
        // Failure results carry the server's Message, while the success result keeps only the
        // klines.
        return response.Code switch
        {
            200 => CreateKlinesSuccessResult(response),
            204 => BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.NotReady, response.Message),
            400 => BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.UnsupportedSymbol, response.Message),
            403 => BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.AuthError, response.Message),
            _ => BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, response.Message)
        };
    }

    /// <summary>
    /// Успешный результат со свечами из ответа сервера.
    /// </summary>
    private static BraroroKlinesHistoryFetchResult CreateKlinesSuccessResult(GetKlinesResponse response)
    {
        return BraroroKlinesHistoryFetchResult.Success(response.Klines);
    }

    /// <summary>
    /// Успешный результат с кластерами из ответа сервера.
    /// </summary>
    private static BraroroClusterHistoryFetchResult CreateClusterSuccessResult(GetClustersResponse response)
    {
        return BraroroClusterHistoryFetchResult.Success(response.Clusters);
    }

    /// <summary>
    /// Асинхронная загрузка поддерживаемых всеми серверами бирж.
    /// </summary>
    private async Task LoadSupportedExchangesCore(List<string> historyServerAddresses)
    {
        // One request instance is shared by every server in this round and by the retry loops it
        // starts. Later retries therefore send the Time value captured here.
        var request = new GetSupportedExchangesRequest
        {
            Version = "1.1",
            ApiKey = TradingCore.SymbolsManager.ServerApiKey,
            User = TradingCore.BraroroLK.UserID,
            Time = TradingCore.SymbolsManager.AuthorizeTimeStamp
        };
        // Servers are queried in parallel. Task.WhenAll returns results in input order, so index i
        // pairs each result with historyServerAddresses[i].
        var supportedExchanges = await Task.WhenAll(
                historyServerAddresses.Select(address => GetSupportedExchangesAsync(address, request)))
            .ConfigureAwait(false);
        var serverAddresses = new Dictionary<string, List<ExchangeType>>(StringComparer.Ordinal);
        for (var i = 0; i < supportedExchanges.Length; i++)
        {
            // A null result means the server failed, answered with a code other than 200, or
            // listed no exchanges; such servers are left out of the map.
            if (supportedExchanges[i] is null) continue;
            serverAddresses[historyServerAddresses[i]] = supportedExchanges[i]!;
        }

        // A new dictionary replaces the old one instead of being edited, so callers already
        // holding the previous map are unaffected.
        ServerAddresses = serverAddresses;
        // Incremented after publishing, so retry loops from earlier rounds see a mismatch and
        // exit.
        var generation = Interlocked.Increment(ref _discoveryGeneration);
        foreach (var address in historyServerAddresses
                     .Where(address => !serverAddresses.ContainsKey(address)))
        {
            // Fire-and-forget, one loop per missing address. For example, addresses [A, B, C]
            // where only B fails publish {A, C} and start one loop for B.
            _ = WatchUnavailableServerAsync(address, request, generation);
        }
    }

    /// <summary>
    /// Повторная попытка получения поддерживаемых бирж одному серверу с backoff.
    /// </summary>
    private async Task WatchUnavailableServerAsync(string address, GetSupportedExchangesRequest request,
        int generation)
    {
        // Delays run 5, 10, 20, 40, 60, 60 seconds and so on, capped by DiscoveryRetryMaxDelay.
        var delay = DiscoveryRetryBaseDelay;
        while (!_disposed && generation == Volatile.Read(in _discoveryGeneration))
        {
            // The delay takes no token, so disposal or a new round is noticed only when the
            // current delay ends.
            await Task.Delay(delay).ConfigureAwait(false);

            // Checked again after sleeping, so a loop that was superseded or disposed during the
            // delay does not query the server.
            if (_disposed || generation != Volatile.Read(in _discoveryGeneration)) return;

            var exchanges = await GetSupportedExchangesAsync(address, request).ConfigureAwait(false);
            if (exchanges is not null)
            {
                // A copy of the current map with the recovered server added is published under the
                // lock. Two loops finishing together each copy the other's result and do not drop
                // it.
                using (_serverResourcesSync.EnterScope())
                {
                    ServerAddresses = new Dictionary<string, List<ExchangeType>>(
                        ServerAddresses, StringComparer.Ordinal)
                    {
                        [address] = exchanges
                    };
                }

                // The loop ends once the server answers; it is not polled again.
                return;
            }

            // For example, 40 s doubles to 80 s, which exceeds the one-minute cap, so 60 s is
            // used.
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, DiscoveryRetryMaxDelay.Ticks));
        }
    }

    /// <summary>
    /// Получение списка бирж для одного history-сервера; ошибка подключения не прерывает остальные попытки.
    /// </summary>
    private async Task<List<ExchangeType>?> GetSupportedExchangesAsync(string address,
        GetSupportedExchangesRequest request)
    {
        // Every failure, including disposal, connection errors and the 15-second deadline, becomes
        // null, so one bad server never fails Task.WhenAll.
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var handler = new GrpcChannelOptions { HttpClient = _httpClient };
            var grpcChannel = GrpcChannel.ForAddress(address, handler);
            try
            {
                var historyClient = new HistoryService.HistoryServiceClient(grpcChannel);
                var response = await historyClient.GetSupportedExchangesAsync(
                    request,
                    deadline: DateTime.UtcNow.Add(SupportedExchangesRequestTimeout)).ConfigureAwait(false);
                // A code other than 200, or an empty exchange list, also counts as unavailable.
                if (response.Code != 200 || response.Exchanges.Count == 0) return null;
                // Limiters are created as soon as a server answers usefully. If they already exist
                // they are kept, so queued callers keep the same instances.
                AddServerRateLimiter(address);
                // Raw numbers are cast to ExchangeType. The core methods compare them with the
                // symbol's base exchange value.
                return response.Exchanges.Select(x => (ExchangeType)x).ToList();
            }
            finally
            {
                grpcChannel.Dispose();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Сброс потокового клиента и пересоздание HTTP-клиента.
    /// </summary>
    internal void ReInitializeClient()
    {
        // The stream client is reset before the old HttpClient is disposed. Channels and stream
        // requests created afterwards read the new client through the field.
        _streamClient.Reset();
        _httpClient.Dispose();
        InitializeHttpClient();
    }

    /// <summary>
    /// Инициализация HTTP-клиента с настройками таймаутов и прокси.
    /// </summary>
    [MemberNotNull(nameof(_httpClient))]
    private void InitializeHttpClient()
    {
        // The proxy comes from the current settings. When it is null, UseProxy is false, so no
        // proxy is used at all.
        var proxy = TradingCore.BraroroLK.Proxy?.ConvertToHTTPProxy();
        // Keep-alive pings every 20 s with a 15 s reply timeout detect dead HTTP/2 connections.
        // Multiple HTTP/2 connections let more concurrent gRPC streams open than a single
        // connection allows.
        var handler = new SocketsHttpHandler
        {
            KeepAlivePingDelay = TimeSpan.FromSeconds(20),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(15),
            ConnectTimeout = TimeSpan.FromSeconds(5),
            EnableMultipleHttp2Connections = true,
            Proxy = proxy,
            UseProxy = proxy is not null
        };
        _httpClient = new HttpClient(handler);
    }

    /// <summary>
    /// Добавление ограничителей нагрузки на конкретный сервер.
    /// </summary>
    private void AddServerRateLimiter(string serverAddress)
    {
        // Uses the C# lock statement on the Lock object. GetServerResources calls this method
        // while already holding the same lock.
        lock (_serverResourcesSync)
        {
            // The semaphore's presence marks all three entries as present, so a repeated discovery
            // never replaces limiters that callers may be waiting on.
            if (_serverConcurrencySlimDict.ContainsKey(serverAddress)) return;
            // Initial and maximum counts are both 6, so each Release must match a completed
            // WaitAsync.
            _serverConcurrencySlimDict[serverAddress] = new SemaphoreSlim(GrpcParallelRequestLimit,
                GrpcParallelRequestLimit);
            // Для кластеров отдельно ограничиваем частоту окна.
            _clusterSlidingWindowRateLimiterDict[serverAddress] = new SlidingWindowRateLimiter(
                new SlidingWindowRateLimiterOptions
                {
                    Window = RateLimitWindow, SegmentsPerWindow = 5,
                    PermitLimit = MaxClusterRequestPerSecond, QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                    QueueLimit = 100
                });
            // Kline permits return when their 100 ms segment slides out of the one-second window,
            // so at most 5 kline requests per server start in any one second.
            _klineSlidingWindowRateLimiterDict[serverAddress] = new SlidingWindowRateLimiter(
                new SlidingWindowRateLimiterOptions
                {
                    Window = RateLimitWindow, SegmentsPerWindow = 10,
                    PermitLimit = MaxKlineRequestPerSecond, QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                    QueueLimit = 100
                });
        }
    }

    /// <summary>
    /// Получение ресурсов ограничения нагрузки для указанного сервера.
    /// </summary>
    private (SemaphoreSlim, SlidingWindowRateLimiter, SlidingWindowRateLimiter)
        GetServerResources(string serverAddress)
    {
        // Holding the lock across the lookup and the add makes get-or-create atomic for concurrent
        // requests to the same new address.
        using var scope = _serverResourcesSync.EnterScope();
        if (!_serverConcurrencySlimDict.TryGetValue(serverAddress, out var serverConcurrencySlimDict))
        {
            AddServerRateLimiter(serverAddress);
            serverConcurrencySlimDict = _serverConcurrencySlimDict[serverAddress];
        }

        // Callers read the tuple by position: Item1 is the semaphore, Item2 the cluster limiter
        // and Item3 the kline limiter.
        return (serverConcurrencySlimDict,
            _clusterSlidingWindowRateLimiterDict[serverAddress],
            _klineSlidingWindowRateLimiterDict[serverAddress]);
    }

    /// <summary>
    /// Определение, стоит ли вызывающему коду повторять попытку получения ответа.
    /// </summary>
    /// <param name="status">Статус ответа запроса истории.</param>
    internal static bool IsRetryable(BraroroHistoryFetchStatus status)
    {
        // Every other status is retryable, including ServerError, Timeout, RateLimited and
        // NotReady. Success also returns true, which is why callers check for Success first.
        var nonRetriable = status is BraroroHistoryFetchStatus.NotConfigured
            or BraroroHistoryFetchStatus.UnsupportedSymbol
            or BraroroHistoryFetchStatus.AuthError
            or BraroroHistoryFetchStatus.Canceled;
        return !nonRetriable;
    }

    /// <summary>
    /// Нормализация gRPC-статуса в статус истории Braroro.
    /// </summary>
    internal static BraroroHistoryFetchStatus GetFailureStatus(StatusCode statusCode)
    {
        // Both PermissionDenied and Unauthenticated map to AuthError. Any unlisted code, for
        // example Unavailable, maps to ServerError. The core methods handle Cancelled before
        // calling this.
        return statusCode switch
        {
            StatusCode.PermissionDenied => BraroroHistoryFetchStatus.AuthError,
            StatusCode.InvalidArgument => BraroroHistoryFetchStatus.UnsupportedSymbol,
            StatusCode.ResourceExhausted => BraroroHistoryFetchStatus.RateLimited,
            StatusCode.DeadlineExceeded => BraroroHistoryFetchStatus.Timeout,
            StatusCode.Unauthenticated => BraroroHistoryFetchStatus.AuthError,
            _ => BraroroHistoryFetchStatus.ServerError
        };
    }
}
