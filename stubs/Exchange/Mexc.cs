// Stand-in for MEXC's servers (spot, with trading; futures, market data only), served on its own
// port (--mexc-url) over the stand-in exchange's books, house participant, matching and account
// (ExchangeApp.cs). Spot REST is the Binance-like /api/v3 (time, ping, exchangeInfo, depth, trades,
// klines; with the key pair it was started with, X-MEXC-APIKEY and the signature= query: account,
// open orders, order place and cancel, cancel-all, my trades, the listen key /api/v3/userDataStream);
// the spot socket (/ws, SUBSCRIPTION/PING as JSON) pushes protobuf frames as the terminal's
// MexcPushData.proto lays them out: aggregated depth, deals and mini tickers, and on
// /ws?listenKey= the account's orders, deals and balances. Futures: /api/v1/contract/detail, ping,
// depth, deals, kline and the JSON socket /edge (sub.depth, sub.deal, sub.ticker, ping).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace TradeApp.Stubs.Exchange;

internal static class Mexc
{
    public static void Map(WebApplication app, string url, Market spot, Market futures) => ExchangeApp.MapDialect(app, url,
        (context, path) => (path.StartsWith("/edge", StringComparison.Ordinal) ? futures : spot).MexcSocketAsync(context),
        (context, path, _) => path.StartsWith("/api/v1/contract", StringComparison.Ordinal) ? futures.MexcFuturesRest(path, context.Request)
            : path.StartsWith("/api/platform/", StringComparison.Ordinal) ? (200, new JsonObject { ["code"] = 0, ["data"] = new JsonObject { ["symbols"] = new JsonObject() } })
            : spot.MexcRest(context.Request, path),
        () => { spot.MexcTick(); futures.MexcTick(); });
}

internal sealed partial class Market
{
    private readonly ConcurrentDictionary<MexcClient, byte> _mexcClients = new();
    private readonly Dictionary<string, (Dictionary<decimal, decimal> Bids, Dictionary<decimal, decimal> Asks, long LastTrade, long Version)> _mexcSeen = [];
    private int _mexcTicks;

    private static string MexcName(string symbol) => symbol[..^4] + "_USDT";

    private (OrderBook Book, MarketMaker Maker, string Base)? MexcBook(string? name) =>
        name is not null && _books.TryGetValue(name.Replace("_", string.Empty, StringComparison.Ordinal), out var entry) ? entry : null;

    private long MexcVersion(OrderBook book) => _mexcSeen.TryGetValue(book.Symbol, out var seen) ? seen.Version : book.UpdateId;

    public (int, JsonNode) MexcRest(HttpRequest request, string path)
    {
        var query = request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
        var book = MexcBook(query.GetValueOrDefault("symbol"))?.Book;
        lock (Sync)
        {
            switch (path)
            {
                case "/api/v3/exchangeInfo":
                    return (200, new JsonObject
                    {
                        ["timezone"] = "CST", ["serverTime"] = Clock.Now,
                        ["symbols"] = new JsonArray(_books.Values.Select(b => (JsonNode)new JsonObject
                        {
                            ["symbol"] = b.Book.Symbol, ["status"] = "1", ["baseAsset"] = b.Base, ["quoteAsset"] = "USDT", ["isSpotTradingAllowed"] = true,
                            ["baseAssetPrecision"] = D(b.Book.Step).Length - 2, ["quoteAssetPrecision"] = D(b.Book.Tick).Length - 2,
                        }).ToArray()),
                    });
                case "/api/v3/depth" when book is not null:
                    var depth = Depth(book, int.TryParse(query.GetValueOrDefault("limit"), out var l) ? l : 100);
                    // The first pushed range (from the last pushed version + 1) then covers it.
                    depth["lastUpdateId"] = MexcVersion(book) + 1;
                    return (200, depth);
                case "/api/v3/trades" when book is not null:
                    return (200, new JsonArray(book.Trades.TakeLast(int.TryParse(query.GetValueOrDefault("limit"), out var n) ? n : 500).Select(t => (JsonNode)new JsonObject
                    {
                        ["id"] = null, ["price"] = D(t.Price), ["qty"] = D(t.Quantity), ["quoteQty"] = D(t.Price * t.Quantity), ["time"] = t.Time, ["isBuyerMaker"] = t.BuyerIsMaker, ["isBestMatch"] = true,
                    }).ToArray()));
                case "/api/v3/klines" when book is not null:
                    return (200, Klines(book, new Dictionary<string, string>(query) { ["interval"] = query.GetValueOrDefault("interval") switch { "60m" => "1h", "1W" => "1w", var i => i ?? "1m" } }));
            }
        }

        // The signed calls are Binance's, with MEXC's key header and listen-key path.
        request.Headers["X-MBX-APIKEY"] = request.Headers["X-MEXC-APIKEY"];
        if (path == "/api/v3/userDataStream")
        {
            if (CheckSigned(request) is { } refused)
                return refused;
            request.Path = "/api/v3/listenKey";
        }

        var (status, reply) = Rest(request);
        if (path == "/api/v3/account" && reply is JsonObject account)
            account["permissions"] = new JsonArray("SPOT");
        // MEXC's order ids are strings, and an order that ends unfilled is cancelled.
        foreach (var order in reply is JsonArray array ? array.OfType<JsonObject>() : reply is JsonObject o ? [o] : [])
            if (order["orderId"] is { } id)
            {
                order["orderId"] = id.ToString();
                order["transactTime"] = order["time"]?.DeepClone();
                if (order["status"]?.ToString() == "EXPIRED")
                    order["status"] = "CANCELED";
            }

        return (status, reply);
    }

    public (int, JsonNode) MexcFuturesRest(string path, HttpRequest request)
    {
        JsonObject Reply(JsonNode? data) => new() { ["success"] = true, ["code"] = 0, ["data"] = data };
        var name = path[(path.LastIndexOf('/') + 1)..];
        var book = MexcBook(name)?.Book;
        lock (Sync)
        {
            switch (path)
            {
                case "/api/v1/contract/ping":
                    return (200, Reply(Clock.Now));
                case "/api/v1/contract/detail":
                    return (200, Reply(new JsonArray(_books.Values.Select(b => (JsonNode)new JsonObject
                    {
                        ["symbol"] = MexcName(b.Book.Symbol), ["baseCoin"] = b.Base, ["quoteCoin"] = "USDT", ["contractSize"] = 1, ["priceUnit"] = b.Book.Tick,
                        ["volUnit"] = b.Book.Step, ["minVol"] = b.Book.Step, ["maxVol"] = 1000, ["state"] = 0, ["isHidden"] = false, ["openingTime"] = 0,
                    }).ToArray())));
                case not null when book is null:
                    return (400, new JsonObject { ["success"] = false, ["code"] = 1001, ["message"] = "Contract does not exist." });
                case not null when path.StartsWith("/api/v1/contract/depth/", StringComparison.Ordinal):
                    JsonArray Side(bool bids) => new(book.Levels(bids, 100).Select(x => (JsonNode)new JsonArray(x.Price, x.Quantity, 1)).ToArray());
                    return (200, Reply(new JsonObject { ["asks"] = Side(false), ["bids"] = Side(true), ["version"] = MexcVersion(book), ["timestamp"] = Clock.Now }));
                case not null when path.StartsWith("/api/v1/contract/deals/", StringComparison.Ordinal):
                    return (200, Reply(new JsonArray(book.Trades.TakeLast(100).Reverse().Select(MexcDeal).ToArray())));
                case not null when path.StartsWith("/api/v1/contract/kline/", StringComparison.Ordinal):
                    var interval = request.Query["interval"].ToString() switch
                    {
                        "Min5" => "5m", "Min15" => "15m", "Min30" => "30m", "Min60" => "1h", "Hour4" => "4h", "Hour8" => "8h", "Day1" => "1d", "Week1" => "1w", "Month1" => "1M", _ => "1m",
                    };
                    var seconds = (string key) => long.TryParse(request.Query[key], out var s) ? (s * 1000).ToString(CultureInfo.InvariantCulture) : null;
                    var klines = Klines(book, new Dictionary<string, string> { ["interval"] = interval, ["limit"] = "2000", ["startTime"] = seconds("start") ?? "0", ["endTime"] = seconds("end") ?? long.MaxValue.ToString(CultureInfo.InvariantCulture) }).AsArray();
                    JsonArray Column(int i, bool time = false) => new(klines.Select(k => time ? (JsonNode)(k![i]!.GetValue<long>() / 1000) : JsonValue.Create(decimal.Parse(k![i]!.ToString(), CultureInfo.InvariantCulture))).ToArray());
                    return (200, Reply(new JsonObject { ["time"] = Column(0, true), ["open"] = Column(1), ["high"] = Column(2), ["low"] = Column(3), ["close"] = Column(4), ["vol"] = Column(5) }));
            }
        }

        return (404, new JsonObject { ["success"] = false, ["code"] = 404, ["message"] = $"{path} is not served by the stand-in exchange." });
    }

    private static JsonNode MexcDeal(Trade t) => new JsonObject { ["p"] = t.Price, ["v"] = t.Quantity, ["T"] = t.BuyerIsMaker ? 2 : 1, ["t"] = t.Time };

    /// <summary>Every 100 ms: the changed levels (against what the sockets were last sent) as one version range, the new trades and, each second, the tickers.</summary>
    public void MexcTick()
    {
        var second = ++_mexcTicks % 10 == 0;
        lock (Sync)
        {
            foreach (var (book, _, _) in _books.Values)
            {
                var (bids, asks) = (book.Levels(true, 1000).ToDictionary(x => x.Price, x => x.Quantity), book.Levels(false, 1000).ToDictionary(x => x.Price, x => x.Quantity));
                var lastTrade = book.Trades.Count > 0 ? book.Trades[^1].Id : 0;
                if (!_mexcSeen.TryGetValue(book.Symbol, out var seen))
                {
                    _mexcSeen[book.Symbol] = (bids, asks, lastTrade, book.UpdateId);
                    continue;
                }

                (decimal Price, decimal Quantity)[] Changes(Dictionary<decimal, decimal> before, Dictionary<decimal, decimal> now) => before.Keys.Union(now.Keys)
                    .Where(p => before.GetValueOrDefault(p) != now.GetValueOrDefault(p)).Select(p => (p, now.GetValueOrDefault(p))).ToArray();
                var (bidChanges, askChanges) = (Changes(seen.Bids, bids), Changes(seen.Asks, asks));
                var version = seen.Version;
                if (bidChanges.Length + askChanges.Length > 0)
                {
                    version = Math.Max(book.UpdateId, seen.Version + 1);
                    if (_futures)
                        MexcBroadcast("depth", book.Symbol, new JsonObject
                        {
                            ["asks"] = new JsonArray(askChanges.Select(x => (JsonNode)new JsonArray(x.Price, x.Quantity, x.Quantity == 0 ? 0 : 1)).ToArray()),
                            ["bids"] = new JsonArray(bidChanges.Select(x => (JsonNode)new JsonArray(x.Price, x.Quantity, x.Quantity == 0 ? 0 : 1)).ToArray()),
                            ["begin"] = seen.Version + 1, ["end"] = version, ["version"] = version,
                        });
                    else
                    {
                        byte[] Levels(int field, (decimal Price, decimal Quantity)[] levels) => [.. levels.SelectMany(x => Pb.Message(field, Pb.String(1, D(x.Price)), Pb.String(2, D(x.Quantity))))];
                        MexcPush($"spot@public.aggre.depth.v3.api.pb@100ms@{book.Symbol}", book.Symbol, Pb.Message(313, Levels(1, askChanges), Levels(2, bidChanges),
                            Pb.String(3, "spot@public.aggre.depth.v3.api.pb@100ms"), Pb.String(4, (seen.Version + 1).ToString(CultureInfo.InvariantCulture)), Pb.String(5, version.ToString(CultureInfo.InvariantCulture))));
                    }
                }

                var trades = book.Trades.Where(t => t.Id > seen.LastTrade).ToArray();
                if (trades.Length > 0)
                {
                    if (_futures)
                        MexcBroadcast("deal", book.Symbol, new JsonArray(trades.Select(MexcDeal).ToArray()));
                    else
                        MexcPush($"spot@public.aggre.deals.v3.api.pb@10ms@{book.Symbol}", book.Symbol, Pb.Message(314,
                            [.. trades.SelectMany(t => Pb.Message(1, Pb.String(1, D(t.Price)), Pb.String(2, D(t.Quantity)), Pb.Int(3, t.BuyerIsMaker ? 2 : 1), Pb.Int(4, t.Time)))],
                            Pb.String(2, "spot@public.aggre.deals.v3.api.pb@10ms")));
                }

                if (second)
                {
                    var day = book.Trades.Where(t => t.Time >= Clock.Now - 86_400_000).ToList();
                    var open = day.Count > 0 ? day[0].Price : book.LastPrice;
                    var rate = open == 0 ? 0 : Math.Round((book.LastPrice - open) / open, 4);
                    var volume = day.Sum(t => t.Quantity * t.Price);
                    // fairPrice is the last trade price here, unlike MEXC, whose fair price is a
                    // mark price of its own and can differ from the last trade.
                    if (_futures)
                        MexcBroadcast("ticker", book.Symbol, new JsonObject
                        {
                            ["symbol"] = MexcName(book.Symbol), ["lastPrice"] = book.LastPrice, ["fairPrice"] = book.LastPrice, ["volume24"] = volume, ["riseFallRate"] = rate,
                            ["bid1"] = book.BestBid ?? 0, ["ask1"] = book.BestAsk ?? 0, ["riseFallValue"] = book.LastPrice - open,
                        });
                    else
                        MexcPush($"spot@public.miniTicker.v3.api.pb@{book.Symbol}@UTC+0", book.Symbol,
                            Pb.Message(309, Pb.String(1, book.Symbol), Pb.String(2, D(book.LastPrice)), Pb.String(3, D(rate)), Pb.String(7, D(volume))));
                }

                _mexcSeen[book.Symbol] = (bids, asks, lastTrade, version);
            }
        }
    }

    private void MexcBroadcast(string channel, string symbol, JsonNode data)
    {
        foreach (var client in _mexcClients.Keys.Where(c => c.Streams.Contains($"{channel}@{symbol}")))
            client.Send(new JsonObject { ["channel"] = "push." + channel, ["data"] = data.DeepClone(), ["symbol"] = MexcName(symbol), ["ts"] = Clock.Now });
    }

    private void MexcPush(string channel, string symbol, byte[] body)
    {
        foreach (var client in _mexcClients.Keys.Where(c => c.Streams.Contains(channel.Replace("@UTC+0", string.Empty, StringComparison.Ordinal)) || c.Streams.Contains(channel)))
            client.Send(MexcWrapper(channel, symbol, body));
    }

    private static byte[] MexcWrapper(string channel, string? symbol, byte[] body) =>
        [.. Pb.String(1, channel), .. body, .. symbol is null ? [] : Pb.String(3, symbol), .. Pb.Int(5, Clock.Now), .. Pb.Int(6, Clock.Now)];

    /// <summary>A spot socket (a user stream when its listen key is given) or the futures socket (/edge).</summary>
    public async Task MexcSocketAsync(HttpContext context)
    {
        var listenKey = context.Request.Query["listenKey"].ToString();
        lock (Sync)
            if (listenKey.Length > 0 && !_listenKeys.Contains(listenKey))
            {
                context.Response.StatusCode = 400;
                return;
            }

        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var client = new MexcClient(socket);
        Action<Order, Fill?> handler = (order, fill) => MexcUserUpdate(client, order, fill);
        _mexcClients[client] = 0;
        if (listenKey.Length > 0)
            AccountChanged += handler;
        var sending = client.RunAsync(context.RequestAborted);
        try
        {
            await foreach (var request in socket.RequestsAsync(context.RequestAborted).ConfigureAwait(false))
            {
                var method = request["method"]?.ToString() ?? string.Empty;
                lock (Sync)
                {
                    if (_futures)
                    {
                        var symbol = MexcBook(request["param"]?["symbol"]?.ToString())?.Book.Symbol;
                        if (method == "ping")
                            client.Send(new JsonObject { ["channel"] = "pong", ["data"] = Clock.Now });
                        else if (method.StartsWith("sub.", StringComparison.Ordinal) || method.StartsWith("unsub.", StringComparison.Ordinal))
                        {
                            var channel = method[(method.IndexOf('.') + 1)..];
                            _ = method[0] == 's' ? client.Streams.Add($"{channel}@{symbol}") : client.Streams.Remove($"{channel}@{symbol}");
                            client.Send(new JsonObject { ["channel"] = "rs." + method, ["data"] = "success", ["ts"] = Clock.Now });
                        }

                        continue;
                    }

                    var channels = (request["params"] as JsonArray ?? []).Select(x => x?.ToString() ?? string.Empty).ToList();
                    // The market sockets ping as PING, the user stream as ping.
                    if (method.Equals("PING", StringComparison.OrdinalIgnoreCase))
                        client.Send(new JsonObject { ["id"] = 0, ["code"] = 0, ["msg"] = "PONG" });
                    foreach (var channel in channels)
                    {
                        _ = method == "SUBSCRIPTION" ? client.Streams.Add(channel) : client.Streams.Remove(channel);
                        client.Send(new JsonObject { ["id"] = 0, ["code"] = 0, ["msg"] = channel });
                    }
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or System.Text.Json.JsonException)
        {
        }

        AccountChanged -= handler;
        _mexcClients.TryRemove(client, out _);
        client.Complete();
        await sending.ConfigureAwait(false);
    }

    /// <summary>The account's order change (and on a fill the deal and the balances) to a user stream's subscribed channels.</summary>
    private void MexcUserUpdate(MexcClient client, Order order, Fill? fill)
    {
        void Send(string channel, byte[] body)
        {
            if (client.Streams.Contains(channel))
                client.Send(MexcWrapper(channel, order.Symbol, body));
        }

        var status = order.Status switch { "NEW" => 1, "FILLED" => 2, "PARTIALLY_FILLED" => 3, _ => 4 };
        Send("spot@private.orders.v3.api.pb", Pb.Message(304, Pb.String(1, order.Id.ToString(CultureInfo.InvariantCulture)), Pb.String(2, order.ClientId), Pb.String(3, D(order.Price)),
            Pb.String(4, D(order.Quantity)), Pb.Int(7, order.Type == "MARKET" ? 5 : 1), Pb.Int(8, order.Buy ? 1 : 2), Pb.String(11, D(order.Remaining)),
            Pb.String(13, D(order.Filled)), Pb.Int(15, status), Pb.Int(16, order.Time)));
        if (fill is null)
            return;
        Send("spot@private.deals.v3.api.pb", Pb.Message(306, Pb.String(1, D(fill.Price)), Pb.String(2, D(fill.Quantity)), Pb.Int(4, order.Buy ? 1 : 2),
            Pb.String(8, order.ClientId), Pb.String(9, order.Id.ToString(CultureInfo.InvariantCulture)), Pb.String(10, "0"), Pb.Int(12, Clock.Now)));
        foreach (var asset in new[] { _books[order.Symbol].Base, "USDT" })
            Send("spot@private.account.v3.api.pb", Pb.Message(307, Pb.String(1, asset), Pb.String(3, D(_balances.GetValueOrDefault(asset) - Locked(asset))), Pb.String(5, D(Locked(asset))), Pb.Int(8, Clock.Now)));
    }

    /// <summary>Protobuf's wire format, as far as the pushes need it: strings, varints and embedded messages.</summary>
    private static class Pb
    {
        private static byte[] Varint(ulong value)
        {
            var bytes = new List<byte>();
            for (; value >= 0x80; value >>= 7)
                bytes.Add((byte)(value | 0x80));
            bytes.Add((byte)value);
            return [.. bytes];
        }

        public static byte[] Int(int field, long value) => [.. Varint((ulong)field << 3), .. Varint((ulong)value)];

        public static byte[] Bytes(int field, byte[] value) => [.. Varint(((ulong)field << 3) | 2), .. Varint((ulong)value.Length), .. value];

        public static byte[] String(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

        public static byte[] Message(int field, params byte[][] fields) => Bytes(field, [.. fields.SelectMany(x => x)]);
    }

    /// <summary>A MEXC socket's client: JSON replies as text, protobuf pushes as binary frames.</summary>
    private sealed class MexcClient(WebSocket socket)
    {
        private readonly Channel<(byte[], WebSocketMessageType)> _outgoing = Channel.CreateUnbounded<(byte[], WebSocketMessageType)>();
        public HashSet<string> Streams { get; } = new(StringComparer.OrdinalIgnoreCase);

        public void Send(JsonNode message) => _outgoing.Writer.TryWrite((Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text));

        public void Send(byte[] message) => _outgoing.Writer.TryWrite((message, WebSocketMessageType.Binary));

        public void Complete() => _outgoing.Writer.TryComplete();

        public async Task RunAsync(CancellationToken cancellation)
        {
            try
            {
                await foreach (var (message, type) in _outgoing.Reader.ReadAllAsync(cancellation).ConfigureAwait(false))
                    await socket.SendAsync(message, type, true, cancellation).ConfigureAwait(false);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException)
            {
            }
        }
    }
}
