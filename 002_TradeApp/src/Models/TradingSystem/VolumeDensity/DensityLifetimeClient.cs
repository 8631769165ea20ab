/*
 * Fetches a density-lifetime snapshot for one symbol from a gRPC server, trying a list of
 * configured addresses. TryCreateRequest first builds the request, turning unsupported symbols
 * into a failure result without any network call. GetSnapshotAsync tries the address that last
 * answered, then the others in order, with a three-second limit per attempt; the first address
 * that returns any response wins, and its reply is mapped by MapResponse into a success or a
 * status-coded failure. Channel state and the preferred address are shared across calls under one
 * lock, and every channel uses the one HttpClient disposed last in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using TradeApp.Core;
using TradeApp.Models.Notification;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;
using VolumesTtlServer.Protos;
using DensityLifetimeProtoClient = VolumesTtlServer.Protos.DensityLifetime.DensityLifetimeClient;

namespace TradeApp.Models.TradingSystem.VolumeDensity;

/// <summary>
/// Fetches density-lifetime snapshots over gRPC, trying the last address that answered before the
/// configured list; keeps one channel per address.
/// </summary>
internal sealed class DensityLifetimeClient : IDisposable
{
    /// <summary>
    /// Applies per address, so with three unreachable addresses one call can take about nine
    /// seconds.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);

    private readonly HttpClient _httpClient;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Channels for addresses that are no longer current, keyed case-insensitively so "Host" and
    /// "host" share one entry.
    /// </summary>
    private readonly Dictionary<string, GrpcChannel> _retiredChannels = new(StringComparer.OrdinalIgnoreCase);
    private GrpcChannel? _channel;
    private DensityLifetimeProtoClient? _protoClient;
    private string? _channelAddress;
    private string? _preferredAddress;
    private bool _isDisposed;

    public DensityLifetimeClient()
    {
        // Idle connections are pinged every 20 s and dropped if no reply comes within 15 s;
        // multiple HTTP/2 connections let concurrent calls go beyond a single connection's stream
        // limit.
        var handler = new SocketsHttpHandler
        {
            KeepAlivePingDelay = TimeSpan.FromSeconds(20),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(15),
            EnableMultipleHttp2Connections = true
        };

        _httpClient = new HttpClient(handler);
    }

    public async Task<DensityLifetimeFetchResult> GetSnapshotAsync(
        Symbol symbol,
        decimal? minFullPriceUsdt,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        // An unsupported symbol fails here before the address list is even checked.
        if (!TryCreateRequest(symbol, minFullPriceUsdt, out var request))
            return DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.UnsupportedSymbol);

        var addresses = SymbolsManager.VolumesTtlServerAddresses;
        // An empty address list is the one case that both shows a toast and throws rather than
        // returning a failure result.
        if (addresses.Count == 0)
        {
            ProgramCore.Notifier.PublishToast(AppNotification.DensityLifetimeUnavailable);
            throw new InvalidOperationException("Volumes TTL server address is not configured");
        }

        string? preferredAddress;
        // The preferred address is read once, so a concurrent SetPreferredAddress cannot change it
        // midway through this call.
        lock (_syncRoot)
        {
            preferredAddress = _preferredAddress;
        }

        DensityLifetimeFetchResult? preferredAddressResult = null;

        if (preferredAddress is not null)
        {
            var preferred = await TryFetchFromAddressAsync(preferredAddress, request, cancellationToken).ConfigureAwait(false);
            // ShouldReturn means the server answered, even with a code like 403, so that answer is
            // returned without trying other addresses.
            if (preferred.ShouldReturn || cancellationToken.IsCancellationRequested)
                return preferred.Result;

            preferredAddressResult = preferred.Result;
        }

        foreach (var address in addresses)
        {
            // Skips the address already tried; with preferred B and list [A, B, C] the order is B,
            // A, C.
            if (string.Equals(address, preferredAddress, StringComparison.OrdinalIgnoreCase))
                continue;

            var fetched = await TryFetchFromAddressAsync(address, request, cancellationToken).ConfigureAwait(false);
            if (fetched.ShouldReturn)
            {
                // Only an address reached through this loop is recorded, since a preferred address
                // that answers is already the preferred one.
                SetPreferredAddress(address);
                return fetched.Result;
            }

            if (cancellationToken.IsCancellationRequested)
                return fetched.Result;

            // Overwritten on each failure, so when all fail the caller sees the last address's
            // failure.
            preferredAddressResult = fetched.Result;
        }

        return preferredAddressResult ?? DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.ServerError);
    }

    private async Task<(bool ShouldReturn, DensityLifetimeFetchResult Result)> TryFetchFromAddressAsync(
        string address,
        DensityLifetimeRequest request,
        CancellationToken cancellationToken)
    {
        // Linking lets either the caller's token or the three-second timer end the call.
        using var timeoutCts = new CancellationTokenSource(RequestTimeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            // An ObjectDisposedException from here is not caught below and reaches the caller.
            var protoClient = GetProtoClient(address);
            var response = await protoClient.GetDensityLifetimeAsync(request, cancellationToken: linkedCts.Token)
                .ConfigureAwait(false);

            // Any reply counts as an answer, whatever Code it carries.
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
        catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled && cancellationToken.IsCancellationRequested)
        {
            return (false, DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.Canceled, ex.Message));
        }
        catch (RpcException ex) when (ex.StatusCode is StatusCode.DeadlineExceeded or StatusCode.Cancelled)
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
        // After this, GetSnapshotAsync and GetProtoClient throw ObjectDisposedException.
        if (_isDisposed)
            return;

        _isDisposed = true;

        lock (_syncRoot)
        {
            // The channels are disposed before the HttpClient they all share.
            _channel?.Dispose();
            _channel = null;
            foreach (var retired in _retiredChannels.Values)
                retired.Dispose();
            _retiredChannels.Clear();
            _protoClient = null;
            _channelAddress = null;
            _preferredAddress = null;
        }

        _httpClient.Dispose();
    }

    private static bool TryCreateRequest(
        Symbol symbol,
        decimal? minFullPriceUsdt,
        out DensityLifetimeRequest request)
    {
        // Callers may use request only when this method returns true.
        request = null!;

        if (!ExchangeTypeUtility.TryGetDensityLifetime(symbol.Exchange, out var exchange))
            return false;

        if (!TryGetLifetimeMarket(symbol.Type, out var market))
            return false;

        // Only USDT-quoted symbols are supported, compared case-insensitively.
        if (!string.Equals(symbol.QuoteAsset, "USDT", StringComparison.OrdinalIgnoreCase))
            return false;

        var serverSymbol = GetServerSymbol(symbol);
        if (string.IsNullOrWhiteSpace(serverSymbol))
            return false;

        // MinFullPriceUsdt is formatted with the invariant culture, so 1500.5 is sent as "1500.5"
        // and never "1500,5"; a null value is sent as an empty string.
        request = new DensityLifetimeRequest
        {
            Version = "1.0",
            ApiKey = SymbolsManager.ServerApiKey,
            User = BraroroLK.UserID,
            Time = SymbolsManager.AuthorizeTimeStamp,
            Exchange = NormalizeExchange(exchange),
            Market = NormalizeMarket(market),
            Symbol = serverSymbol,
            MinFullPriceUsdt = minFullPriceUsdt?.ToString(CultureInfo.InvariantCulture) ?? string.Empty
        };

        return true;
    }

    /// <summary>
    /// Returns the cached client when the address matches; otherwise switches to the channel
    /// kept for that address, or builds one.
    /// </summary>
    private DensityLifetimeProtoClient GetProtoClient(string address)
    {
        lock (_syncRoot)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);

            // A matching address reuses the client, so repeated calls to one server build nothing.
            if (_protoClient is not null &&
                string.Equals(_channelAddress, address, StringComparison.OrdinalIgnoreCase))
            {
                return _protoClient;
            }

            // The old channel is kept, one per address, until this client is disposed, since a call
            // on it may still be in flight from another thread; the shared HttpClient survives
            // because it is passed in, not owned by the channel.
            if (_channel is not null && _channelAddress is not null)
                _retiredChannels[_channelAddress] = _channel;
            // Switching A to B to A retires A's channel, then restores it and retires B's, so each
            // address has at most one channel.
            _channel = _retiredChannels.Remove(address, out var keptChannel)
                ? keptChannel
                : GrpcChannel.ForAddress(
                address,
                new GrpcChannelOptions
                {
                    HttpClient = _httpClient
                });
            _protoClient = new DensityLifetimeProtoClient(_channel);
            _channelAddress = address;

            return _protoClient;
        }
    }

    private void SetPreferredAddress(string address)
    {
        lock (_syncRoot)
        {
            _preferredAddress = address;
        }
    }

    private static DensityLifetimeFetchResult MapResponse(DensityLifetimeResponse response)
    {
        // A 200 code counts as a snapshot only when IsReady is set; 200 without it or 204 gives
        // NotReady, 400 UnsupportedSymbol, 403 AuthError, and any other code ServerError.
        return response.Code switch
        {
            200 when response.IsReady => MapReadySnapshot(response),
            200 => DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.NotReady, response.Message),
            204 => DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.NotReady, response.Message),
            400 => DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.UnsupportedSymbol, response.Message),
            403 => DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.AuthError, response.Message),
            _ => DensityLifetimeFetchResult.Fail(DensityLifetimeFetchStatus.ServerError, response.Message)
        };
    }

    private static DensityLifetimeFetchResult MapReadySnapshot(DensityLifetimeResponse response)
    {
        var levels = new List<DensityLifetimeLevel>(response.Levels.Count);

        foreach (var level in response.Levels)
        {
            var price = (decimal)level.Price;
            var quantity = (decimal)level.Quantity;
            var fullPrice = (decimal)level.FullPrice;
            // Unix milliseconds become a UTC DateTimeOffset.
            var createdAt = DateTimeOffset.FromUnixTimeMilliseconds(level.CreatedTimeUnixMs);

            levels.Add(new DensityLifetimeLevel(price, quantity, fullPrice, createdAt));
        }

        return DensityLifetimeFetchResult.Success(new DensityLifetimeSnapshot(
            DateTimeOffset.FromUnixTimeMilliseconds(response.ServerTimeUnixMs),
            response.FetchedAtUnixMs > 0L
                ? DateTimeOffset.FromUnixTimeMilliseconds(response.FetchedAtUnixMs)
                : null,
            response.Version,
            levels));
    }

    private static bool TryGetLifetimeMarket(SymbolType symbolType, out string market)
    {
        // Only spot and future symbol types are supported; any other type yields an empty string
        // and false.
        market = symbolType switch
        {
            SymbolType.Spot => "spot",
            SymbolType.Future => "future_perp",
            _ => string.Empty
        };

        return !string.IsNullOrEmpty(market);
    }

    private static string NormalizeExchange(string exchange)
    {
        // Trims and lowercases first, so " Gate.IO " becomes "gate" and "OKEX" becomes "okx";
        // other names pass through lowercased.
        return exchange.Trim().ToLowerInvariant() switch
        {
            "gateio" or "gate.io" => "gate",
            "okex" => "okx",
            var value => value
        };
    }

    private static string NormalizeMarket(string market)
    {
        // Values from TryGetLifetimeMarket ("spot", "future_perp") pass through unchanged; the
        // aliases fold into "future_perp".
        var normalized = market.Trim().ToLowerInvariant();

        return normalized switch
        {
            "future" or "futures" or "perp" or "linear" => "future_perp",
            _ => normalized
        };
    }

    private static string GetServerSymbol(Symbol symbol)
    {
        // For these exchanges the symbol's own name is kept with any separators and only trimmed
        // and uppercased.
        if (symbol.Exchange is ExchangeType.OKX or ExchangeType.GateIo ||
            symbol.Exchange == ExchangeType.Mexc && symbol.Type == SymbolType.Future)
        {
            return symbol.Name.Trim().ToUpperInvariant();
        }

        // Falls back to Name when either asset is blank, e.g. a Name "btc/usdt" becomes "BTCUSDT".
        var concated = !string.IsNullOrWhiteSpace(symbol.BaseAsset) && !string.IsNullOrWhiteSpace(symbol.QuoteAsset)
            ? symbol.BaseAsset + symbol.QuoteAsset
            : symbol.Name;

        // Non-alphanumeric characters are dropped, so "btc" + "USDT" becomes "BTCUSDT".
        return new string(concated.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }
}
