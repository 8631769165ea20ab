// Stand-in for the market services that the crypto sign-in names (outside servers that cannot be
// reached here): one local gRPC server over plain HTTP/2 that answers the four services the
// terminal calls, each from the exchange stand-in (stubs/Exchange, Binance's REST dialect) at the
// URL it is given: the listing stream (symbols.Messenger), the history service
// (braroro.history.HistoryService: candles and clusters from the exchange's trades), the open
// interest stream (history.TerminalStreamService: candles of the open interest it samples) and the
// density lifetime (braroro.density.DensityLifetime: how long each large level of the book has
// stood). ExchangeFeed polls the exchange; the services in MarketServices.cs answer from it.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace TradeApp.Stubs.MarketServices;

public sealed class MarketServicesOptions
{
    /// <summary>The address to listen on (HTTP/2 without TLS); port 0 takes a free port.</summary>
    public string Url { get; init; } = "http://127.0.0.1:5070";
    /// <summary>The exchange stand-in's base URL.</summary>
    public string Exchange { get; init; } = "http://127.0.0.1:5090";
    /// <summary>How often the exchange's symbols, books and open interest are read.</summary>
    public TimeSpan SymbolsPeriod { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan BookPeriod { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan OpenInterestPeriod { get; init; } = TimeSpan.FromSeconds(5);
}

public static class MarketServicesApp
{
    public static WebApplication Build(MarketServicesOptions options)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(options.Url);
        // The terminal's channels speak HTTP/2 with prior knowledge on http:// addresses.
        builder.WebHost.ConfigureKestrel(k => k.ConfigureEndpointDefaults(l => l.Protocols = HttpProtocols.Http2));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<ExchangeFeed>();
        builder.Services.AddHostedService(s => s.GetRequiredService<ExchangeFeed>());
        var app = builder.Build();
        app.MapGrpcService<ListingService>();
        app.MapGrpcService<HistoryService>();
        app.MapGrpcService<OpenInterestService>();
        app.MapGrpcService<DensityLifetimeService>();
        return app;
    }
}

/// <summary>A symbol the exchange lists, as its exchange info gives it; Seen is when this stand-in first saw it.</summary>
internal sealed record ListedSymbol(bool Futures, string Name, JsonObject Info, DateTime Seen)
{
    public string Status => Info["status"]!.GetValue<string>();
}

internal sealed record OiSample(long Time, double Coin, double Usdt);

/// <summary>
/// Reads the exchange stand-in: its symbols (both markets), each book's levels with the time each
/// price has stood since it was first seen, and the futures' open interest sampled over time.
/// </summary>
internal sealed class ExchangeFeed(MarketServicesOptions options) : BackgroundService
{
    private readonly HttpClient _http = new() { BaseAddress = new Uri(options.Exchange), Timeout = TimeSpan.FromSeconds(10) };
    private readonly TaskCompletionSource _loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ConcurrentDictionary<(bool, string), ListedSymbol> _symbols = new();
    private readonly ConcurrentDictionary<(bool, string), Book> _books = new();
    private readonly ConcurrentDictionary<string, List<OiSample>> _openInterest = new();

    /// <summary>Raised for each symbol that appears, or whose status changes, after the first read.</summary>
    public event Action<ListedSymbol>? Listed;
    public event Action<string, OiSample>? Sampled;

    public async Task<IReadOnlyCollection<ListedSymbol>> SymbolsAsync(CancellationToken cancellation)
    {
        await _loaded.Task.WaitAsync(cancellation).ConfigureAwait(false);
        return _symbols.Values.ToList();
    }

    public Book? BookOf(bool futures, string symbol) => _books.GetValueOrDefault((futures, symbol));

    public OiSample[] OpenInterestOf(string symbol)
    {
        var samples = _openInterest.GetValueOrDefault(symbol);
        if (samples is null)
            return [];
        lock (samples)
            return samples.ToArray();
    }

    public bool IsFuturesSymbol(string symbol) => _symbols.ContainsKey((true, symbol));

    public async Task<JsonNode> GetAsync(bool futures, string path, CancellationToken cancellation) =>
        JsonNode.Parse(await _http.GetStringAsync((futures ? "/fapi/v1/" : "/api/v3/") + path, cancellation).ConfigureAwait(false))!;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var next = (Symbols: DateTime.MinValue, Books: DateTime.MinValue, OpenInterest: DateTime.MinValue);
        while (!stoppingToken.IsCancellationRequested)
        {
            var now = DateTime.UtcNow;
            try
            {
                if (now >= next.Symbols)
                {
                    await ReadSymbolsAsync(stoppingToken).ConfigureAwait(false);
                    next.Symbols = now + options.SymbolsPeriod;
                }

                if (now >= next.Books)
                {
                    foreach (var symbol in _symbols.Values.Where(s => s.Status == "TRADING"))
                        await ReadBookAsync(symbol, stoppingToken).ConfigureAwait(false);
                    next.Books = now + options.BookPeriod;
                }

                if (now >= next.OpenInterest)
                {
                    foreach (var symbol in _symbols.Values.Where(s => s.Futures && s.Status == "TRADING"))
                        await SampleOpenInterestAsync(symbol.Name, stoppingToken).ConfigureAwait(false);
                    next.OpenInterest = now + options.OpenInterestPeriod;
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !stoppingToken.IsCancellationRequested)
            {
                // The exchange is not up (yet): the next round tries again.
            }

            await Task.Delay(200, stoppingToken).ContinueWith(_ => { }, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task ReadSymbolsAsync(CancellationToken cancellation)
    {
        var first = !_loaded.Task.IsCompleted;
        foreach (var futures in new[] { false, true })
        {
            var info = await GetAsync(futures, "exchangeInfo", cancellation).ConfigureAwait(false);
            foreach (var item in info["symbols"]!.AsArray().OfType<JsonObject>())
            {
                var symbol = new ListedSymbol(futures, item["symbol"]!.GetValue<string>(), item, DateTime.UtcNow);
                if (_symbols.TryGetValue((futures, symbol.Name), out var known) && known.Status == symbol.Status)
                    continue;
                _symbols[(futures, symbol.Name)] = symbol;
                if (!first)
                    Listed?.Invoke(symbol);
            }
        }

        _loaded.TrySetResult();
    }

    private async Task ReadBookAsync(ListedSymbol symbol, CancellationToken cancellation)
    {
        var depth = await GetAsync(symbol.Futures, $"depth?symbol={symbol.Name}&limit=1000", cancellation).ConfigureAwait(false);
        _books.GetOrAdd((symbol.Futures, symbol.Name), _ => new Book()).Update(depth, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private async Task SampleOpenInterestAsync(string symbol, CancellationToken cancellation)
    {
        var openInterest = await GetAsync(true, $"openInterest?symbol={symbol}", cancellation).ConfigureAwait(false);
        var last = (await GetAsync(true, $"aggTrades?symbol={symbol}&limit=1", cancellation).ConfigureAwait(false)).AsArray().FirstOrDefault();
        var coin = double.Parse(openInterest["openInterest"]!.GetValue<string>(), CultureInfo.InvariantCulture);
        var price = last is null ? 0 : double.Parse(last["p"]!.GetValue<string>(), CultureInfo.InvariantCulture);
        var sample = new OiSample(openInterest["time"]!.GetValue<long>(), coin, coin * price);
        var samples = _openInterest.GetOrAdd(symbol, _ => []);
        lock (samples)
            samples.Add(sample);
        Sampled?.Invoke(symbol, sample);
    }
}

/// <summary>The levels of one book as last read, and since when each price has stood on its side.</summary>
internal sealed class Book
{
    private readonly Lock _sync = new();
    private Dictionary<(bool Bid, decimal Price), (decimal Quantity, long Since)> _levels = [];

    public long FetchedAt { get; private set; }

    public void Update(JsonNode depth, long now)
    {
        var levels = new Dictionary<(bool, decimal), (decimal, long)>();
        lock (_sync)
        {
            foreach (var bid in new[] { true, false })
                foreach (var level in depth[bid ? "bids" : "asks"]!.AsArray())
                {
                    var price = decimal.Parse(level![0]!.GetValue<string>(), CultureInfo.InvariantCulture);
                    var quantity = decimal.Parse(level[1]!.GetValue<string>(), CultureInfo.InvariantCulture);
                    levels[(bid, price)] = (quantity, _levels.TryGetValue((bid, price), out var old) ? old.Since : now);
                }

            _levels = levels;
            FetchedAt = now;
        }
    }

    public List<(decimal Price, decimal Quantity, long Since)> Levels()
    {
        lock (_sync)
            return _levels.Select(x => (x.Key.Price, x.Value.Quantity, x.Value.Since)).ToList();
    }
}
