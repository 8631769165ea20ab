// The four services of the market services stand-in (see MarketServicesApp.cs), each answering
// from what ExchangeFeed reads off the exchange stand-in. Exchange 0 is Binance (the terminal's
// ExchangeType), market 0 spot and 1 futures (its SymbolType); credentials in the requests are
// accepted as they come.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Braroro;
using Braroro.HistoryService.Protos;
using Braroro.OpenInterest.Protos;
using Grpc.Core;
using VolumesTtlServer.Protos;

namespace TradeApp.Stubs.MarketServices;

/// <summary>
/// symbols.Messenger/ServerDataStream: a snapshot of the exchange's symbols (type 0, then 3), then
/// a change message (type 1, modifyState 4) for each symbol that the exchange adds or whose status
/// changes later: one about to trade is announced as PreTrading (exchangeState 0) with its listing
/// time, one that starts trading (exchangeState 1) is the new listing; and an empty change message
/// every 10 s between them.
/// </summary>
internal sealed class ListingService(ExchangeFeed feed) : Messenger.MessengerBase
{
    public override async Task ServerDataStream(StreamRequest request, IServerStreamWriter<StreamResponse> responseStream, ServerCallContext context)
    {
        var cancellation = context.CancellationToken;
        var listed = Channel.CreateUnbounded<ListedSymbol>();
        void OnListed(ListedSymbol symbol) => listed.Writer.TryWrite(symbol);
        feed.Listed += OnListed;
        try
        {
            var snapshot = new SymbolsResponse { Type = 0 };
            snapshot.Symbols.AddRange((await feed.SymbolsAsync(cancellation).ConfigureAwait(false)).Select(s => ToSymbol(s, listing: false)));
            await responseStream.WriteAsync(new StreamResponse { Response = snapshot }, cancellation).ConfigureAwait(false);
            await responseStream.WriteAsync(new StreamResponse { Response = new SymbolsResponse { Type = 3 } }, cancellation).ConfigureAwait(false);
            while (!cancellation.IsCancellationRequested)
            {
                using (var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    wait.CancelAfter(TimeSpan.FromSeconds(10));
                    await listed.Reader.WaitToReadAsync(wait.Token).AsTask().ContinueWith(_ => { }, CancellationToken.None).ConfigureAwait(false);
                }

                var changes = new SymbolsResponse { Type = 1 };
                while (listed.Reader.TryRead(out var symbol))
                    changes.Symbols.Add(ToSymbol(symbol, listing: true));
                await responseStream.WriteAsync(new StreamResponse { Response = changes }, cancellation).ConfigureAwait(false);
            }
        }
        finally
        {
            feed.Listed -= OnListed;
        }
    }

    private static Symbol ToSymbol(ListedSymbol listed, bool listing)
    {
        var info = listed.Info;
        JsonNode? Filter(string type) => info["filters"]!.AsArray().FirstOrDefault(f => f!["filterType"]!.GetValue<string>() == type);
        decimal Number(JsonNode? node, string name) => node?[name] is { } value ? decimal.Parse(value.GetValue<string>(), CultureInfo.InvariantCulture) : 0m;
        var price = Filter("PRICE_FILTER");
        var lot = Filter("LOT_SIZE");
        var percent = Filter("PERCENT_PRICE");
        var onboard = info["onboardDate"]?.GetValue<long>();
        var symbol = new Symbol
        {
            Name = listed.Name, Exchange = 0, Type = listed.Futures ? 1u : 0u, BaseAsset = info["baseAsset"]!.GetValue<string>(),
            QuoteAsset = info["quoteAsset"]!.GetValue<string>(), Title = listed.Name,
            // The terminal's OrderType flags, as its Binance mapper takes the exchange's names (BinanceEnumConverters.ConvertOrderType):
            // market 1, limit 2, stop limit 4, stop market 8, stop loss 16, take profit 32.
            AllowedOrderTypes = info["orderTypes"]!.AsArray().Aggregate(0ul, (flags, t) => flags | (t!.GetValue<string>() switch
            {
                "MARKET" => 1ul, "LIMIT" => 2ul, "STOP" or "STOP_LOSS_LIMIT" => 4ul, "TRAILING_STOP_MARKET" => 8ul,
                "STOP_MARKET" or "STOP_LOSS" => 16ul, "TAKE_PROFIT_MARKET" or "TAKE_PROFIT_LIMIT" => 32ul, _ => 0ul,
            })),
            TickSize = Number(price, "tickSize"), MinPrice = Number(price, "minPrice"), MaxPrice = Number(price, "maxPrice"),
            StepSize = Number(lot, "stepSize"), MinQuantity = Number(lot, "minQty"), MaxQuantity = Number(lot, "maxQty"),
            MarketMaxQuantity = Number(Filter("MARKET_LOT_SIZE"), "maxQty"),
            MinNotional = Number(Filter(listed.Futures ? "MIN_NOTIONAL" : "NOTIONAL"), listed.Futures ? "notional" : "minNotional"),
            MultiplierUp = Number(percent, "multiplierUp"), MultiplierDown = Number(percent, "multiplierDown"),
            // The terminal's TradeStatus: PreTrading 0, Trading 1, Unknown 4, Break 5.
            ExchangeState = listed.Status switch { "TRADING" => 1u, "PRE_TRADING" or "PENDING_TRADING" => 0u, "BREAK" => 5u, _ => 4u },
            ModifyState = listing ? 4u : 0u,
            // The exchange's onboard date (futures); else a symbol that starts trading after the
            // first read is listed when it was seen to, and the others have none (0).
            ListingTime = onboard is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcTicks : listing && listed.Status == "TRADING" ? listed.Seen.Ticks : 0,
            MinLeverage = listed.Futures ? 1 : 0, MaxLeverage = listed.Futures ? 125 : 0, LeverageStep = listed.Futures ? 1 : 0,
            HashCode = StableHash((listed.Futures ? "futures:" : "spot:") + listed.Name),
        };
        return symbol;
    }

    private static int StableHash(string text) => text.Aggregate(unchecked((int)2166136261), (hash, c) => unchecked((hash ^ c) * 16777619));
}

/// <summary>
/// braroro.history.HistoryService: Binance as the one exchange served; candles newest first from
/// the exchange's klines of its trades; 5-second clusters (buy = taker buy) of the trades of the
/// last 4 h 04 min, the window the DOM shows.
/// </summary>
internal sealed class HistoryService(ExchangeFeed feed) : Braroro.HistoryService.Protos.HistoryService.HistoryServiceBase
{
    private const int ChunkSize = 1000;
    private static readonly TimeSpan ClusterWindow = TimeSpan.FromMinutes(244);

    public override Task<GetSupportedExchangesResponse> GetSupportedExchanges(GetSupportedExchangesRequest request, ServerCallContext context) =>
        Task.FromResult(new GetSupportedExchangesResponse { Code = 200, Exchanges = { 0u } });

    public override async Task GetKlinesReverse(GetKlinesRequest request, IServerStreamWriter<GetKlinesResponse> responseStream, ServerCallContext context)
    {
        var cancellation = context.CancellationToken;
        var length = IntervalMs(request.Interval);
        JsonNode klines;
        try
        {
            if (request.Exchange != 0 || length is null)
                throw new HttpRequestException("unsupported");
            var to = request.ToMs < 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : request.ToMs;
            klines = await feed.GetAsync(request.Market == 1, $"klines?symbol={request.Symbol}&interval={request.Interval.ToLowerInvariant()}&startTime={request.FromMs}&endTime={to + length - 1}&limit={(request.Limit > 0 ? request.Limit : int.MaxValue)}", cancellation).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            await responseStream.WriteAsync(new GetKlinesResponse { Code = 400, Message = e.Message }, cancellation).ConfigureAwait(false);
            return;
        }

        double Number(JsonNode? node) => double.Parse(node!.GetValue<string>(), CultureInfo.InvariantCulture);
        var candles = klines.AsArray().Reverse().Select(k => new KlineProto
        {
            TimeMs = k![0]!.GetValue<long>(), Open = Number(k[1]), High = Number(k[2]), Low = Number(k[3]), Close = Number(k[4]), Volume = Number(k[5]),
        }).ToList();
        for (var i = 0; i == 0 || i < candles.Count; i += ChunkSize)
            await responseStream.WriteAsync(new GetKlinesResponse { Code = 200, Klines = { candles.Skip(i).Take(ChunkSize) } }, cancellation).ConfigureAwait(false);
    }

    public override async Task GetClusters(GetClustersRequest request, IServerStreamWriter<GetClustersResponse> responseStream, ServerCallContext context)
    {
        var cancellation = context.CancellationToken;
        var length = IntervalMs(request.Interval);
        JsonNode trades;
        try
        {
            if (request.Exchange != 0 || length is null)
                throw new HttpRequestException("unsupported");
            trades = await feed.GetAsync(request.Market == 1, $"aggTrades?symbol={request.Symbol}&limit=50000", cancellation).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            await responseStream.WriteAsync(new GetClustersResponse { Code = 400, Message = e.Message }, cancellation).ConfigureAwait(false);
            return;
        }

        var since = DateTimeOffset.UtcNow.Subtract(ClusterWindow).ToUnixTimeMilliseconds();
        var clusters = trades.AsArray().Select(t => (Time: t!["T"]!.GetValue<long>(), Price: t["p"]!.GetValue<string>(),
                Quantity: double.Parse(t["q"]!.GetValue<string>(), CultureInfo.InvariantCulture), TakerSells: t["m"]!.GetValue<bool>()))
            .Where(t => t.Time >= since)
            .GroupBy(t => t.Time / length!.Value * length.Value)
            .Select(bucket => new ClusterProto
            {
                TimeMs = bucket.Key,
                Levels =
                {
                    bucket.GroupBy(t => t.Price).Select(level => new ClusterLevelProto
                    {
                        PriceLevel = double.Parse(level.Key, CultureInfo.InvariantCulture),
                        BuyVolume = level.Where(t => !t.TakerSells).Sum(t => t.Quantity), SellVolume = level.Where(t => t.TakerSells).Sum(t => t.Quantity),
                    }),
                },
            }).ToList();
        for (var i = 0; i == 0 || i < clusters.Count; i += ChunkSize)
            await responseStream.WriteAsync(new GetClustersResponse { Code = 200, Clusters = { clusters.Skip(i).Take(ChunkSize) } }, cancellation).ConfigureAwait(false);
    }

    /// <summary>"1S", "5s", "1m", ...: the interval's length in milliseconds.</summary>
    private static long? IntervalMs(string interval) =>
        interval.Length > 1 && long.TryParse(interval[..^1], out var count) && char.ToLowerInvariant(interval[^1]) is var unit && unit is 's' or 'm'
            ? count * (unit == 's' ? 1_000 : 60_000)
            : null;
}

/// <summary>
/// history.TerminalStreamService/OpenTerminalStream: Binance as the one exchange served (which makes
/// the terminal's connection ready), a pong to each ping, oi_history candles of the futures' open
/// interest as sampled since this stand-in started, and an oi_update with each new sample of a
/// subscribed symbol.
/// </summary>
internal sealed class OpenInterestService(ExchangeFeed feed) : TerminalStreamService.TerminalStreamServiceBase
{
    public override async Task OpenTerminalStream(IAsyncStreamReader<TerminalRequest> requestStream, IServerStreamWriter<TerminalResponse> responseStream, ServerCallContext context)
    {
        var cancellation = context.CancellationToken;
        var outgoing = Channel.CreateUnbounded<TerminalResponse>();
        var subscribed = new ConcurrentDictionary<string, uint>();
        void OnSampled(string symbol, OiSample sample)
        {
            if (subscribed.TryGetValue(symbol, out var exchange))
                outgoing.Writer.TryWrite(new TerminalResponse { OiUpdate = new OiUpdate { Exchange = exchange, Symbol = symbol, Candle = Candle(sample.Time, [sample], false) } });
        }

        feed.Sampled += OnSampled;
        var writing = Task.Run(async () =>
        {
            await foreach (var response in outgoing.Reader.ReadAllAsync(cancellation).ConfigureAwait(false))
                await responseStream.WriteAsync(response, cancellation).ConfigureAwait(false);
        }, cancellation);
        outgoing.Writer.TryWrite(new TerminalResponse { SupportedExchanges = new SupportedExchangesResponse { Exchanges = { new Braroro.OpenInterest.Protos.ExchangeInfo { Id = 0 } } } });
        try
        {
            await foreach (var request in requestStream.ReadAllAsync(cancellation).ConfigureAwait(false))
            {
                switch (request.CommandCase)
                {
                    case TerminalRequest.CommandOneofCase.Ping:
                        outgoing.Writer.TryWrite(new TerminalResponse { Pong = new PongResponse { ClientTimeMs = request.Ping.ClientTimeMs, ServerTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() } });
                        break;
                    case TerminalRequest.CommandOneofCase.SubscribeOi when request.SubscribeOi.Exchange == 0:
                        subscribed[request.SubscribeOi.Symbol] = request.SubscribeOi.Exchange;
                        break;
                    case TerminalRequest.CommandOneofCase.UnsubscribeOi:
                        subscribed.TryRemove(request.UnsubscribeOi.Symbol, out _);
                        break;
                    case TerminalRequest.CommandOneofCase.UnsubscribeAll:
                        subscribed.Clear();
                        break;
                    case TerminalRequest.CommandOneofCase.GetOiHistory:
                        outgoing.Writer.TryWrite(History(request.GetOiHistory));
                        break;
                }
            }
        }
        finally
        {
            feed.Sampled -= OnSampled;
            outgoing.Writer.TryComplete();
        }

        await writing.ContinueWith(_ => { }, CancellationToken.None).ConfigureAwait(false);
    }

    private TerminalResponse History(GetOiHistoryRequest request)
    {
        if (request.Exchange != 0 || !feed.IsFuturesSymbol(request.Symbol) || !Periods.TryGetValue(request.Interval, out var seconds))
            return new TerminalResponse { Error = new ErrorResponse { Code = 400, Message = $"unsupported: {request.Exchange} {request.Symbol} {request.Interval}", RequestId = request.RequestId } };
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var candles = feed.OpenInterestOf(request.Symbol).Where(s => s.Time >= PeriodStart(request.FromMs, seconds) && s.Time <= request.ToMs)
            .GroupBy(s => PeriodStart(s.Time, seconds))
            .Select(period => Candle(period.Key, period.ToList(), NextPeriodStart(period.Key, seconds) <= now));
        return new TerminalResponse
        {
            OiHistory = new OiHistoryResponse
            {
                Exchange = request.Exchange, Symbol = request.Symbol, Interval = request.Interval, FromMs = request.FromMs, ToMs = request.ToMs,
                Candles = { candles }, RequestId = request.RequestId, IsLast = true,
            },
        };
    }

    private static OiCandleProto Candle(long time, IReadOnlyList<OiSample> samples, bool closed) => new()
    {
        TimeMs = time, OpenCoin = samples[0].Coin, HighCoin = samples.Max(s => s.Coin), LowCoin = samples.Min(s => s.Coin), CloseCoin = samples[^1].Coin,
        OpenUsdt = samples[0].Usdt, HighUsdt = samples.Max(s => s.Usdt), LowUsdt = samples.Min(s => s.Usdt), CloseUsdt = samples[^1].Usdt, IsClosed = closed,
    };

    /// <summary>The terminal's KlineIntervalType names with their length in seconds (a week starts on Monday, a month on its first day).</summary>
    private static readonly Dictionary<string, long> Periods = new()
    {
        ["OneSecond"] = 1, ["FiveSeconds"] = 5, ["TenSeconds"] = 10, ["FifteenSeconds"] = 15, ["ThirtySeconds"] = 30, ["OneMinute"] = 60,
        ["FiveMinutes"] = 300, ["FifteenMinutes"] = 900, ["ThirtyMinutes"] = 1800, ["OneHour"] = 3600, ["TwoHours"] = 7200,
        ["FourHours"] = 14400, ["OneDay"] = 86400, ["OneWeek"] = 604800, ["OneMonth"] = 2419200,
    };

    private static long PeriodStart(long time, long seconds)
    {
        const long monday = 3L * 86_400_000;
        if (seconds == 2419200)
            return DateTimeOffset.FromUnixTimeMilliseconds(time) is var t ? new DateTimeOffset(t.Year, t.Month, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds() : 0;
        return seconds == 604800 ? (time + monday) / 604_800_000 * 604_800_000 - monday : time / (seconds * 1000) * seconds * 1000;
    }

    private static long NextPeriodStart(long start, long seconds) =>
        seconds == 2419200 ? DateTimeOffset.FromUnixTimeMilliseconds(start).AddMonths(1).ToUnixTimeMilliseconds() : start + seconds * 1000;
}

/// <summary>
/// braroro.density.DensityLifetime/GetDensityLifetime: the levels of the exchange's book (Binance
/// spot or futures) whose full price in USDT reaches the asked threshold (this stand-in's own,
/// 20 000, when none is asked), each with the time since its price has stood in the book.
/// </summary>
internal sealed class DensityLifetimeService(ExchangeFeed feed) : DensityLifetime.DensityLifetimeBase
{
    private const decimal DefaultThreshold = 20_000m;

    public override async Task<DensityLifetimeResponse> GetDensityLifetime(DensityLifetimeRequest request, ServerCallContext context)
    {
        var futures = request.Market == "future_perp";
        var listed = (await feed.SymbolsAsync(context.CancellationToken).ConfigureAwait(false)).Any(s => s.Futures == futures && s.Name == request.Symbol);
        if (request.Exchange != "binance" || request.Market is not ("spot" or "future_perp") || !listed)
            return new DensityLifetimeResponse { Code = 400, Message = $"unsupported: {request.Exchange} {request.Market} {request.Symbol}" };
        if (feed.BookOf(futures, request.Symbol) is not { } book)
            return new DensityLifetimeResponse { Code = 204, Message = "the book is not read yet" };
        var threshold = decimal.TryParse(request.MinFullPriceUsdt, NumberStyles.Number, CultureInfo.InvariantCulture, out var asked) ? asked : DefaultThreshold;
        var response = new DensityLifetimeResponse
        {
            Code = 200, IsReady = true, ServerTimeUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), FetchedAtUnixMs = book.FetchedAt, Version = (ulong)book.FetchedAt,
        };
        response.Levels.AddRange(book.Levels().Where(l => l.Price * l.Quantity >= threshold).Select(l => new DensityLevel
        {
            Price = (double)l.Price, Quantity = (double)l.Quantity, FullPrice = (double)(l.Price * l.Quantity), CreatedTimeUnixMs = l.Since,
        }));
        return response;
    }
}
