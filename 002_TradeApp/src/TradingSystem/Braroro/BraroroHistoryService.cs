/*
 * Fetches historical candles and order-flow clusters from gRPC history servers and turns their
 * streamed replies into fetch results. GetSupportedExchanges asks each server address which
 * exchanges it serves and creates throttles for that address, but it does not store the map it
 * returns; the request methods read ServerAddresses, which is assigned from outside, to pick a
 * server. Each public request runs its internal method inside RequestHistoryPipeline. The internal
 * method takes a sliding-window permit, then one of ten concurrency slots for the address, opens a
 * channel over the shared HttpClient, merges the streamed chunks and maps the reply code to a
 * status. After Dispose the throttles and the HttpClient are gone, and requests throw
 * ObjectDisposedException.
 */
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading.RateLimiting;
using Grpc.Core;
using Grpc.Net.Client;
using TradeApp.Core.Enums;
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
/// Сервис для работы с историческими данными через Braroro History Server
/// </summary>
internal sealed class BraroroHistoryService : IDisposable
{
    /// <summary>
    /// Интервал между запросами (1 секунда)
    /// </summary>
    private static readonly TimeSpan QueryDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// HTTP-клиент для gRPC-запросов
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Semaphores для ограничения concurrent запросов (максимум 10 одновременных запросов на адрес)
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _requestSemaphores = new(StringComparer.Ordinal);

    /// <summary>
    /// Rate limiters для ограничения requests per second (отдельные для Klines и Clusters)
    /// </summary>
    private readonly Dictionary<string, SlidingWindowRateLimiter> _klinesRateLimiters = new(StringComparer.Ordinal);
    /// <summary>
    /// Each of these dictionaries is keyed by server address and filled together with
    /// _requestSemaphores in InitRateLimiterIfNeeded, so an address present in one is present in
    /// all three.
    /// </summary>
    private readonly Dictionary<string, SlidingWindowRateLimiter> _clustersRateLimiters = new(StringComparer.Ordinal);

    /// <summary>
    /// Lock object для синхронизации доступа к semaphores и rate limiters
    /// </summary>
    private readonly object _rateLimitLock = new();

    /// <summary>
    /// Флаг освобождения ресурсов
    /// </summary>
    private bool _isDisposed;
    
    /// <summary>
    /// Address to exchanges it serves, usually the output of GetSupportedExchanges. It is read
    /// without _rateLimitLock, and the request methods use whichever matching entry the dictionary
    /// enumerates first.
    /// </summary>
    public Dictionary<string, List<ExchangeType>> ServerAddresses { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// One HttpClient is shared by every channel, so HTTP/2 connections are pooled by its handler
    /// across requests rather than per channel.
    /// </summary>
    public BraroroHistoryService()
    {
        // Keep-alive pings every 20 s with a 15 s timeout detect a dead connection while a stream
        // is open. EnableMultipleHttp2Connections lets the handler open another connection when
        // one reaches its concurrent-stream limit, which matters with up to ten parallel streams
        // per address.
        var socketsHandler = new SocketsHttpHandler
        {
            KeepAlivePingDelay = TimeSpan.FromSeconds(20), // Каждые 20 секунд
            KeepAlivePingTimeout = TimeSpan.FromSeconds(15), // Короткий таймаут для быстрого обнаружения недоступности
            ConnectTimeout = TimeSpan.FromSeconds(5),
            EnableMultipleHttp2Connections = true
        };

        // GrpcChannelOptions.DisposeHttpClient is left at its default of false below, so disposing
        // a per-call channel leaves this client alive; only Dispose releases it.
        _httpClient = new HttpClient(socketsHandler);
    }

    /// <summary>
    /// Освобождает неуправляемые ресурсы
    /// </summary>
    public void Dispose()
    {
        // A second Dispose call returns here and does not dispose the limiters or the HttpClient
        // twice.
        if (_isDisposed)
            return;

        // Setting the flag before teardown makes the ObjectDisposedException checks in the request
        // methods fail fast from this point on.
        _isDisposed = true;

        // Disposal runs under the same lock used by InitRateLimiterIfNeeded and GetRateLimiters,
        // so no limiter is created or handed out halfway through teardown.
        lock (_rateLimitLock)
        {
            // Освобождаем semaphores
            foreach (var semaphore in _requestSemaphores.Values)
                semaphore.Dispose();

            // Освобождаем rate limiters
            foreach (var rateLimiter in _klinesRateLimiters.Values)
                rateLimiter.Dispose();
            
            // Освобождаем rate limiters
            foreach (var rateLimiter in _clustersRateLimiters.Values)
                rateLimiter.Dispose();

            // The dictionaries are cleared so no later lookup can return an already disposed
            // semaphore or limiter.
            _requestSemaphores.Clear();
            _klinesRateLimiters.Clear();
            _clustersRateLimiters.Clear();
        }

        // The client goes last, after every throttle that guards requests using it.
        _httpClient.Dispose();
    }

    #region Public History Requests

    /// <summary>
    /// Запрашивает исторические данные кластеров с сервера Braroro
    /// </summary>
    /// <param name="symbol">Инструмент</param>
    /// <param name="timeframe">Таймфрейм</param>
    /// <param name="update">Обратный вызов для обновления данных</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат операции</returns>
    public async Task<BraroroClusterHistoryFetchResult> GetClustersRequest(
        Symbol symbol,
        TimeFrame timeframe,
        Action<IEnumerable<ClusterProto>> update,
        CancellationToken cancellationToken)
    {
        // This is assigned on every attempt inside the pipeline, so after a failure it holds the
        // last attempt's result.
        BraroroClusterHistoryFetchResult? fetchResult = null;

        try
        {
            // The lambda's own token parameter is not passed on; the internal call uses the
            // caller's cancellationToken.
            await PollyPolicies.RequestHistoryPipeline.ExecuteAsync(async token =>
            {
                // The check runs before each attempt, so a cancelled request starts no new server
                // call.
                cancellationToken.ThrowIfCancellationRequested();

                fetchResult = await GetClustersRequestInternal(symbol, timeframe, update, cancellationToken)
                    .ConfigureAwait(false);

                // Any status other than Success, including NotReady or UnsupportedSymbol, is
                // turned into an exception so that RequestHistoryPipeline sees the attempt as
                // failed. The result's Message becomes the exception text.
                return fetchResult.Status == BraroroHistoryFetchStatus.Success
                    ? true
                    : throw new Exception(fetchResult.Message);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The logging call's returned value is discarded, so this path does not wait on it.
            _ = LogManager.Logging(AppNotification.UnhandledException, ex);
            // ??= keeps the specific status of the last attempt, such as AuthError after a 403.
            // ServerError is used only when no attempt produced a result, for example when the
            // limiter refused a permit.
            fetchResult ??= BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
        }

        // Cancellation is caught above without setting a result, so this returns whatever the last
        // completed attempt left in fetchResult.
        return fetchResult!;
    }

    /// <summary>
    /// Запрашивает исторические свечки с сервера Braroro
    /// </summary>
    /// <param name="symbol">Инструмент</param>
    /// <param name="interval">Интервал свечек</param>
    /// <param name="startTime">Время начала загрузки</param>
    /// <param name="endTime">Время окончания загрузки</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <param name="asyncUpdate">Обратный вызов для промежуточных обновлений свечек</param>
    /// <returns>Результат операции</returns>
    public async Task<BraroroKlinesHistoryFetchResult> GetKlinesRequest(
        Symbol symbol,
        KlineIntervalType interval,
        long startTime,
        long? endTime,
        CancellationToken cancellationToken,
        Action<Kline[], bool>? asyncUpdate)
    {
        // Unlike the cluster wrapper, a Canceled status from the internal call is rethrown as
        // cancellation instead of being treated as a server failure.
        BraroroKlinesHistoryFetchResult? fetchResult = null;

        try
        {
            await PollyPolicies.RequestHistoryPipeline.ExecuteAsync(async token =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                fetchResult = await GetKlinesRequestInternal(
                        symbol, interval, startTime, endTime, cancellationToken, asyncUpdate)
                    .ConfigureAwait(false);

                // A Canceled result ends the pipeline run as cancellation, and the catch below
                // then rethrows it to the caller.
                if (fetchResult.Status == BraroroHistoryFetchStatus.Canceled)
                    throw new OperationCanceledException(fetchResult.Message);

                return fetchResult.Status == BraroroHistoryFetchStatus.Success
                    ? true
                    : throw new Exception(fetchResult.Message);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A fresh OperationCanceledException is thrown, without the message or token of the
            // one caught, so cancellation always reaches the caller as an exception and never as a
            // result.
            throw new OperationCanceledException();
        }
        catch (Exception ex)
        {
            _ = LogManager.Logging(AppNotification.UnhandledException, ex);
            // The same rule as for clusters applies: the last attempt's status wins, and
            // ServerError is used only when no attempt returned a result.
            fetchResult ??= BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
        }

        return fetchResult!;
    }

    /// <summary>
    /// Возвращает словарь серверов с поддерживаемыми ими направлениями
    /// </summary>
    /// <param name="historyServerAddresses">Список адресов серверов</param>
    /// <returns>Словарь: адрес → список поддерживаемых направлений</returns>
    public Dictionary<string, List<ExchangeType>> GetSupportedExchanges(
        List<string> historyServerAddresses)
    {
        // Ordinal comparison means addresses that differ only in letter case are treated as
        // separate servers.
        var result = new Dictionary<string, List<ExchangeType>>(StringComparer.Ordinal);

        // Servers are queried one after another with blocking calls, so total time grows with the
        // number of addresses.
        foreach (var address in historyServerAddresses)
        {
            // The check sits outside the try, so disposal during the loop surfaces as an exception
            // instead of being swallowed with the per-server errors.
            ObjectDisposedException.ThrowIf(_isDisposed, this);

            // The version, API key, user and timestamp are read at each iteration, so every server
            // gets the current credentials.
            var request = new GetSupportedExchangesRequest
            {
                Version = "1.1",
                ApiKey = TradingCore.SymbolsManager.ServerApiKey,
                User = TradingCore.BraroroLK.UserID,
                Time = TradingCore.SymbolsManager.AuthorizeTimeStamp
            };

            try
            {
                using var channel = GrpcChannel.ForAddress(address, new GrpcChannelOptions
                {
                    HttpClient = _httpClient
                });

                var client = new HistoryService.HistoryServiceClient(channel);

                // CancellationToken.None means an unreachable server is bounded only by the
                // handler's 5 s ConnectTimeout and the channel's own limits.
                var response = client.GetSupportedExchanges(request, cancellationToken: CancellationToken.None);

                // A server that answers with a non-200 code or an empty list is left out of the
                // result, and no throttles are created for it.
                if (response.Code != 200 || response.Exchanges.Count == 0)
                    continue;

                // The uint codes from the reply are cast straight to ExchangeType. A duplicate
                // address in the input makes Add throw, and the catch below skips that second
                // entry.
                result.Add(address,
                    new List<ExchangeType>(response.Exchanges.Select(x => (ExchangeType)x)));

                // Throttles are created only for servers that passed the check; other addresses
                // get them lazily in GetRateLimiters.
                InitRateLimiterIfNeeded(address);
            }
            catch
            {
                // Ignore all rx exceptions
            }
        }

        // Addresses that failed or were skipped are simply missing from the result, and an empty
        // input gives an empty dictionary.
        return result;
    }

    #endregion

    /// <summary>
    /// Creates all three throttles for an address together, the semaphore first. Callers rely on a
    /// semaphore entry meaning the two limiters exist too.
    /// </summary>
    private void InitRateLimiterIfNeeded(string address)
    {
        // The monitor is re-entrant, so GetRateLimiters can call this while it already holds the
        // lock.
        lock (_rateLimitLock)
        {
            // An address that already has throttles keeps them, so repeated calls to
            // GetSupportedExchanges do not reset the limits.
            if (_requestSemaphores.ContainsKey(address))
                return;

            // Создаём semaphore: максимум 10 concurrent запросов на адрес
            _requestSemaphores[address] = new SemaphoreSlim(10, 10);

            // Создаём rate limiter для Klines: максимум 2 запроса в 1 секунду
            _klinesRateLimiters[address] = new SlidingWindowRateLimiter(new SlidingWindowRateLimiterOptions
            {
                Window = QueryDelay,
                SegmentsPerWindow = 5,
                PermitLimit = 2,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                QueueLimit = 100
            });

            // Создаём rate limiter для Clusters: максимум 5 запроса в 1 секунду
            _clustersRateLimiters[address] = new SlidingWindowRateLimiter(new SlidingWindowRateLimiterOptions
            {
                Window = QueryDelay,
                SegmentsPerWindow = 10,
                PermitLimit = 5,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                QueueLimit = 100
            });
        }
    }

    /// <summary>
    /// Получает или создает rate limiting компоненты для указанного адреса
    /// </summary>
    private (SemaphoreSlim, SlidingWindowRateLimiter klines, SlidingWindowRateLimiter clusters)
        GetRateLimiters(string address)
    {
        // The lookup and the lazy creation happen under one lock, so two concurrent first requests
        // for a new address end up sharing a single set of throttles.
        lock (_rateLimitLock)
        {
            // The semaphore acts as the marker that this address has been registered.
            if (!_requestSemaphores.TryGetValue(address, out var semaphore))
            {
                // Lazy initialization если адрес не был зарегистрирован через GetSupportedExchanges
                InitRateLimiterIfNeeded(address);
                // InitRateLimiterIfNeeded has just filled all three dictionaries for this key, so
                // these indexers do not throw.
                semaphore = _requestSemaphores[address];
            }

            // The tuple order is semaphore, klines limiter, clusters limiter.
            return (semaphore, _klinesRateLimiters[address], _clustersRateLimiters[address]);
        }
    }

    /// <summary>
    /// Maps the server's HTTP-style code to a status. For example, Code 204 becomes NotReady, and
    /// an unlisted code such as 500 becomes ServerError carrying the server's message.
    /// </summary>
    private static BraroroClusterHistoryFetchResult ConvertResponse(GetClustersResponse response)
    {
        return response.Code switch
        {
            200 => ConvertToSuccess(response),
            204 => BraroroClusterHistoryFetchResult.Fail(
                BraroroHistoryFetchStatus.NotReady, response.Message),
            400 => BraroroClusterHistoryFetchResult.Fail(
                BraroroHistoryFetchStatus.UnsupportedSymbol, response.Message),
            403 => BraroroClusterHistoryFetchResult.Fail(
                BraroroHistoryFetchStatus.AuthError, response.Message),
            _ => BraroroClusterHistoryFetchResult.Fail(
                BraroroHistoryFetchStatus.ServerError, response.Message)
        };
    }

    /// <summary>
    /// The mapping matches the cluster overload: 200 Success, 204 NotReady, 400 UnsupportedSymbol,
    /// 403 AuthError, and anything else ServerError.
    /// </summary>
    private static BraroroKlinesHistoryFetchResult ConvertResponse(GetKlinesResponse response)
    {
        return response.Code switch
        {
            200 => ConvertToSuccess(response),
            204 => BraroroKlinesHistoryFetchResult.Fail(
                BraroroHistoryFetchStatus.NotReady, response.Message),
            400 => BraroroKlinesHistoryFetchResult.Fail(
                BraroroHistoryFetchStatus.UnsupportedSymbol, response.Message),
            403 => BraroroKlinesHistoryFetchResult.Fail(
                BraroroHistoryFetchStatus.AuthError, response.Message),
            _ => BraroroKlinesHistoryFetchResult.Fail(
                BraroroHistoryFetchStatus.ServerError, response.Message)
        };
    }

    /// <summary>
    /// Passes the response's Klines collection to Success unchanged; conversion to Kline objects
    /// happens later through ConvertToKlines.
    /// </summary>
    private static BraroroKlinesHistoryFetchResult ConvertToSuccess(GetKlinesResponse response)
    {
        return BraroroKlinesHistoryFetchResult.Success(response.Klines);
    }

    /// <summary>
    /// Passes the already merged and time-sorted cluster list to Success.
    /// </summary>
    private static BraroroClusterHistoryFetchResult ConvertToSuccess(GetClustersResponse response)
    {
        return BraroroClusterHistoryFetchResult.Success(response.Clusters);
    }

    /// <summary>
    /// Внутренний метод для запроса кластеров с сервера
    /// </summary>
    private async Task<BraroroClusterHistoryFetchResult> GetClustersRequestInternal(
        Symbol symbol,
        TimeFrame timeframe,
        Action<IEnumerable<ClusterProto>> update,
        CancellationToken cancellationToken)
    {
        // The check runs on every pipeline attempt, so a retry after Dispose throws instead of
        // reaching the disposed throttles.
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        var request = new GetClustersRequest
        {
            Version = "1.1",
            ApiKey = TradingCore.SymbolsManager.ServerApiKey,
            User = TradingCore.BraroroLK.UserID,
            Time = TradingCore.SymbolsManager.AuthorizeTimeStamp,
            Exchange = (uint)ExchangeTypeUtility.GetBaseExchangeType(symbol.Exchange),
            Market = (uint)symbol.Type,
            Symbol = symbol.Name,
            Interval = timeframe.GetDescription()
        };

        // Servers are matched on the base exchange type placed in the request, not on
        // symbol.Exchange itself.
        var addresses = ServerAddresses
            .Where(address => address.Value.Contains((ExchangeType)request.Exchange))
            .Select(x => x.Key)
            .ToList();

        // No server for this exchange counts as success with no data, so the pipeline makes no
        // further attempts.
        if (addresses.Count == 0)
        {
            // нет поддержки таких рынков, возвращаем пустой ответ 200 Success
            return ConvertResponse(new GetClustersResponse { Code = 200 });
        }

        List<string> result = addresses.Count > 0 ? addresses : ["https://charts-archive.example"];
        // Only the first matching server is used; the others are not tried even if this one fails.
        var address = result[0];

        // Получаем rate limiters для этого адреса
        var (semaphore, rateLimiter, _) = GetRateLimiters(address);

        // Ждем, пока rate limiter позволит выполнить запрос
        using var rateLimitLease = await rateLimiter.AcquireAsync(1, cancellationToken);
        // The limiter has a queue of 100. When that queue is full, AcquireAsync returns a lease
        // that is not acquired instead of waiting, and the request fails before any semaphore slot
        // is taken.
        if (!rateLimitLease.IsAcquired)
            throw new Exception("Rate limit exceeded");

        _ = LogManager.Logging(AppNotification.BraroroHistoryServerGetClusters, request.Exchange,
            request.Market, request.Symbol, request.Interval);

        // The wait happens before the try, so the finally releases only a slot that was actually
        // taken. If the wait is cancelled, nothing is released.
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // The channel lives only for this call, and disposing it leaves the shared _httpClient
            // open.
            using var channel = GrpcChannel.ForAddress(address, new GrpcChannelOptions
            {
                HttpClient = _httpClient
            });

            var client = new HistoryService.HistoryServiceClient(channel);

            var serverReply = client.GetClusters(request, cancellationToken: cancellationToken);

            GetClustersResponse? firstResponse = null;
            // Clusters are keyed by TimeMs so that parts of one bar split across stream chunks can
            // be merged.
            var clusters = new Dictionary<long, ClusterProto>();

            await foreach (var serverResponse in serverReply.ResponseStream.ReadAllAsync(cancellationToken)
                               .ConfigureAwait(false))
            {
                // Only the first chunk's Code and Message are kept for the final result; codes in
                // later chunks are ignored.
                firstResponse ??= serverResponse;

                foreach (var cluster in serverResponse.Clusters)
                {
                    if (!clusters.TryGetValue(cluster.TimeMs, out var existing))
                    {
                        clusters.Add(cluster.TimeMs, cluster);
                    }
                    else
                    {
                        // The stored instance is the one first received, so an object already
                        // passed to update keeps gaining levels from later chunks.
                        existing.Levels.AddRange(cluster.Levels);
                    }
                }

                // The callback gets each chunk's raw clusters as they arrive, before merging and
                // sorting.
                update(serverResponse.Clusters);
            }

            // A stream that ends without any message is a failure, not an empty success.
            if (firstResponse == null)
                return BraroroClusterHistoryFetchResult.Fail(
                    BraroroHistoryFetchStatus.ServerError, "Empty server response");

            // The final response is built afresh so it holds the merged clusters instead of the
            // last chunk's list.
            var aggregatedResponse = new GetClustersResponse
            {
                Code = firstResponse.Code,
                Message = firstResponse.Message
            };

            // Сортируем кластеры по времени (от старых к новым)
            aggregatedResponse.Clusters.AddRange(clusters.Values.OrderBy(x => x.TimeMs));

            // The aggregated Code decides the status, so a first chunk with code 204 yields
            // NotReady even if clusters arrived.
            return ConvertResponse(aggregatedResponse);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) // Отмена пользователем
        {
            // Cancellation counts as user cancellation only when the caller's token is set; any
            // other OperationCanceledException is reported as Timeout below.
            return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Canceled);
        }
        catch (OperationCanceledException) // Таймаут
        {
            return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Timeout);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled && cancellationToken.IsCancellationRequested) // Cancel user
        {
            // gRPC reports a client-side cancel as an RpcException with status Cancelled, so the
            // token is checked here as well.
            return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Canceled, ex.Message);
        }
        catch (RpcException ex)
            when (ex.StatusCode == StatusCode.Cancelled || ex.StatusCode == StatusCode.DeadlineExceeded) // Таймаут
        {
            // Cancelled without the caller's token, or DeadlineExceeded, is reported as Timeout.
            return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Timeout, ex.Message);
        }
        catch (RpcException ex) // Другие ошибки сервера
        {
            return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
        }
        catch (HttpRequestException ex)
        {
            return BraroroClusterHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
        }
        finally
        {
            // Runs on every exit after the wait succeeded, including the early return for an empty
            // stream.
            semaphore.Release();
        }
    }

    /// <summary>
    /// Внутренний метод для запроса свечек с сервера
    /// </summary>
    private async Task<BraroroKlinesHistoryFetchResult> GetKlinesRequestInternal(
        Symbol symbol,
        KlineIntervalType interval,
        long startTime,
        long? endTime,
        CancellationToken cancellationToken,
        Action<Kline[], bool>? asyncUpdate)
    {
        // As with clusters, the check runs again on each pipeline attempt.
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        // When endTime is null, ToMs is sent as -1.
        var request = new GetKlinesRequest
        {
            Version = "1.1",
            ApiKey = TradingCore.SymbolsManager.ServerApiKey,
            User = TradingCore.BraroroLK.UserID,
            Time = TradingCore.SymbolsManager.AuthorizeTimeStamp,
            Exchange = (uint)ExchangeTypeUtility.GetBaseExchangeType(symbol.Exchange),
            Market = (uint)symbol.Type,
            Symbol = symbol.Name,
            Interval = interval.GetDescription(),
            FromMs = startTime,
            ToMs = endTime ?? -1
        };

        var addresses = ServerAddresses
            .Where(address => address.Value.Contains((ExchangeType)request.Exchange))
            .Select(x => x.Key)
            .ToList();

        // With no server for this exchange the result is Success with no candles, so the wrapper
        // stops after one attempt.
        if (addresses.Count == 0)
        {
            // нет поддержки таких рынков, возвращаем пустой ответ 200 Success
            return ConvertResponse(new GetKlinesResponse { Code = 200 });
        }

        List<string> result = addresses.Count > 0 ? addresses : ["https://charts-archive.example"];
        // Only the first matching address is used.
        var address = result[0];

        // Получаем semaphore и rate limiter для этого адреса
        var (semaphore, _, rateLimiter) = GetRateLimiters(address);

        // Ждем, пока rate limiter позволит выполнить запрос
        using var rateLimitLease = await rateLimiter.AcquireAsync(1, cancellationToken);
        // A lease that is not acquired means the limiter queue is full. The exception is thrown
        // before the semaphore wait, so there is no slot to release.
        if (!rateLimitLease.IsAcquired)
            throw new Exception("Rate limit exceeded");

        // The slot is taken before the try block, so the finally below releases it on every later
        // exit.
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        
            _ = LogManager.Logging(AppNotification.BraroroHistoryServerGetKlines, request.Exchange,
            request.Market, request.Symbol, request.Interval);

        try
        {
            using var channel = GrpcChannel.ForAddress(address, new GrpcChannelOptions
            {
                HttpClient = _httpClient
            });

            var client = new HistoryService.HistoryServiceClient(channel);

            // The streaming call GetKlinesReverse is used; its chunks are gathered in arrival
            // order and are not sorted afterwards.
            var serverReply = client.GetKlinesReverse(request, cancellationToken: cancellationToken);

            GetKlinesResponse? firstResponse = null;
            var klines = new List<KlineProto>();

            await foreach (var serverResponse in serverReply.ResponseStream.ReadAllAsync(cancellationToken)
                               .ConfigureAwait(false))
            {
                // The first chunk's Code and Message are what the final result reports.
                firstResponse ??= serverResponse;
                klines.AddRange(serverResponse.Klines);

                // Chunks with no candles do not trigger the callback. The false argument is passed
                // for every partial update here.
                if (asyncUpdate != null && serverResponse.Klines.Any())
                {
                    // Each partial update is mapped through that chunk's own code, so a chunk
                    // whose code is not 200 is converted from a failed result.
                    asyncUpdate(ConvertResponse(serverResponse).ConvertToKlines(interval).ToArray(), false);
                }
            }

            // A stream that ends without any message is a ServerError, not a success with no
            // candles.
            if (firstResponse == null)
                return BraroroKlinesHistoryFetchResult.Fail(
                    BraroroHistoryFetchStatus.ServerError, "Empty server response");

            // The final response is rebuilt around the accumulated list rather than reusing the
            // last chunk.
            var aggregatedResponse = new GetKlinesResponse
            {
                Code = firstResponse.Code,
                Message = firstResponse.Message
            };

            // Candles from all chunks are combined with no de-duplication, so overlapping chunks
            // would leave duplicates in the result.
            aggregatedResponse.Klines.AddRange(klines);

            // The first chunk's code decides the final status for the whole combined list.
            return ConvertResponse(aggregatedResponse);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) // Отмена пользователем
        {
            // The Canceled status is turned into OperationCanceledException by GetKlinesRequest.
            return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Canceled);
        }
        catch (OperationCanceledException) // Таймаут
        {
            // An OperationCanceledException while the caller's token is not set is reported as
            // Timeout, so the pipeline treats the attempt as failed.
            return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Timeout);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled && cancellationToken.IsCancellationRequested) // Cancel user
        {
            // A client-side gRPC cancel arrives as an RpcException with status Cancelled, so the
            // caller's token is checked here as well.
            return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Canceled, ex.Message);
        }
        catch (RpcException ex)
            when (ex.StatusCode == StatusCode.Cancelled || ex.StatusCode == StatusCode.DeadlineExceeded) // Таймаут
        {
            // Cancelled without the caller's token, or DeadlineExceeded, is reported as Timeout.
            return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.Timeout, ex.Message);
        }
        catch (RpcException ex) // Другие ошибки сервера
        {
            // Any other gRPC status, such as Unavailable, is reported as ServerError with the RPC
            // message.
            return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
        }
        catch (HttpRequestException ex)
        {
            return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
        }
        catch (Exception ex)
        {
            // Unlike the cluster method, any remaining exception becomes a ServerError result
            // instead of escaping to the pipeline.
            return BraroroKlinesHistoryFetchResult.Fail(BraroroHistoryFetchStatus.ServerError, ex.Message);
        }
        finally
        {
            // The slot goes back to the per-address limit of ten concurrent requests on every exit
            // path after the wait.
            semaphore.Release();
        }
    }
}
