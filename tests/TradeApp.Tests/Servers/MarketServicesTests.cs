extern alias MarketServices;
using System.Threading.Channels;
using Avalonia.Headless.XUnit;
using Messenger = Braroro.Messenger;
using StreamRequest = Braroro.StreamRequest;
using Braroro.Enums;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.VolumeDensity;
using TradeApp.Models.TradingSystem.History;
using TradeApp.Stubs.Exchange;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Braroro;
using TradeApp.TradingSystem.Braroro.OpenInterest;
using Services = MarketServices::TradeApp.Stubs.MarketServices;

namespace TradeApp.Tests.Servers;

/// <summary>The open-interest and density-lifetime clients read the process-wide service addresses: these tests run alone.</summary>
[CollectionDefinition(nameof(MarketServicesTests), DisableParallelization = true)]
public sealed class MarketServicesCollection;

/// <summary>
/// The market services stand-in over the exchange stand-in, called through the terminal's own
/// clients as the sign-in reply sets them up: the listing stream (Messenger's client, as SymbolsManager calls it), the history
/// service's clusters and 5-second candles (BraroroHistoryServiceClient), the open-interest stream
/// (OpenInterestManager) and the density lifetime (BraroroDensityLifetimeClient).
/// </summary>
[Collection(nameof(MarketServicesTests))]
public sealed class MarketServicesTests : IAsyncLifetime
{
    private WebApplication? _exchange;
    private WebApplication? _services;

    public ValueTask InitializeAsync()
    {
        // xUnit creates a new class instance for each test, so this runs before every test.
        TestModeSetup.StartUserServices();
        return ValueTask.CompletedTask;
    }

    /// <summary>Starts the exchange (listing NEWUSDT after the delay, if given) and the services over it.</summary>
    private async Task<string> StartAsync(TimeSpan? listDelay = null)
    {
        // The servers are started inside each test so that each test can choose its own listing
        // delay. Without a delay nothing is listed later.
        _exchange = ExchangeApp.Build(new ExchangeOptions
        {
            Url = "http://127.0.0.1:0", ApiKey = "k", SecretKey = "s", Seed = 3, ListLater = listDelay is null ? null : "NEWUSDT", ListDelay = listDelay ?? default,
        });
        await _exchange.StartAsync(TestContext.Current.CancellationToken);
        // The services read the exchange at its bound address, so the exchange must be running
        // first. The short periods give fresh data within about a second.
        _services = Services.MarketServicesApp.Build(new Services.MarketServicesOptions
        {
            Url = "http://127.0.0.1:0", Exchange = _exchange.Urls.First(), SymbolsPeriod = TimeSpan.FromMilliseconds(300),
            BookPeriod = TimeSpan.FromMilliseconds(200), OpenInterestPeriod = TimeSpan.FromMilliseconds(200),
        });
        await _services.StartAsync(TestContext.Current.CancellationToken);
        return _services.Urls.First();
    }

    public async ValueTask DisposeAsync()
    {
        // A test can fail before StartAsync, so either server may be null. The services are
        // disposed before the exchange they read from.
        if (_services is not null)
            await _services.DisposeAsync();
        if (_exchange is not null)
            await _exchange.DisposeAsync();
    }

    /// <summary>The exchange's BTCUSDT as its symbol list gives it (the clients read only these fields).</summary>
    private static Symbol Btc(SymbolType type) =>
        new("BTCUSDT", ExchangeType.Binance, type) { TickSize = 0.1m, StepSize = 0.001m, Status = TradeStatus.Trading, BaseAsset = "BTC", QuoteAsset = "USDT" };

    [Fact]
    public async Task Listing_SnapshotWithTheUpcomingSymbolThenItsListingWhenTheExchangeListsIt()
    {
        var token = TestContext.Current.CancellationToken;
        // Two seconds keeps NEWUSDT upcoming in the first snapshot and still lets the listing
        // arrive during the test.
        var url = await StartAsync(listDelay: TimeSpan.FromSeconds(2));
        using var channel = GrpcChannel.ForAddress(url);
        // The request and reading as SymbolsManager.Connect makes them; the fields its ProcessMessage acts on.
        using var call = new Messenger.MessengerClient(channel).ServerDataStream(new StreamRequest { Version = "2.1", ApiKey = "key", User = "u", Time = "1" }, cancellationToken: token);
        var stream = call.ResponseStream;

        Assert.True(await stream.MoveNext(token));
        Assert.Equal(0, stream.Current.Response.Type);
        var snapshot = stream.Current.Response.Symbols;
        // Order() makes the check independent of the order in which the service sends the symbols.
        Assert.Equal(["BTCUSDT 0 1", "BTCUSDT 1 1", "ETHUSDT 0 1", "ETHUSDT 1 1", "NEWUSDT 0 0", "NEWUSDT 1 0"], snapshot.Select(x => $"{x.Name} {x.Type} {x.ExchangeState}").Order());
        Assert.All(snapshot, x => Assert.True(x.Exchange == 0 && x.TickSize > 0 && x.StepSize > 0 && x.QuoteAsset == "USDT"));
        // The upcoming futures listing carries its time (the terminal's Listings table shows it).
        Assert.InRange(snapshot.Single(x => x.Name == "NEWUSDT" && x.Type == 1).ListingTime - DateTime.UtcNow.Ticks, 0, 3 * TimeSpan.TicksPerSecond);
        Assert.True(await stream.MoveNext(token));
        Assert.Equal(3, stream.Current.Response.Type);
        var listed = new List<Braroro.Symbol>();
        // The two listings may come in one message or in two, so symbols are gathered until there
        // are two.
        while (listed.Count < 2)
        {
            Assert.True(await stream.MoveNext(token));
            Assert.Equal(1, stream.Current.Response.Type);
            listed.AddRange(stream.Current.Response.Symbols);
        }

        Assert.Equal(["NEWUSDT 0", "NEWUSDT 1"], listed.Select(x => $"{x.Name} {x.Type}").Order());
        // Once listed, the listing time must be within 10 s of now in either direction.
        Assert.All(listed, x => Assert.True(x.ModifyState == 4 && x.ExchangeState == 1 && x.BaseAsset == "NEW" && x.TickSize == 0.01m
            && Math.Abs(x.ListingTime - DateTime.UtcNow.Ticks) < 10 * TimeSpan.TicksPerSecond));
    }

    [AvaloniaFact]
    public async Task ClustersHistory_FiveSecondClustersOfTheExchangesTrades()
    {
        using var client = new BraroroHistoryServiceClient();
        // The address goes to the client directly, so this test leaves the process-wide addresses
        // alone.
        client.LoadSupportedExchanges([await StartAsync()]);
        var drawn = 0;

        var result = await client.GetClustersRequest(Btc(SymbolType.Future), TimeFrame.FiveSeconds, chunk => drawn += chunk.Count(), TestContext.Current.CancellationToken);

        Assert.Equal(BraroroHistoryFetchStatus.Success, result!.Status);
        // The exchange's seeded past: a trade every 30 s, so most of 4 h 04 min in 5-second buckets.
        Assert.InRange(result.Clusters.Count, 400, 600);
        // The chunks passed to the callback must add up to the final result, with none lost or
        // repeated.
        Assert.Equal(result.Clusters.Count, drawn);
        // Every cluster starts on a 5-second boundary.
        Assert.All(result.Clusters, c => Assert.Equal(0, c.TimeMs % 5000));
        Assert.Contains(result.Clusters, c => c.Levels.Any(l => l.BuyVolume > 0) );
        // A last cluster within the past minute shows the history reaches up to now.
        Assert.True(result.Clusters[^1].TimeMs > DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds());
    }

    [AvaloniaFact]
    public async Task Klines_FiveSecondCandlesOfTheLastHourNewestFirst()
    {
        using var client = new BraroroHistoryServiceClient();
        client.LoadSupportedExchanges([await StartAsync()]);
        // Rounded down to a 5-second boundary: 1_000_003_700 / 5000 * 5000 = 1_000_000_000.
        var from = DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeMilliseconds() / 5000 * 5000;

        var result = await client.GetKlinesRequest(Btc(SymbolType.Spot), KlineIntervalType.FiveSeconds, from, null, null, TestContext.Current.CancellationToken);

        Assert.Equal(BraroroHistoryFetchStatus.Success, result.Status);
        // One trade every 30 s gives about 120 candles an hour. Buckets without trades give no
        // candle, which is why every candle has Volume > 0.
        Assert.InRange(result.Klines.Count, 100, 200);
        // Newest first: times strictly decrease.
        Assert.True(result.Klines.Zip(result.Klines.Skip(1)).All(p => p.First.TimeMs > p.Second.TimeMs));
        Assert.All(result.Klines, k => Assert.True(k.TimeMs >= from && k.TimeMs % 5000 == 0 && k.Low <= k.Open && k.Open <= k.High && k.Volume > 0));
    }

    private sealed class OiListener : IOpenInterestListener
    {
        /// <summary>
        /// Nothing here reads the channel. It is unbounded so the manager's writes never wait.
        /// </summary>
        private readonly Channel<OiDataReadyNotification> _channel = Channel.CreateUnbounded<OiDataReadyNotification>();
        public ChannelWriter<OiDataReadyNotification> OiWriter => _channel.Writer;
    }

    [AvaloniaFact]
    public async Task OpenInterest_HistoryAndUpdatesOfTheSampledOpenInterest()
    {
        var symbol = Btc(SymbolType.Future);
        var addresses = TradingCore.SymbolsManager.OpenInterestServerAddresses;
        // This address is process-wide. It is restored in finally, and the collection runs these
        // tests one at a time for this reason.
        TradingCore.SymbolsManager.OpenInterestServerAddresses = [await StartAsync()];
        try
        {
            using var manager = new OpenInterestManager();
            await ExchangeTestKit.WaitForAsync(() => manager.CanLoadHistory, "the open-interest stream is not ready");
            // Samples of the stand-in's first second.
            await Task.Delay(1500, TestContext.Current.CancellationToken);

            manager.SubscribeAsync(new OiListener(), symbol, KlineIntervalType.OneSecond);

            // At least three candles make the spacing check cover two or more pairs.
            await ExchangeTestKit.WaitForAsync(() => manager.IsHistoryReady(symbol, KlineIntervalType.OneSecond) && manager.GetSnapshot(symbol, KlineIntervalType.OneSecond).Length >= 3,
                "no open-interest history");
            var candles = manager.GetSnapshot(symbol, KlineIntervalType.OneSecond);
            // One-second candles must be exactly 1000 ms apart, with no gaps.
            Assert.True(candles.Zip(candles.Skip(1)).All(p => p.Second.StartTime - p.First.StartTime == 1000));
            var last = candles[^1].StartTime;
            // A candle newer than the last one in the history shows live updates arrive after the
            // history.
            await ExchangeTestKit.WaitForAsync(() => manager.GetSnapshot(symbol, KlineIntervalType.OneSecond)[^1].StartTime > last, "no open-interest update");
        }
        finally
        {
            TradingCore.SymbolsManager.OpenInterestServerAddresses = addresses;
        }
    }

    [AvaloniaFact]
    public async Task DensityLifetime_TheBooksLargeLevelsWithTheTimeTheyHaveStood()
    {
        var symbol = Btc(SymbolType.Future);
        var addresses = TradingCore.SymbolsManager.VolumesTtlServerAddresses;
        TradingCore.SymbolsManager.VolumesTtlServerAddresses = [await StartAsync()];
        try
        {
            using var client = new BraroroDensityLifetimeClient();
            // After 1.5 s, some level has stood for at least 1 s, as the last assertion requires.
            await Task.Delay(1500, TestContext.Current.CancellationToken);

            var result = await client.GetSnapshotAsync(symbol, 20_000m, TestContext.Current.CancellationToken);

            Assert.Equal(DensityLifetimeFetchStatus.Success, result.Status);
            Assert.NotEmpty(result.Snapshot!.Levels);
            // Only levels whose FullPrice reaches the 20,000 threshold passed in come back.
            Assert.All(result.Snapshot.Levels, l => Assert.True(l.FullPrice >= 20_000m && l.CreatedTime <= result.Snapshot.ServerTime));
            Assert.Contains(result.Snapshot.Levels, l => result.Snapshot.ServerTime - l.CreatedTime >= TimeSpan.FromSeconds(1));
        }
        finally
        {
            TradingCore.SymbolsManager.VolumesTtlServerAddresses = addresses;
        }
    }
}
