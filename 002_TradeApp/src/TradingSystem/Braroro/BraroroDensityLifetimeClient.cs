/*
 * Fetches density-lifetime snapshots for a symbol from a gRPC server, trying the address that last
 * answered first and then each other configured address in order. Each attempt gets its own
 * 30-second timeout linked to the caller's token. Timeouts, cancellations, gRPC and HTTP errors
 * come back as a failed result rather than an exception. Channels are created lazily, one per
 * address, on a single shared HttpClient, and a lock guards the current channel, client, address
 * fields and the remembered address. Dispose and ReInitializeClient dispose every channel under
 * that lock.
 */
using Grpc.Core;
using Grpc.Net.Client;
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.VolumeDensity;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;
using Braroro.Utils;
using VolumesTtlServer.Protos;

namespace TradeApp.TradingSystem.Braroro;

internal sealed class BraroroDensityLifetimeClient : IDisposable
{
    /// <summary>
    /// Applies per address, so with three addresses that all time out a call can take about 90
    /// seconds.
    /// </summary>
    private static readonly TimeSpan s_requestTimeout = TimeSpan.FromSeconds(30);

    private readonly Lock _gate;
    /// <summary>
    /// Holds channels left behind when the current address changed, at most one per address, keyed
    /// case-insensitively to match the address comparisons elsewhere.
    /// </summary>
    private readonly Dictionary<string, GrpcChannel> _retiredChannels = new(StringComparer.OrdinalIgnoreCase);
    private HttpClient? _httpClient;
    private GrpcChannel? _channel;
    private DensityLifetime.DensityLifetimeClient? _client;
    /// <summary>
    /// Address that _channel and _client were built for; GetClient compares against it to decide
    /// whether to reuse them.
    /// </summary>
    private string? _channelAddress;
    /// <summary>
    /// Address of the last successful call, tried first on the next call; it survives
    /// ReInitializeClient but is cleared on Dispose.
    /// </summary>
    private string? _lastSuccessfulAddress;
    private bool _disposed;

    public BraroroDensityLifetimeClient()
    {
        _gate = new Lock();
        // Only the HttpClient is built here; channels are created on first use in GetClient.
        InitializeClient();
    }

    public async Task<DensityLifetimeFetchResult> GetSnapshotAsync(
        Symbol symbol,
        decimal? minFullPriceUsdt,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A symbol the server cannot serve fails here without any network call.
        if (!TryCreateRequest(symbol, minFullPriceUsdt, out var request))
            return DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.UnsupportedSymbol);

        var addresses = TradingCore.SymbolsManager.VolumesTtlServerAddresses;
        // An empty address list is the one configuration failure reported by toast and exception
        // instead of a result.
        if (addresses.Count == 0)
        {
            ProgramCore.Notifier.PublishToast(AppNotification.DensityLifetimeUnavailable);
            throw new InvalidOperationException("Volumes TTL server address is not configured");
        }

        string? preferredAddress;
        // Read under the lock because a concurrent call may be storing a new address.
        lock (_gate)
            preferredAddress = _lastSuccessfulAddress;

        DensityLifetimeFetchResult? lastFailure = null;
        if (preferredAddress is not null)
        {
            var (preferredSuccess, preferred) = await TryGetSnapshotAsync(preferredAddress, request, cancellationToken)
                .ConfigureAwait(false);
            // The preferred address returns at once on success or caller cancellation; any other
            // failure is kept and the remaining addresses are tried.
            if (preferredSuccess || cancellationToken.IsCancellationRequested)
                return preferred;

            lastFailure = preferred;
        }

        foreach (var address in addresses)
        {
            // Skips the preferred address so it is not tried twice in one call.
            if (string.Equals(address, preferredAddress, StringComparison.OrdinalIgnoreCase))
                continue;

            var (success, result) = await TryGetSnapshotAsync(address, request, cancellationToken)
                .ConfigureAwait(false);
            if (success)
            {
                RememberSuccessfulAddress(address);
                return result;
            }

            // Caller cancellation stops the loop; the result already carries the Canceled status.
            if (cancellationToken.IsCancellationRequested)
                return result;

            lastFailure = result;
        }

        // ServerError is the fallback only when no attempt produced a failure result.
        return lastFailure ?? DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.ServerError);
    }

    private async Task<(bool Success, DensityLifetimeFetchResult Result)> TryGetSnapshotAsync(
        string address,
        DensityLifetimeRequest request,
        CancellationToken cancellationToken)
    {
        // The linked token fires on whichever comes first, the caller's cancellation or this
        // attempt's timeout.
        using var attemptCts = new CancellationTokenSource(s_requestTimeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, attemptCts.Token);

        try
        {
            var response = await GetClient(address)
                .GetDensityLifetimeAsync(request, cancellationToken: linkedCts.Token)
                .ConfigureAwait(false);
            return (true, MapResponse(response));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return (false, DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.Canceled));
        }
        catch (OperationCanceledException)
        {
            return (false, DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.Timeout));
        }
        catch (RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Cancelled && cancellationToken.IsCancellationRequested)
        {
            return (false, DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.Canceled, ex.Message));
        }
        catch (RpcException ex) when (ex.StatusCode is Grpc.Core.StatusCode.Cancelled or Grpc.Core.StatusCode.DeadlineExceeded)
        {
            return (false, DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.Timeout, ex.Message));
        }
        catch (RpcException ex)
        {
            return (false, DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.ServerError, ex.Message));
        }
        catch (HttpRequestException ex)
        {
            return (false, DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.ServerError, ex.Message));
        }
    }

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed)
            return;

        _disposed = true;

        using (_gate.EnterScope())
        {
            DisposeChannels();
            _client = null;
            _channelAddress = null;
            _lastSuccessfulAddress = null;
        }

        // The shared HttpClient is disposed after the channels built on it.
        _httpClient!.Dispose();
    }

    /// <summary>
    /// Disposes the current channel and the ones kept per address. The caller holds _gate.
    /// </summary>
    private void DisposeChannels()
    {
        _channel?.Dispose();
        _channel = null;
        foreach (var retired in _retiredChannels.Values)
            retired.Dispose();
        _retiredChannels.Clear();
    }

    internal void ReInitializeClient()
    {
        _httpClient!.Dispose();
        // Clearing _client makes GetClient build a fresh channel on the new HttpClient, even for
        // the same address; the remembered address is kept.
        _client = null;
        // Channels built on the disposed HttpClient are not kept for reuse.
        using (_gate.EnterScope())
        {
            DisposeChannels();
        }
        InitializeClient();
    }

    private static bool TryCreateRequest(
        Symbol symbol,
        decimal? minFullPriceUsdt,
        out DensityLifetimeRequest request)
    {
        // request is meaningful only when the method returns true.
        request = null!;

        // Exchange, market and quote asset must all be supported; for example a spot symbol quoted
        // in USDC returns false and the caller reports UnsupportedSymbol.
        if (!ExchangeTypeUtility.TryGetDensityLifetime(symbol.Exchange, out var exchange))
            return false;
        if (!TryGetMarket(symbol.Type, out var market))
            return false;
        if (!string.Equals(symbol.QuoteAsset, "USDT", StringComparison.OrdinalIgnoreCase))
            return false;

        var databaseSymbol = BuildDatabaseSymbol(symbol);
        if (string.IsNullOrWhiteSpace(databaseSymbol))
            return false;

        // The minimum price uses the invariant culture, so 50000.5 is sent as "50000.5" whatever
        // the local culture; null is sent as an empty string.
        request = new DensityLifetimeRequest
        {
            Version = "1.0",
            ApiKey = TradingCore.SymbolsManager.ServerApiKey,
            User = TradingCore.BraroroLK.UserID,
            Time = TradingCore.SymbolsManager.AuthorizeTimeStamp,
            Exchange = MapExchange(exchange),
            Market = MapMarket(market),
            Symbol = databaseSymbol,
            MinFullPriceUsdt = minFullPriceUsdt?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
        };
        return true;
    }

    private static DensityLifetimeFetchResult MapResponse(DensityLifetimeResponse response)
    {
        // A 200 that is not ready is treated like 204 as NotReady; any code other than 200, 204,
        // 400 or 403 is a server error, and the server's message is kept in every failure.
        return response.Code switch
        {
            200 => response.IsReady ? MapSuccess(response) : DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.NotReady, response.Message),
            204 => DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.NotReady, response.Message),
            400 => DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.UnsupportedSymbol, response.Message),
            403 => DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.AuthError, response.Message),
            _ => DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.ServerError, response.Message)
        };
    }

    private static DensityLifetimeFetchResult MapSuccess(DensityLifetimeResponse response)
    {
        var levels = new List<DensityLifetimeLevel>(response.Levels.Count);
        foreach (var level in response.Levels)
        {
            levels.Add(new DensityLifetimeLevel(
                (decimal)level.Price,
                (decimal)level.Quantity,
                (decimal)level.FullPrice,
                DateTimeOffset.FromUnixTimeMilliseconds(level.CreatedTimeUnixMs)));
        }

        // A fetch time of zero or less means none was given and becomes null; the server time is
        // always converted.
        DateTimeOffset? fetchedAt = response.FetchedAtUnixMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(response.FetchedAtUnixMs)
            : null;

        return DensityLifetimeFetchResult.Success(new DensityLifetimeSnapshot(
            DateTimeOffset.FromUnixTimeMilliseconds(response.ServerTimeUnixMs),
            fetchedAt,
            response.Version,
            levels));
    }

    private static bool TryGetMarket(SymbolType type, out string market)
    {
        // Only Spot and Future map to a market; any other type yields an empty string and false.
        market = type switch
        {
            SymbolType.Spot => "spot",
            SymbolType.Future => "future_perp",
            _ => string.Empty
        };

        return !string.IsNullOrEmpty(market);
    }

    private static string MapExchange(string exchange)
    {
        // For example " Gate.io " becomes "gate.io" and then "gate", and "OKEX" becomes "okx";
        // other names pass through lowercased.
        var normalized = exchange.Trim().ToLowerInvariant();
        return normalized switch
        {
            "gateio" or "gate.io" => "gate",
            "okex" => "okx",
            _ => normalized
        };
    }

    private static string MapMarket(string market)
    {
        var normalized = market.Trim().ToLowerInvariant();
        // "spot" and "future_perp" from TryGetMarket pass through unchanged; the listed future
        // aliases all collapse to "future_perp".
        return normalized is "future" or "futures" or "perp" or "linear"
            ? "future_perp"
            : normalized;
    }

    private static string BuildDatabaseSymbol(Symbol symbol)
    {
        // These exchanges keep the exchange's own symbol name, only trimmed and uppercased, so
        // "btc_usdt" becomes "BTC_USDT".
        if (symbol.Exchange == ExchangeType.OKX ||
            symbol.Exchange == ExchangeType.GateIo ||
            (symbol.Exchange == ExchangeType.Mexc && symbol.Type == SymbolType.Future))
            return symbol.Name.Trim().ToUpperInvariant();

        // Other symbols are rebuilt from base and quote, falling back to the name, with
        // non-alphanumerics stripped: "BTC-USDT" becomes "BTCUSDT".
        var source = !string.IsNullOrWhiteSpace(symbol.BaseAsset) && !string.IsNullOrWhiteSpace(symbol.QuoteAsset)
            ? symbol.BaseAsset + symbol.QuoteAsset
            : symbol.Name;

        return new string(source.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    private DensityLifetime.DensityLifetimeClient GetClient(string address)
    {
        using (_gate.EnterScope())
        {
            // Checked again under the lock, so no channel is created after Dispose has cleared
            // them.
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Switching to another address keeps the old channel, one per address, until this
            // client is disposed, since a call on it may still be in flight from another thread.
            if (_client is not null && string.Equals(_channelAddress, address, StringComparison.OrdinalIgnoreCase))
                return _client;

            // The current channel is parked under its own address before the switch.
            if (_channel is not null && _channelAddress is not null)
                _retiredChannels[_channelAddress] = _channel;
            // A parked channel for the target address is reused; otherwise a new one is built on
            // the shared HttpClient.
            _channel = _retiredChannels.Remove(address, out var keptChannel)
                ? keptChannel
                : GrpcChannel.ForAddress(address, new GrpcChannelOptions
                {
                    HttpClient = _httpClient,
                });
            _client = new DensityLifetime.DensityLifetimeClient(_channel);
            _channelAddress = address;
            return _client;
        }
    }

    private void RememberSuccessfulAddress(string address)
    {
        // Lets the next GetSnapshotAsync call start with this address.
        using (_gate.EnterScope())
            _lastSuccessfulAddress = address;
    }

    private void InitializeClient()
    {
        var proxy = TradingCore.BraroroLK.Proxy?.ConvertToHTTPProxy();
        // Keep-alive pings go out every 20 seconds with 15 seconds to answer, connecting is capped
        // at 5 seconds, extra HTTP/2 connections may open when one is full of streams, and the
        // proxy is used only when one is configured.
        var httpHandler = new SocketsHttpHandler
        {
            KeepAlivePingDelay = TimeSpan.FromSeconds(20),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(15),
            ConnectTimeout = TimeSpan.FromSeconds(5),
            EnableMultipleHttp2Connections = true,
            Proxy = proxy,
            UseProxy = proxy is not null
        };

        // Every channel built by GetClient shares this HttpClient until ReInitializeClient or
        // Dispose replaces or disposes it.
        _httpClient = new HttpClient(httpHandler);
    }
}
