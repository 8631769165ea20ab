// Stand-in for Binance's spot and futures servers (an outside exchange that cannot be reached
// here), speaking the REST and websocket dialects that the terminal's Binance connector calls
// (BinanceConsts' paths): exchange info, depth, klines, aggregated trades, time and ping; the
// market streams (/ws/<stream>, /stream with SUBSCRIBE, combined /stream?streams=); with the key
// it was started with: account, balances, positions, orders (limit and market, placed, matched
// and cancelled on its own books), listen keys and the user streams (futures /private/ws/<key>,
// spot websocket API userDataStream.subscribe.signature). Paths under /fapi, /public, /market
// and /private are the futures market; the others the spot market. Futures conditional orders: AlgoOrders.cs; the stops
// placed on the order call (spot STOP_LOSS(_LIMIT) and TAKE_PROFIT(_LIMIT); Aster's futures STOP(_MARKET), TAKE_PROFIT(_MARKET), TRAILING_STOP_MARKET) too.
// Other exchanges' dialects (Bybit.cs, Okx.cs, Bitget.cs, Mexc.cs) are served on ports of their own over these markets.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace TradeApp.Stubs.Exchange;

public sealed class ExchangeOptions
{
    public string Url { get; init; } = "http://127.0.0.1:5090";
    public required string ApiKey { get; init; }
    public required string SecretKey { get; init; }
    public int Seed { get; init; } = Environment.TickCount;
    /// <summary>Where the Bybit dialect (Bybit.cs) is served; none when null.</summary>
    public string? BybitUrl { get; init; }
    /// <summary>Where the OKX dialect (Okx.cs) is served; none when null.</summary>
    public string? OkxUrl { get; init; }
    /// <summary>Where the Bitget dialect (Bitget.cs) is served; none when null.</summary>
    public string? BitgetUrl { get; init; }
    /// <summary>Where the MEXC dialect (Mexc.cs) is served; none when null.</summary>
    public string? MexcUrl { get; init; }
    /// <summary>Where the Hyperliquid dialect (Hyperliquid.cs) is served; none when null.</summary>
    public string? HyperliquidUrl { get; init; }
    /// <summary>The wallet whose agent approvals Hyperliquid's dialect accepts (none accepted when null).</summary>
    public string? HyperliquidWallet { get; init; }
    /// <summary>Where Aster's market data (Aster.cs) is served; none when null.</summary>
    public string? AsterUrl { get; init; }
    /// <summary>The wallet whose agent approvals Aster's dialect accepts (none accepted when null).</summary>
    public string? AsterWallet { get; init; }
    /// <summary>Where Binance Alpha's market data (BinanceAlpha.cs) is served; none when null.</summary>
    public string? BinanceAlphaUrl { get; init; }
    /// <summary>Where the Gate.io dialect (GateIo.cs) is served; none when null.</summary>
    public string? GateIoUrl { get; init; }
    /// <summary>Where the KuCoin dialect (Kucoin.cs, spot and futures on one port) is served; none when null.</summary>
    public string? KucoinUrl { get; init; }
    /// <summary>Where BingX's, UpBit's, Coinbase's and Kraken's market data (BingX.cs, UpBit.cs, Coinbase.cs, Kraken.cs) are served; none when null.</summary>
    public string? BingXUrl { get; init; }
    public string? UpBitUrl { get; init; }
    public string? CoinbaseUrl { get; init; }
    public string? KrakenUrl { get; init; }
    /// <summary>The passphrase that goes with the key pair (OKX, Bitget, KuCoin).</summary>
    public string Passphrase { get; init; } = "stand-in";
    /// <summary>A symbol (quoted in USDT) that both markets list once ListDelay has passed, as a new listing (shown as about to trade until then).</summary>
    public string? ListLater { get; init; }
    public TimeSpan ListDelay { get; init; } = TimeSpan.FromSeconds(60);
}

public static class ExchangeApp
{
    public static WebApplication Build(ExchangeOptions options)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(new[] { options.Url, options.BybitUrl, options.OkxUrl, options.BitgetUrl, options.MexcUrl, options.HyperliquidUrl, options.AsterUrl, options.BinanceAlphaUrl, options.KucoinUrl, options.GateIoUrl,
            options.BingXUrl, options.UpBitUrl, options.CoinbaseUrl, options.KrakenUrl }.OfType<string>().ToArray());
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        var random = new Random(options.Seed);
        var markets = new Dictionary<string, Market> { ["spot"] = new(false, options, random), ["futures"] = new(true, options, random) };
        Market MarketOf(HttpContext c) => markets[c.Request.Path.StartsWithSegments("/fapi") || c.Request.Path.StartsWithSegments("/public")
            || c.Request.Path.StartsWithSegments("/market") || c.Request.Path.StartsWithSegments("/private") ? "futures" : "spot"];

        app.Map("/{**path}", async context =>
        {
            var market = MarketOf(context);
            if (context.WebSockets.IsWebSocketRequest)
            {
                await market.SocketAsync(context).ConfigureAwait(false);
                return;
            }

            var (status, reply) = market.Rest(context.Request);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(reply.ToJsonString()).ConfigureAwait(false);
        });
        if (options.BybitUrl is not null)
            Bybit.Map(app, options.BybitUrl, markets["spot"], markets["futures"]);
        if (options.OkxUrl is not null)
            Okx.Map(app, options.OkxUrl, markets["spot"], markets["futures"]);
        if (options.BitgetUrl is not null)
            Bitget.Map(app, options.BitgetUrl, markets["spot"], markets["futures"]);
        if (options.MexcUrl is not null)
            Mexc.Map(app, options.MexcUrl, markets["spot"], markets["futures"]);
        if (options.HyperliquidUrl is not null) Hyperliquid.Map(app, options.HyperliquidUrl, markets["spot"], markets["futures"], options.HyperliquidWallet);
        if (options.AsterUrl is not null) Aster.Map(app, options.AsterUrl, markets["spot"], markets["futures"], options.AsterWallet);
        if (options.BinanceAlphaUrl is not null) BinanceAlpha.Map(app, options.BinanceAlphaUrl, markets["spot"]);
        if (options.KucoinUrl is not null) Kucoin.Map(app, options.KucoinUrl, markets["spot"], markets["futures"]);
        if (options.GateIoUrl is not null) GateIo.Map(app, options.GateIoUrl, markets["spot"], markets["futures"]);
        if (options.BingXUrl is not null) BingX.Map(app, options.BingXUrl, markets["spot"], markets["futures"]);
        if (options.UpBitUrl is not null) UpBit.Map(app, options.UpBitUrl, markets["spot"]);
        if (options.CoinbaseUrl is not null) Coinbase.Map(app, options.CoinbaseUrl, markets["spot"]);
        if (options.KrakenUrl is not null) Kraken.Map(app, options.KrakenUrl, markets["spot"], markets["futures"]);
        var timer = new Timer(_ => { foreach (var market in markets.Values) market.Tick(); }, null, 100, 100);
        app.Lifetime.ApplicationStopping.Register(() => timer.Dispose());
        if (options.ListLater is { } later)
            _ = Task.Delay(options.ListDelay, app.Lifetime.ApplicationStopping).ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully)
                    foreach (var market in markets.Values) market.List(later, random);
            }, TaskScheduler.Default);
        return app;
    }

    /// <summary>The JSON objects a socket's client sends (anything else skipped), until it closes.</summary>
    internal static async IAsyncEnumerable<JsonObject> RequestsAsync(this WebSocket socket, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellation)
    {
        var buffer = new byte[64 * 1024];
        while (socket.State == WebSocketState.Open)
        {
            var received = await socket.ReceiveAsync(buffer, cancellation).ConfigureAwait(false);
            if (received.MessageType == WebSocketMessageType.Close)
                yield break;
            if (JsonNode.Parse(buffer.AsSpan(0, received.Count)) is JsonObject request)
                yield return request;
        }
    }

    /// <summary>
    /// Serves a dialect on its own URL's port: a websocket request goes to socket (with the path), any other to rest
    /// (with the path and the body's text), whose status and JSON reply are written back; tick, when given, runs every 100 ms.
    /// </summary>
    internal static void MapDialect(WebApplication app, string url, Func<HttpContext, string, Task> socket, Func<HttpContext, string, string, (int Status, JsonNode Reply)> rest, Action? tick = null)
    {
        var port = new Uri(url).Port;
        app.MapWhen(c => c.Connection.LocalPort == port, branch => branch.Run(async context =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await socket(context, path).ConfigureAwait(false);
                return;
            }

            var body = await new StreamReader(context.Request.Body).ReadToEndAsync().ConfigureAwait(false);
            var (status, reply) = rest(context, path, body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(reply.ToJsonString()).ConfigureAwait(false);
        }));
        if (tick is null)
            return;
        var timer = new Timer(_ => tick(), null, 100, 100);
        app.Lifetime.ApplicationStopping.Register(() => timer.Dispose());
    }
}

internal sealed partial class Market
{
    private static readonly JsonNode EmptyArray = new JsonArray();
    private readonly bool _futures;
    private readonly ExchangeOptions _options;
    private readonly Dictionary<string, (OrderBook Book, MarketMaker Maker, string Base)> _books = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<Client, byte> _clients = new();
    private readonly Dictionary<string, decimal> _balances = new() { ["USDT"] = 100_000m, ["BTC"] = 1m, ["ETH"] = 10m };
    private readonly Dictionary<string, (decimal Amount, decimal Entry, int Leverage)> _positions = new();
    private readonly Dictionary<long, Order> _orders = new();
    private readonly List<(long Id, Order Order, Fill Fill, long Time)> _accountFills = [];
    private readonly HashSet<string> _listenKeys = [];
    /// <summary>One numbering for the orders of every book (spot and futures): an exchange reuses no order id across its markets
    /// (taken with Interlocked.Increment, as each market places under its own lock; the first id is 1).</summary>
    private static long _nextOrderId;
    private readonly long _listAt;
    private int _ticks;

    public Market(bool futures, ExchangeOptions options, Random random)
    {
        _futures = futures;
        _options = options;
        _listAt = Clock.Now + (long)options.ListDelay.TotalMilliseconds;
        foreach (var (symbol, baseAsset, tick, step, middle) in new[] { ("BTCUSDT", "BTC", 0.1m, 0.001m, 60_000m), ("ETHUSDT", "ETH", 0.01m, 0.001m, 3_000m) })
        {
            var book = new OrderBook(symbol, tick, step);
            var maker = new MarketMaker(book, middle, random);
            maker.SeedHistory();
            maker.Step();
            book.MarkPublished();
            _books[symbol] = (book, maker, baseAsset);
        }
    }

    /// <summary>Each change of the account's orders (with the fill, if one made it), for the other dialects' user streams.</summary>
    public event Action<Order, Fill?>? AccountChanged;

    private Lock Sync => _books.Values.First().Book.Sync;

    /// <summary>Lists one more symbol, quoted by the house participant like the others (a new listing: no past trades).</summary>
    public void List(string symbol, Random random)
    {
        lock (Sync)
        {
            var book = new OrderBook(symbol, 0.01m, 0.01m);
            var maker = new MarketMaker(book, 100m, random);
            maker.Step();
            book.MarkPublished();
            _books[symbol] = (book, maker, symbol[..^"USDT".Length]);
        }
    }

    /// <summary>Answers a REST call; one whose signature the dialect checked itself (signed) skips the key pair's checks.</summary>
    public (int, JsonNode) Rest(HttpRequest request, bool signed = false)
    {
        var path = request.Path.Value!.Replace("/fapi/v2/", "/fapi/v1/").Replace("/fapi/v1/", "/").Replace("/api/v3/", "/").Replace("/sapi/v1/", "/");
        var query = request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
        query.TryGetValue("symbol", out var symbol);
        var book = symbol is not null && _books.TryGetValue(symbol, out var entry) ? entry.Book : null;
        lock (Sync)
        {
            switch (request.Method, path)
            {
                case ("GET" or "HEAD", "/ping"): return (200, new JsonObject());
                case ("GET", "/time"): return (200, new JsonObject { ["serverTime"] = Clock.Now });
                case ("GET", "/exchangeInfo"): return (200, ExchangeInfo());
                case ("GET", "/depth" or "/klines" or "/aggTrades" or "/openInterest") when book is null:
                    return Error(400, -1121, "Invalid symbol.");
                case ("GET", "/depth"): return (200, Depth(book!, int.TryParse(query.GetValueOrDefault("limit"), out var l) ? l : 100));
                case ("GET", "/klines"): return (200, Klines(book!, query));
                case ("GET", "/aggTrades"):
                    return (200, new JsonArray(book!.Trades.TakeLast(int.TryParse(query.GetValueOrDefault("limit"), out var n) ? n : 500)
                        .Select(t => (JsonNode)new JsonObject { ["a"] = t.Id, ["p"] = D(t.Price), ["q"] = D(t.Quantity), ["f"] = t.Id, ["l"] = t.Id, ["T"] = t.Time, ["m"] = t.BuyerIsMaker }).ToArray()));
                // Open interest here is only the account's own position. Binance's counts every
                // position in the market.
                case ("GET", "/openInterest"): return (200, new JsonObject { ["symbol"] = book!.Symbol, ["openInterest"] = D(Math.Abs(_positions.GetValueOrDefault(book.Symbol).Amount)), ["time"] = Clock.Now });
                case (_, "/listenKey"):
                    if (!signed && request.Headers["X-MBX-APIKEY"] != _options.ApiKey)
                        return Error(401, -2015, "Invalid API-key, IP, or permissions for action.");
                    // A keepalive or a delete only answers an empty object here, and the key stays
                    // valid. No listen key ever lapses in this stub, unlike Binance, where one
                    // lapses 60 minutes after its last keepalive.
                    if (request.Method != "POST")
                        return (200, new JsonObject());
                    var key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                    _listenKeys.Add(key);
                    return (200, new JsonObject { ["listenKey"] = key });
            }

            if (!signed && CheckSigned(request) is { } refused)
                return refused;
            switch (request.Method, path)
            {
                case ("GET", "/account"): return (200, Account());
                case ("GET", "/balance"): return (200, new JsonArray(Assets().ToArray()));
                case ("GET", "/positionRisk"): return (200, new JsonArray(Positions().ToArray()));
                case ("GET", "/account/status"): return (200, new JsonObject { ["data"] = "Normal" });
                case ("GET", "/account/apiRestrictions"): return (200, new JsonObject { ["enableReading"] = true, ["enableSpotAndMarginTrading"] = true, ["enableFutures"] = true, ["ipRestrict"] = false });
                case ("GET", "/openOrders"): return (200, new JsonArray(_orders.Values.Where(o => o.Status is "NEW" or "PARTIALLY_FILLED" && (symbol is null || o.Symbol == symbol))
                    .Concat(OpenAlgos(symbol).Where(o => o.TriggersInPlace)).Select(OrderReply).ToArray()));
                case ("GET", "/adlQuantile"): return (200, EmptyArray.DeepClone());
                case ("GET", "/openAlgoOrders") or ("POST" or "DELETE", "/algoOrder") or ("DELETE", "/algoOpenOrders"): return AlgoOrders(request, path, book, symbol, query);
                // Fills here always report a commission of zero. Binance charges a fee on each
                // fill.
                case ("GET", "/myTrades" or "/userTrades"):
                    return (200, new JsonArray(_accountFills.Where(f => f.Order.Symbol == symbol).Select(f => (JsonNode)new JsonObject
                    {
                        ["symbol"] = f.Order.Symbol, ["id"] = f.Id, ["orderId"] = f.Order.Id, ["price"] = D(f.Fill.Price), ["qty"] = D(f.Fill.Quantity),
                        ["time"] = f.Time, ["isBuyer"] = f.Order.Buy, ["side"] = f.Order.Buy ? "BUY" : "SELL", ["isMaker"] = f.Fill.Maker == f.Order,
                        ["commission"] = "0", ["commissionAsset"] = "USDT",
                    }).ToArray()));
                case ("POST", "/order") when book is not null && StopType(query.GetValueOrDefault("type")) is { } stopType: return PlaceStopOrder(book, query, stopType);
                case ("POST", "/order") when book is not null: return PlaceOrder(book, query);
                case ("DELETE", "/order"):
                    return Find(query.GetValueOrDefault("orderId"), query.GetValueOrDefault("origClientOrderId")) is { } order && Cancel(order)
                        ? (200, OrderReply(order))
                        : FindAlgo(query.GetValueOrDefault("orderId"), query.GetValueOrDefault("origClientOrderId")) is { TriggersInPlace: true } stop && CancelAlgo(stop)
                            ? (200, OrderReply(stop))
                            : Error(400, -2011, "Unknown order sent.");
                case ("POST", "/order/cancelReplace") when book is not null:
                    // STOP_ON_FAILURE: a failed cancel places nothing.
                    if (Find(query.GetValueOrDefault("cancelOrderId"), query.GetValueOrDefault("cancelOrigClientOrderId")) is not { } replaced || !Cancel(replaced))
                        return Error(400, -2022, "Order cancel-replace failed.");
                    var (status, placed) = PlaceOrder(book, query);
                    return (status, new JsonObject
                    {
                        ["cancelResult"] = "SUCCESS", ["newOrderResult"] = status == 200 ? "SUCCESS" : "FAILURE",
                        ["cancelResponse"] = OrderReply(replaced), ["newOrderResponse"] = placed,
                    });
                case ("POST", "/batchOrders"):
                    return (200, new JsonArray(JsonNode.Parse(query.GetValueOrDefault("batchOrders") ?? "[]")!.AsArray().Select(x =>
                        x!.AsObject().ToDictionary(p => p.Key, p => p.Value?.ToString() ?? string.Empty) is var placed && _books.TryGetValue(placed.GetValueOrDefault("symbol") ?? string.Empty, out var target)
                            ? PlaceOrder(target.Book, placed).Item2
                            : Error(400, -1121, "Invalid symbol.").Item2).ToArray()));
                case ("PUT", "/batchOrders"):
                    // Each order keeps its id and client id, at its new price and quantity.
                    return (200, new JsonArray(JsonNode.Parse(query.GetValueOrDefault("batchOrders") ?? "[]")!.AsArray().Select(x =>
                        Find(x!["orderId"]?.ToString(), x["origClientOrderId"]?.ToString()) is { } old && Cancel(old)
                            ? PlaceOrder(_books[old.Symbol].Book, new Dictionary<string, string>
                            {
                                ["side"] = old.Buy ? "BUY" : "SELL", ["type"] = "LIMIT", ["timeInForce"] = old.TimeInForce, ["newClientOrderId"] = old.ClientId,
                                ["quantity"] = x["quantity"]?.ToString() ?? D(old.Quantity), ["price"] = x["price"]?.ToString() ?? D(old.Price),
                            }, old.Id).Item2
                            : Error(400, -2011, "Unknown order sent.").Item2).ToArray()));
                case ("DELETE", "/batchOrders"):
                    // A list is sent bracketed and comma-joined, its ids quoted (["a","b"]) or not ([a,b], as the terminal sends them).
                    string[] List(string key) => (query.GetValueOrDefault(key) ?? string.Empty).Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim('"')).ToArray();
                    var ids = List("orderIdList").Select(x => (x, (string?)null)).Concat(List("origClientOrderIdList").Select(x => ((string?)null, x)));
                    return (200, new JsonArray(ids.Select(x => Find(x.Item1, x.Item2) is { } o && Cancel(o) ? OrderReply(o) : Error(400, -2011, "Unknown order sent.").Item2).ToArray()));
                case ("DELETE", "/openOrders" or "/allOpenOrders"):
                    var cancelled = _orders.Values.Where(o => o.Symbol == symbol && Cancel(o))
                        .Concat(OpenAlgos(symbol).Where(o => o.TriggersInPlace && o.Symbol == symbol).ToList().Where(CancelAlgo)).ToList();
                    return (200, _futures ? new JsonObject { ["code"] = 200, ["msg"] = "The operation of cancel all open order is done." } : new JsonArray(cancelled.Select(OrderReply).ToArray()));
                case ("POST", "/leverage") when book is not null:
                    var leverage = int.Parse(query.GetValueOrDefault("leverage") ?? "20", CultureInfo.InvariantCulture);
                    _positions[book.Symbol] = _positions.GetValueOrDefault(book.Symbol) with { Leverage = leverage };
                    // The user streams hear of it as Binance tells them (ACCOUNT_CONFIG_UPDATE).
                    foreach (var client in _clients.Keys.Where(c => c.UserStream))
                        client.Send(new JsonObject { ["e"] = "ACCOUNT_CONFIG_UPDATE", ["E"] = Clock.Now, ["T"] = Clock.Now, ["ac"] = new JsonObject { ["s"] = book.Symbol, ["l"] = leverage } });
                    return (200, new JsonObject { ["symbol"] = book.Symbol, ["leverage"] = leverage, ["maxNotionalValue"] = "1000000" });
                case ("GET", "/leverageBracket"):
                    return (200, new JsonArray(_books.Keys.Select(s => (JsonNode)new JsonObject
                    {
                        // Every symbol gets the same single bracket here. Binance gives each
                        // symbol its own list of several brackets.
                        ["symbol"] = s, ["brackets"] = new JsonArray(new JsonObject { ["bracket"] = 1, ["initialLeverage"] = 125, ["notionalCap"] = 1_000_000, ["notionalFloor"] = 0, ["maintMarginRatio"] = 0.004, ["cum"] = 0 }),
                    }).ToArray()));
            }

            return Error(404, -5000, $"{request.Method} {request.Path} is not served by the stand-in exchange.");
        }
    }

    /// <summary>The core's type (AlgoOrders.cs) of a stop placed on the order call: spot's names, or futures' (the core's own); null for any other type.</summary>
    private string? StopType(string? type) => (type, _futures) switch
    {
        ("STOP_LOSS_LIMIT", false) => "STOP", ("TAKE_PROFIT_LIMIT", false) => "TAKE_PROFIT", ("STOP_LOSS", false) => "STOP_MARKET", ("TAKE_PROFIT", false) => "TAKE_PROFIT_MARKET",
        ("STOP" or "TAKE_PROFIT" or "STOP_MARKET" or "TAKE_PROFIT_MARKET" or "TRAILING_STOP_MARKET", true) => type,
        _ => null,
    };

    /// <summary>An order's type as told: a spot stop (waiting, or gone to the book as itself) keeps its spot name.</summary>
    private string TypeName(Order o) => !_futures && _algoOrders.GetValueOrDefault(o.Id) is { } stop
        ? stop.Type switch { "STOP" => "STOP_LOSS_LIMIT", "TAKE_PROFIT" => "TAKE_PROFIT_LIMIT", "STOP_MARKET" => "STOP_LOSS", _ => "TAKE_PROFIT" }
        : o.Type;

    /// <summary>
    /// A stop placed on the order call (Binance spot's; Aster's futures, with a quantity or closePosition): held by the
    /// core (AlgoOrders.cs) until a trade reaches stopPrice, then it goes to the book as itself, its id and client id kept.
    /// </summary>
    private (int, JsonNode) PlaceStopOrder(OrderBook book, Dictionary<string, string> query, string type)
    {
        decimal.TryParse(query.GetValueOrDefault("quantity"), CultureInfo.InvariantCulture, out var quantity);
        decimal.TryParse(query.GetValueOrDefault("price"), CultureInfo.InvariantCulture, out var price);
        decimal.TryParse(query.GetValueOrDefault("stopPrice"), CultureInfo.InvariantCulture, out var trigger);
        decimal.TryParse(query.GetValueOrDefault("callbackRate"), CultureInfo.InvariantCulture, out var rate);
        var order = new Order
        {
            Id = Interlocked.Increment(ref _nextOrderId), ClientId = query.GetValueOrDefault("newClientOrderId") ?? Guid.NewGuid().ToString("N"), Symbol = book.Symbol, Buy = query.GetValueOrDefault("side") == "BUY",
            Type = type, TimeInForce = query.GetValueOrDefault("timeInForce") ?? "GTC", Price = price, Quantity = quantity, StopPrice = trigger,
            ClosePosition = string.Equals(query.GetValueOrDefault("closePosition"), "true", StringComparison.OrdinalIgnoreCase),
            ReduceOnly = string.Equals(query.GetValueOrDefault("reduceOnly"), "true", StringComparison.OrdinalIgnoreCase), IsAccount = true, TriggersInPlace = true, CallbackRate = rate,
        };
        return PlaceAlgo(book, order) switch
        {
            null => (200, OrderReply(order)),
            AlgoRefusal.WouldTrigger => _futures ? Error(400, -2021, "Order would immediately trigger.") : Error(400, -2010, "Stop price would trigger immediately."),
            _ => Error(400, -1013, "Filter failure: PRICE_FILTER or LOT_SIZE."),
        };
    }

    /// <summary>
    /// Only the API key and the HMAC of the query string are checked here. Binance also signs the
    /// request body and refuses a request whose timestamp falls outside recvWindow.
    /// </summary>
    private (int, JsonNode)? CheckSigned(HttpRequest request)
    {
        if (request.Headers["X-MBX-APIKEY"] != _options.ApiKey)
            return Error(401, -2015, "Invalid API-key, IP, or permissions for action.");
        var query = request.QueryString.Value?.TrimStart('?') ?? string.Empty;
        var at = query.LastIndexOf("&signature=", StringComparison.Ordinal);
        var (payload, signature) = at >= 0 ? (query[..at], Uri.UnescapeDataString(query[(at + 11)..]))
            : query.StartsWith("signature=", StringComparison.Ordinal) ? (string.Empty, query[10..]) : (query, string.Empty);
        return signature == Sign(payload) ? null : Error(400, -1022, "Signature for this request is not valid.");
    }

    private string Sign(string payload) => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_options.SecretKey), Encoding.UTF8.GetBytes(payload)));

    private static (int, JsonNode) Error(int status, int code, string message) => (status, new JsonObject { ["code"] = code, ["msg"] = message });

    private static string D(decimal value) => value.ToString("0.########", CultureInfo.InvariantCulture);

    private Order? Find(string? orderId, string? clientId) =>
        long.TryParse(orderId, out var id) ? _orders.GetValueOrDefault(id) : _orders.Values.LastOrDefault(o => o.ClientId == clientId);

    private (int, JsonNode) PlaceOrder(OrderBook book, Dictionary<string, string> query, long? orderId = null)
    {
        var type = query.GetValueOrDefault("type") ?? string.Empty;
        if (type is not ("LIMIT" or "MARKET"))
            return Error(400, -1116, "Invalid orderType.");
        decimal.TryParse(query.GetValueOrDefault("quantity"), CultureInfo.InvariantCulture, out var quantity);
        decimal.TryParse(query.GetValueOrDefault("price"), CultureInfo.InvariantCulture, out var price);
        if (quantity <= 0 || quantity % book.Step != 0 || (type == "LIMIT" && (price <= 0 || price % book.Tick != 0)))
            return Error(400, -1013, "Filter failure: PRICE_FILTER or LOT_SIZE.");
        var buy = query.GetValueOrDefault("side") == "BUY";
        var order = new Order
        {
            Id = orderId ?? Interlocked.Increment(ref _nextOrderId), ClientId = query.GetValueOrDefault("newClientOrderId") ?? Guid.NewGuid().ToString("N"), Symbol = book.Symbol,
            Buy = buy, Type = type, TimeInForce = query.GetValueOrDefault("timeInForce") ?? (type == "LIMIT" ? "GTC" : "IOC"),
            Price = price, Quantity = quantity, ReduceOnly = query.GetValueOrDefault("reduceOnly") == "true", IsAccount = true,
        };
        // Only spot orders are checked against the balance. Futures orders are placed with no
        // margin check, unlike Binance, which refuses an order the margin cannot cover.
        if (!_futures)
        {
            var (asset, needed) = buy ? ("USDT", quantity * (type == "LIMIT" ? price : book.BestAsk ?? 0)) : (_books[book.Symbol].Base, quantity);
            if (_balances.GetValueOrDefault(asset) - Locked(asset) < needed)
                return Error(400, -2010, "Account has insufficient balance for requested action.");
        }

        _orders[order.Id] = order;
        Publish(order, "NEW", null);
        Settle(book.Place(order));
        if (order.Status == "EXPIRED")
            Publish(order, "EXPIRED", null);
        return (200, OrderReply(order));
    }

    private bool Cancel(Order order)
    {
        if (!order.IsAccount || !_books[order.Symbol].Book.Cancel(order))
            return false;
        Publish(order, "CANCELED", null);
        return true;
    }

    private decimal Locked(string asset) => _orders.Values.Where(o => o.Status is "NEW" or "PARTIALLY_FILLED")
        .Sum(o => o.Buy ? asset == "USDT" ? o.Remaining * o.Price : 0 : asset == _books[o.Symbol].Base ? o.Remaining : 0);

    /// <summary>Books the account's side of each fill: balances on spot, position and wallet on futures.</summary>
    private void Settle(List<Fill> fills)
    {
        foreach (var fill in fills)
        {
            foreach (var order in new[] { fill.Maker, fill.Taker }.Where(o => o.IsAccount))
            {
                var signed = order.Buy ? fill.Quantity : -fill.Quantity;
                if (_futures)
                {
                    var (amount, entry, leverage) = _positions.GetValueOrDefault(order.Symbol, (0m, 0m, 20));
                    var closing = Math.Sign(amount) == -Math.Sign(signed) ? Math.Min(Math.Abs(amount), fill.Quantity) : 0m;
                    _balances["USDT"] += closing * (fill.Price - entry) * Math.Sign(amount);
                    var after = amount + signed;
                    entry = after == 0 ? 0 : Math.Sign(after) != Math.Sign(amount) ? fill.Price
                        : closing > 0 ? entry : (amount * entry + signed * fill.Price) / after;
                    _positions[order.Symbol] = (after, entry, leverage == 0 ? 20 : leverage);
                }
                else
                {
                    _balances[_books[order.Symbol].Base] = _balances.GetValueOrDefault(_books[order.Symbol].Base) + signed;
                    _balances["USDT"] -= signed * fill.Price;
                }

                _accountFills.Add((_accountFills.Count + 1, order, fill, Clock.Now));
                Publish(order, "TRADE", fill);
            }
        }
    }

    private JsonNode Account() => _futures
        ? new JsonObject { ["canTrade"] = true, ["assets"] = new JsonArray(Assets().ToArray()), ["positions"] = new JsonArray(Positions().ToArray()) }
        : new JsonObject
        {
            ["canTrade"] = true, ["accountType"] = "SPOT",
            ["balances"] = new JsonArray(_balances.Select(b => (JsonNode)new JsonObject { ["asset"] = b.Key, ["free"] = D(b.Value - Locked(b.Key)), ["locked"] = D(Locked(b.Key)) }).ToArray()),
        };

    private decimal Unrealized(string symbol) => _positions.GetValueOrDefault(symbol) is var (amount, entry, _) && amount != 0
        ? amount * (_books[symbol].Book.LastPrice - entry) : 0m;

    private IEnumerable<JsonNode> Assets()
    {
        var unrealized = _positions.Keys.Sum(Unrealized);
        yield return new JsonObject
        {
            ["asset"] = "USDT", ["walletBalance"] = D(_balances["USDT"]), ["unrealizedProfit"] = D(unrealized),
            ["availableBalance"] = D(_balances["USDT"] + Math.Min(0, unrealized)), ["balance"] = D(_balances["USDT"]),
        };
    }

    private IEnumerable<JsonNode> Positions() => _books.Keys.Select(symbol =>
    {
        var (amount, entry, leverage) = _positions.GetValueOrDefault(symbol, (0m, 0m, 20));
        return (JsonNode)new JsonObject
        {
            ["symbol"] = symbol, ["positionAmt"] = D(amount), ["entryPrice"] = D(entry), ["unrealizedProfit"] = D(Unrealized(symbol)),
            ["leverage"] = (leverage == 0 ? 20 : leverage).ToString(CultureInfo.InvariantCulture), ["positionSide"] = "BOTH", ["marginType"] = "cross",
        };
    });

    private JsonNode OrderReply(Order o) => new JsonObject
    {
        ["symbol"] = o.Symbol, ["orderId"] = o.Id, ["clientOrderId"] = o.ClientId, ["price"] = D(o.Price), ["origQty"] = D(o.Quantity),
        ["executedQty"] = D(o.Filled), ["cummulativeQuoteQty"] = D(o.QuoteFilled), ["cumQuote"] = D(o.QuoteFilled),
        ["avgPrice"] = D(o.Filled == 0 ? 0 : o.QuoteFilled / o.Filled), ["status"] = o.Status, ["timeInForce"] = o.TimeInForce,
        ["type"] = TypeName(o), ["side"] = o.Buy ? "BUY" : "SELL", ["stopPrice"] = D(_algoOrders.GetValueOrDefault(o.Id)?.StopPrice ?? 0), ["time"] = o.Time, ["updateTime"] = o.UpdateTime,
        ["reduceOnly"] = o.ReduceOnly, ["closePosition"] = o.ClosePosition, ["positionSide"] = "BOTH", ["goodTillDate"] = 0,
    };

    /// <summary>The symbol to be listed later shows until then as about to trade (spot PRE_TRADING, futures PENDING_TRADING, its listing time as onboard date).</summary>
    private JsonNode ExchangeInfo() => new JsonObject
    {
        ["timezone"] = "UTC", ["serverTime"] = Clock.Now, ["rateLimits"] = new JsonArray(),
        ["symbols"] = new JsonArray(_books.Values.Select(b => (Symbol: b.Book.Symbol, b.Base, b.Book.Tick, b.Book.Step))
            .Concat(_options.ListLater is { } later && !_books.ContainsKey(later) ? [(later, later[..^"USDT".Length], 0.01m, 0.01m)] : [])
            .Select(b => (JsonNode)new JsonObject
        {
            ["symbol"] = b.Symbol, ["status"] = _books.ContainsKey(b.Symbol) ? "TRADING" : _futures ? "PENDING_TRADING" : "PRE_TRADING", ["baseAsset"] = b.Base, ["quoteAsset"] = "USDT",
            ["contractType"] = _futures ? "PERPETUAL" : null, ["onboardDate"] = _futures ? (b.Symbol == _options.ListLater ? _listAt : 1_569_398_400_000) : null,
            // The order types it serves: the stops of spot's order call, of futures' order call (Aster's) and algoOrder (AlgoOrders.cs).
            ["orderTypes"] = _futures ? new JsonArray("LIMIT", "MARKET", "STOP", "STOP_MARKET", "TAKE_PROFIT", "TAKE_PROFIT_MARKET", "TRAILING_STOP_MARKET")
                : new JsonArray("LIMIT", "MARKET", "STOP_LOSS", "STOP_LOSS_LIMIT", "TAKE_PROFIT", "TAKE_PROFIT_LIMIT"),
            ["timeInForce"] = new JsonArray("GTC", "IOC", "FOK", "GTX"),
            ["isSpotTradingAllowed"] = !_futures, ["baseAssetPrecision"] = 8, ["quotePrecision"] = 8,
            ["filters"] = new JsonArray(
                new JsonObject { ["filterType"] = "PRICE_FILTER", ["minPrice"] = D(b.Tick), ["maxPrice"] = "1000000", ["tickSize"] = D(b.Tick) },
                new JsonObject { ["filterType"] = "LOT_SIZE", ["minQty"] = D(b.Step), ["maxQty"] = "1000", ["stepSize"] = D(b.Step) },
                new JsonObject { ["filterType"] = "MARKET_LOT_SIZE", ["minQty"] = D(b.Step), ["maxQty"] = "100", ["stepSize"] = D(b.Step) },
                new JsonObject { ["filterType"] = _futures ? "MIN_NOTIONAL" : "NOTIONAL", ["notional"] = "5", ["minNotional"] = "5" },
                new JsonObject { ["filterType"] = "PERCENT_PRICE", ["multiplierUp"] = "1.05", ["multiplierDown"] = "0.95" }),
        }).ToArray()),
    };

    private static JsonNode Depth(OrderBook book, int limit)
    {
        JsonArray Side(bool bids) => new(book.Levels(bids, limit).Select(l => (JsonNode)new JsonArray(D(l.Price), D(l.Quantity))).ToArray());
        return new JsonObject { ["lastUpdateId"] = book.UpdateId, ["E"] = Clock.Now, ["T"] = Clock.Now, ["bids"] = Side(true), ["asks"] = Side(false) };
    }

    private static JsonNode Klines(OrderBook book, Dictionary<string, string> query)
    {
        var interval = query.GetValueOrDefault("interval") ?? "1m";
        // A month ('M') falls to the default of 30 days here. Binance's monthly candles follow
        // calendar months.
        var unit = interval[^1] switch { 's' => 1_000L, 'm' => 60_000L, 'h' => 3_600_000L, 'd' => 86_400_000L, 'w' => 604_800_000L, _ => 2_592_000_000L };
        var length = long.Parse(interval[..^1], CultureInfo.InvariantCulture) * unit;
        var limit = int.TryParse(query.GetValueOrDefault("limit"), out var l) ? l : 500;
        var start = long.TryParse(query.GetValueOrDefault("startTime"), out var s) ? s : 0;
        var end = long.TryParse(query.GetValueOrDefault("endTime"), out var e) ? e : long.MaxValue;
        var candles = book.Trades.Where(t => t.Time >= start && t.Time <= end).GroupBy(t => t.Time / length * length).TakeLast(limit);
        return new JsonArray(candles.Select(c => (JsonNode)new JsonArray(c.Key, D(c.First().Price), D(c.Max(t => t.Price)), D(c.Min(t => t.Price)),
            D(c.Last().Price), D(c.Sum(t => t.Quantity)), c.Key + length - 1, D(c.Sum(t => t.Quantity * t.Price)), c.Count(),
            D(c.Where(t => !t.BuyerIsMaker).Sum(t => t.Quantity)), D(c.Where(t => !t.BuyerIsMaker).Sum(t => t.Quantity * t.Price)), "0")).ToArray());
    }

    /// <summary>Every 100 ms: the house participant acts and the market streams get what changed.</summary>
    public void Tick()
    {
        var second = ++_ticks % 10 == 0;
        lock (Sync)
        {
            foreach (var (book, maker, _) in _books.Values)
            {
                var lastTrade = book.Trades.Count > 0 ? book.Trades[^1].Id : 0;
                if (_ticks % 3 == 0)
                    Settle(maker.Step());
                TriggerAlgoOrders(book, lastTrade);
                var name = book.Symbol.ToLowerInvariant();
                if (book.TakeChanges() is var (first, last, previous, bids, asks))
                {
                    JsonArray Levels((decimal, decimal)[] levels) => new(levels.Select(x => (JsonNode)new JsonArray(D(x.Item1), D(x.Item2))).ToArray());
                    var depth = new JsonObject
                    {
                        ["e"] = "depthUpdate", ["E"] = Clock.Now, ["T"] = Clock.Now, ["s"] = book.Symbol, ["U"] = _futures ? previous : first, ["u"] = last,
                        ["b"] = Levels(bids), ["a"] = Levels(asks),
                    };
                    // Futures events start at the last one's end ("pu"), so that a snapshot taken
                    // between two events lies within the next one (U <= lastUpdateId <= u).
                    if (_futures)
                        depth["pu"] = previous;
                    Broadcast([name + "@depth@100ms", name + "@depth@0ms", name + "@depth@500ms", name + "@depth"], depth);
                    // Binance Alpha's full-depth stream (over the spot books too) is numbered as the futures' one.
                    depth["U"] = previous;
                    depth["pu"] = previous;
                    Broadcast([name + "@fulldepth@100ms"], depth);
                    Broadcast([name + "@bookTicker"], new JsonObject
                    {
                        ["e"] = "bookTicker", ["u"] = last, ["s"] = book.Symbol, ["b"] = D(book.BestBid ?? 0), ["B"] = D(book.Levels(true, 1).FirstOrDefault().Quantity),
                        ["a"] = D(book.BestAsk ?? 0), ["A"] = D(book.Levels(false, 1).FirstOrDefault().Quantity), ["T"] = Clock.Now, ["E"] = Clock.Now,
                    });
                }

                foreach (var trade in book.Trades.Where(t => t.Id > lastTrade))
                {
                    Broadcast([name + "@aggTrade"], new JsonObject { ["e"] = "aggTrade", ["E"] = trade.Time, ["s"] = book.Symbol, ["a"] = trade.Id, ["p"] = D(trade.Price), ["q"] = D(trade.Quantity), ["f"] = trade.Id, ["l"] = trade.Id, ["T"] = trade.Time, ["m"] = trade.BuyerIsMaker });
                    Broadcast([name + "@trade"], new JsonObject { ["e"] = "trade", ["E"] = trade.Time, ["s"] = book.Symbol, ["t"] = trade.Id, ["p"] = D(trade.Price), ["q"] = D(trade.Quantity), ["T"] = trade.Time, ["m"] = trade.BuyerIsMaker });
                }

                if (second)
                {
                    var day = book.Trades.Where(t => t.Time >= Clock.Now - 86_400_000).ToList();
                    var open = day.Count > 0 ? day[0].Price : book.LastPrice;
                    var ticker = new JsonObject
                    {
                        ["e"] = "24hrTicker", ["E"] = Clock.Now, ["s"] = book.Symbol, ["p"] = D(book.LastPrice - open), ["P"] = D(open == 0 ? 0 : Math.Round((book.LastPrice - open) / open * 100, 3)),
                        ["c"] = D(book.LastPrice), ["o"] = D(open), ["b"] = D(book.BestBid ?? 0), ["a"] = D(book.BestAsk ?? 0), ["v"] = D(day.Sum(t => t.Quantity)),
                        ["q"] = D(day.Sum(t => t.Quantity * t.Price)), ["n"] = day.Count,
                    };
                    Broadcast([name + "@ticker", "!ticker@arr"], ticker);
                    if (_futures)
                        Broadcast([name + "@markPrice", name + "@markPrice@1s"], new JsonObject { ["e"] = "markPriceUpdate", ["E"] = Clock.Now, ["s"] = book.Symbol, ["p"] = D(book.LastPrice), ["i"] = D(book.LastPrice), ["r"] = "0.0001", ["T"] = Clock.Now / 28_800_000 * 28_800_000 + 28_800_000 });
                }
            }
        }
    }

    private void Broadcast(string[] streams, JsonNode data)
    {
        foreach (var client in _clients.Keys)
            foreach (var stream in streams.Where(client.Streams.Contains))
            {
                // The all-symbols ticker stream carries arrays of tickers.
                var payload = stream == "!ticker@arr" ? new JsonArray(data.DeepClone()) : data.DeepClone();
                client.Send(client.Combined ? new JsonObject { ["stream"] = stream, ["data"] = payload } : payload);
            }
    }

    /// <summary>Sends the account's order change (and, on a fill, its balances or position) to its user streams.</summary>
    private void Publish(Order order, string execution, Fill? fill)
    {
        AccountChanged?.Invoke(order, fill);
        var now = Clock.Now;
        var (lastQuantity, lastPrice) = fill is null ? (0m, 0m) : (fill.Quantity, fill.Price);
        var userClients = _clients.Keys.Where(c => c.UserStream).ToList();
        if (userClients.Count == 0)
            return;
        JsonNode update;
        JsonNode? account = null;
        var stop = _algoOrders.GetValueOrDefault(order.Id);
        if (_futures)
        {
            update = new JsonObject
            {
                ["e"] = "ORDER_TRADE_UPDATE", ["E"] = now, ["T"] = now, ["o"] = new JsonObject
                {
                    ["s"] = order.Symbol, ["c"] = order.ClientId, ["S"] = order.Buy ? "BUY" : "SELL", ["o"] = order.Type, ["f"] = order.TimeInForce,
                    ["q"] = D(order.Quantity), ["p"] = D(order.Price), ["ap"] = D(order.Filled == 0 ? 0 : order.QuoteFilled / order.Filled), ["sp"] = D(stop?.StopPrice ?? 0),
                    ["x"] = execution, ["X"] = order.Status, ["i"] = order.Id, ["l"] = D(lastQuantity), ["z"] = D(order.Filled), ["L"] = D(lastPrice),
                    ["n"] = "0", ["N"] = "USDT", ["T"] = now, ["t"] = fill is null ? 0 : now, ["m"] = fill is not null && fill.Maker == order,
                    ["R"] = order.ReduceOnly, ["ps"] = "BOTH", ["cp"] = (stop ?? order).ClosePosition, ["rp"] = "0", ["wt"] = "CONTRACT_PRICE", ["ot"] = stop?.Type ?? order.Type,
                },
            };
            if (fill is not null)
                account = new JsonObject
                {
                    ["e"] = "ACCOUNT_UPDATE", ["E"] = now, ["T"] = now, ["a"] = new JsonObject
                    {
                        ["m"] = "ORDER", ["B"] = new JsonArray(new JsonObject { ["a"] = "USDT", ["wb"] = D(_balances["USDT"]), ["cw"] = D(_balances["USDT"]), ["bc"] = "0" }),
                        ["P"] = new JsonArray(new JsonObject
                        {
                            ["s"] = order.Symbol, ["pa"] = D(_positions[order.Symbol].Amount), ["ep"] = D(_positions[order.Symbol].Entry),
                            ["up"] = D(Unrealized(order.Symbol)), ["cr"] = "0", ["mt"] = "cross", ["iw"] = "0", ["ps"] = "BOTH",
                        }),
                    },
                };
        }
        else
        {
            update = new JsonObject
            {
                ["e"] = "executionReport", ["E"] = now, ["s"] = order.Symbol, ["c"] = order.ClientId, ["C"] = "", ["S"] = order.Buy ? "BUY" : "SELL",
                ["o"] = TypeName(order), ["f"] = order.TimeInForce, ["q"] = D(order.Quantity), ["p"] = D(order.Price), ["P"] = D(stop?.StopPrice ?? 0), ["x"] = execution,
                ["X"] = order.Status, ["r"] = "NONE", ["i"] = order.Id, ["l"] = D(lastQuantity), ["z"] = D(order.Filled), ["L"] = D(lastPrice),
                ["n"] = "0", ["N"] = fill is null ? null : order.Buy ? _books[order.Symbol].Base : "USDT", ["T"] = now, ["t"] = fill is null ? -1 : now, ["m"] = fill is not null && fill.Maker == order,
                ["O"] = order.Time, ["Z"] = D(order.QuoteFilled),
            };
            if (fill is not null)
                account = new JsonObject
                {
                    ["e"] = "outboundAccountPosition", ["E"] = now, ["u"] = now,
                    ["B"] = new JsonArray(_balances.Select(b => (JsonNode)new JsonObject { ["a"] = b.Key, ["f"] = D(b.Value - Locked(b.Key)), ["l"] = D(Locked(b.Key)) }).ToArray()),
                };
        }

        foreach (var client in userClients)
            foreach (var message in new[] { account, update }.OfType<JsonNode>())
                client.Send(_futures ? message.DeepClone() : new JsonObject { ["subscriptionId"] = 0, ["event"] = message.DeepClone() });
    }

    public async Task SocketAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? string.Empty;
        var userStream = path.Contains("/private/ws/", StringComparison.Ordinal);
        lock (Sync)
            if (userStream && !_listenKeys.Contains(path[(path.LastIndexOf('/') + 1)..]))
            {
                context.Response.StatusCode = 400;
                return;
            }

        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var client = new Client(socket, path.EndsWith("/stream", StringComparison.Ordinal)) { UserStream = userStream };
        foreach (var stream in context.Request.Query["streams"].ToString().Split('/', StringSplitOptions.RemoveEmptyEntries)
                     .Concat(path.Contains("/ws/", StringComparison.Ordinal) && !userStream ? [path[(path.IndexOf("/ws/", StringComparison.Ordinal) + 4)..]] : []))
            client.Streams.Add(stream);
        _clients[client] = 0;
        var sending = client.RunAsync(context.RequestAborted);
        try
        {
            await foreach (var request in socket.RequestsAsync(context.RequestAborted).ConfigureAwait(false))
                lock (Sync)
                    client.Send(Answer(client, request));
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException)
        {
        }

        _clients.TryRemove(client, out _);
        client.Complete();
        await sending.ConfigureAwait(false);
    }

    /// <summary>Answers a request sent on a socket: stream (un)subscription and properties, or the spot websocket API's calls.</summary>
    private JsonNode Answer(Client client, JsonObject request)
    {
        var id = request["id"]?.DeepClone();
        var method = request["method"]?.ToString();
        var parameters = request["params"];
        switch (method)
        {
            case "SUBSCRIBE" or "UNSUBSCRIBE":
                foreach (var stream in (parameters as JsonArray ?? []).Select(x => x!.ToString()))
                    _ = method == "SUBSCRIBE" ? client.Streams.Add(stream) : client.Streams.Remove(stream);
                return new JsonObject { ["result"] = null, ["id"] = id };
            case "LIST_SUBSCRIPTIONS":
                return new JsonObject { ["result"] = new JsonArray(client.Streams.Select(x => (JsonNode)x).ToArray()), ["id"] = id };
            // SET_PROPERTY's value is ignored, so a connection keeps the framing it opened with.
            // On Binance, setting "combined" switches it.
            case "GET_PROPERTY" or "SET_PROPERTY":
                return new JsonObject { ["result"] = method == "GET_PROPERTY" ? client.Combined : null, ["id"] = id };
            // Only the key and signature are checked. There is no timestamp check as Binance
            // makes.
            case "userDataStream.subscribe.signature":
                var values = (parameters as JsonObject ?? []).Where(x => x.Key != "signature").OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => $"{x.Key}={x.Value}");
                if (parameters?["apiKey"]?.ToString() != _options.ApiKey || parameters?["signature"]?.ToString() != Sign(string.Join('&', values)))
                    return new JsonObject { ["id"] = id, ["status"] = 401, ["error"] = new JsonObject { ["code"] = -1022, ["msg"] = "Signature for this request is not valid." } };
                client.UserStream = true;
                return new JsonObject { ["id"] = id, ["status"] = 200, ["result"] = new JsonObject { ["subscriptionId"] = 0 } };
            case "session.subscriptions":
                return new JsonObject { ["id"] = id, ["status"] = 200, ["result"] = client.UserStream ? new JsonArray(new JsonObject { ["subscriptionId"] = 0 }) : new JsonArray() };
            default:
                return new JsonObject { ["id"] = id, ["status"] = 400, ["error"] = new JsonObject { ["code"] = -1100, ["msg"] = $"Unknown method {method}." } };
        }
    }

    private sealed class Client(WebSocket socket, bool combined)
    {
        private readonly Channel<string> _outgoing = Channel.CreateUnbounded<string>();
        public HashSet<string> Streams { get; } = new(StringComparer.OrdinalIgnoreCase);
        public bool Combined { get; } = combined;
        public bool UserStream { get; set; }

        public void Send(JsonNode message) => _outgoing.Writer.TryWrite(message.ToJsonString());

        public void SendText(string message) => _outgoing.Writer.TryWrite(message);

        public void Complete() => _outgoing.Writer.TryComplete();

        public async Task RunAsync(CancellationToken cancellation)
        {
            try
            {
                await foreach (var message in _outgoing.Reader.ReadAllAsync(cancellation).ConfigureAwait(false))
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, cancellation).ConfigureAwait(false);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException)
            {
            }
        }
    }
}
