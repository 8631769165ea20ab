// Stand-in for BingX's market data (its open-api REST and the two public sockets, whose frames are
// gzip-compressed), served on its own port (--bingx-url) over the stand-in exchange's books
// (ExchangeApp.cs): server time, spot symbols and swap contracts (BTC-USDT, ETH-USDT), trades,
// candles and funding; the sockets' incrDepth (a full book, then its changes), trade and ticker
// channels and the server's Ping, answered with Pong. BingX offers no trading here (the connector
// has none). DialectSocket and the book helpers at the end serve the UpBit, Coinbase and Kraken
// dialects too.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal static class BingX
{
    public static void Map(WebApplication app, string url, Market spot, Market futures)
    {
        var port = new Uri(url).Port;
        app.MapWhen(c => c.Connection.LocalPort == port, branch => branch.Run(async context =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await SocketAsync(context, path.StartsWith("/swap-market", StringComparison.Ordinal) ? futures : spot).ConfigureAwait(false);
                return;
            }

            var query = context.Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
            var market = path.StartsWith("/openApi/swap/", StringComparison.Ordinal) ? futures : spot;
            var book = market.BookOf(query.GetValueOrDefault("symbol")?.Replace("-", string.Empty, StringComparison.Ordinal));
            JsonNode? data = path switch
            {
                "/openApi/swap/v2/server/time" => new JsonObject { ["serverTime"] = Clock.Now },
                "/openApi/spot/v1/common/symbols" => new JsonObject { ["symbols"] = spot.Each(b => new JsonObject
                {
                    ["symbol"] = b.Base + "-USDT", ["tickSize"] = b.Book.Tick, ["stepSize"] = b.Book.Step, ["status"] = 1,
                }) },
                "/openApi/swap/v2/quote/contracts" => futures.Each(b => new JsonObject
                {
                    ["symbol"] = b.Base + "-USDT", ["asset"] = b.Base, ["currency"] = "USDT", ["size"] = "1", ["status"] = 1,
                    ["pricePrecision"] = Market.DecimalsOf(b.Book.Tick), ["quantityPrecision"] = Market.DecimalsOf(b.Book.Step),
                }),
                "/openApi/swap/v2/quote/premiumIndex" => futures.Each(b => new JsonObject
                {
                    ["symbol"] = b.Base + "-USDT", ["markPrice"] = Market.Text(b.Book.LastPrice), ["indexPrice"] = Market.Text(b.Book.LastPrice),
                    ["lastFundingRate"] = 0.0001m, ["nextFundingTime"] = Clock.Now / 28_800_000 * 28_800_000 + 28_800_000,
                }),
                "/openApi/spot/v1/market/trades" when book is not null => spot.TradesAfter(book, 0, 100, t => new JsonObject
                {
                    ["id"] = t.Id, ["price"] = t.Price, ["qty"] = t.Quantity, ["time"] = t.Time, ["buyerMaker"] = t.BuyerIsMaker,
                }),
                "/openApi/swap/v2/quote/trades" when book is not null => futures.TradesAfter(book, 0, 100, t => new JsonObject
                {
                    ["price"] = Market.Text(t.Price), ["qty"] = Market.Text(t.Quantity), ["time"] = t.Time, ["isBuyerMaker"] = t.BuyerIsMaker,
                }),
                // Both kline calls answer the newest candle first.
                "/openApi/spot/v2/market/kline" when book is not null => new JsonArray(market.Candles(book, query).Reverse()
                    .Select(k => (JsonNode)new JsonArray(k![0]!.GetValue<long>(), Num(k![1]), Num(k[2]), Num(k[3]), Num(k[4]), Num(k[5]), k[6]!.GetValue<long>(), Num(k[7]))).ToArray()),
                "/openApi/swap/v3/quote/klines" when book is not null => new JsonArray(market.Candles(book, query).Reverse().Select(k => (JsonNode)new JsonObject
                {
                    ["open"] = k![1]!.DeepClone(), ["close"] = k[4]!.DeepClone(), ["high"] = k[2]!.DeepClone(), ["low"] = k[3]!.DeepClone(),
                    ["volume"] = k[5]!.DeepClone(), ["time"] = k[0]!.DeepClone(),
                }).ToArray()),
                _ => null,
            };
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync((data is null
                ? new JsonObject { ["code"] = 100400, ["msg"] = $"{path} is not served by the stand-in (or its symbol is unknown)" }
                : new JsonObject { ["code"] = 0, ["msg"] = "", ["data"] = data }).ToJsonString()).ConfigureAwait(false);
        }));
    }

    private static decimal Num(JsonNode? value) => decimal.Parse(value!.ToString(), CultureInfo.InvariantCulture);

    /// <summary>Each frame is gzip-compressed; the server pings ("Ping") every 5 s and the client answers "Pong".</summary>
    private static Task SocketAsync(HttpContext context, Market market) => DialectSocket.RunAsync(context, gzip: true, (socket, text) =>
    {
        if (text == "Pong" || System.Text.Json.Nodes.JsonNode.Parse(text) is not JsonObject request)
            return;
        var dataType = request["dataType"]?.ToString() ?? string.Empty;
        socket.Send(new JsonObject { ["id"] = request["id"]?.DeepClone(), ["code"] = 0, ["msg"] = "", ["dataType"] = "", ["data"] = null });
        if (request["reqType"]?.ToString() == "unsub")
            socket.Subscriptions.TryRemove(dataType, out _);
        else if (market.BookOf(dataType.Split('@')[0].Replace("-", string.Empty, StringComparison.Ordinal)) is { } book)
            socket.Subscriptions[dataType] = new DialectSocket.Subscription(book);
    }, socket =>
    {
        if (socket.Ticks % 25 == 0)
            socket.Send("Ping");
        foreach (var (dataType, sub) in socket.Subscriptions)
        {
            var symbol = dataType.Split('@')[0];
            switch (dataType[(dataType.IndexOf('@') + 1)..])
            {
                case "incrDepth" when market.BookChanges(sub, 100) is var (bids, asks, full) && (full || bids.Count + asks.Count > 0):
                    // Spot levels are objects of price: quantity; swap levels are [price, quantity] pairs.
                    JsonNode Side(List<(decimal Price, decimal Quantity)> levels) => market.Futures
                        ? new JsonArray(levels.Select(l => (JsonNode)new JsonArray(Market.Text(l.Price), Market.Text(l.Quantity))).ToArray())
                        : new JsonObject(levels.Select(l => KeyValuePair.Create(Market.Text(l.Price), (JsonNode?)Market.Text(l.Quantity))));
                    socket.Send(new JsonObject
                    {
                        ["code"] = 0, ["dataType"] = dataType, ["data"] = new JsonObject
                        {
                            ["action"] = full ? "all" : "update", ["lastUpdateId"] = sub.Book.UpdateId, ["time"] = Clock.Now, ["bids"] = Side(bids), ["asks"] = Side(asks),
                        },
                    });
                    break;
                case "trade":
                    var trades = market.TradesAfter(sub.Book, sub.LastTrade, 1000, t => new JsonObject
                    {
                        ["e"] = "trade", ["E"] = t.Time, ["s"] = symbol, ["t"] = t.Id, ["p"] = Market.Text(t.Price), ["q"] = Market.Text(t.Quantity), ["T"] = t.Time, ["m"] = t.BuyerIsMaker,
                    });
                    sub.LastTrade = Math.Max(sub.LastTrade, market.LastTradeId(sub.Book));
                    if (sub.First)
                        break;
                    // A swap push carries a list of trades, a spot push one trade.
                    if (market.Futures && trades.Count > 0)
                        socket.Send(new JsonObject { ["code"] = 0, ["dataType"] = dataType, ["data"] = trades });
                    else
                        foreach (var trade in trades.ToArray())
                            socket.Send(new JsonObject { ["code"] = 0, ["dataType"] = dataType, ["data"] = trade!.DeepClone() });
                    break;
                case "ticker" when socket.Ticks % 5 == 0:
                    var (last, open, volume) = market.Day(sub.Book);
                    socket.Send(new JsonObject
                    {
                        ["code"] = 0, ["dataType"] = dataType, ["data"] = new JsonObject
                        {
                            ["e"] = "24hTicker", ["s"] = symbol, ["c"] = last, ["o"] = open, ["v"] = volume, ["q"] = volume * last,
                            ["p"] = last - open, ["P"] = open == 0 ? 0 : Math.Round((last - open) / open * 100, 2), ["B"] = sub.Book.BestBid ?? 0, ["A"] = sub.Book.BestAsk ?? 0,
                        },
                    });
                    break;
            }

            sub.First = false;
        }
    });
}

/// <summary>
/// One socket of another exchange's market-data dialect (BingX, UpBit, Coinbase, Kraken): it reads
/// the client's text messages, and every 200 ms runs the dialect's push over the subscriptions it
/// keeps; it sends text, or gzip-compressed binary frames where the exchange does (BingX).
/// </summary>
internal sealed class DialectSocket(WebSocket socket, bool gzip)
{
    private readonly System.Threading.Channels.Channel<string> _outgoing = System.Threading.Channels.Channel.CreateUnbounded<string>();

    /// <summary>A book and its trades as one subscriber last saw them.</summary>
    public sealed class Subscription(OrderBook book)
    {
        public OrderBook Book { get; } = book;
        public Dictionary<decimal, decimal> Bids { get; } = [];
        public Dictionary<decimal, decimal> Asks { get; } = [];
        public long LastTrade { get; set; } = -1;
        /// <summary>True until the first push: the book goes out whole, the past trades are skipped.</summary>
        public bool First { get; set; } = true;
        /// <summary>The subscription's message counter, for dialects that number its messages.</summary>
        public long Sequence { get; set; }
        /// <summary>What else the dialect keeps per subscription.</summary>
        public object? State { get; set; }
    }

    public ConcurrentDictionary<string, Subscription> Subscriptions { get; } = new();

    /// <summary>The connection's message counter, for dialects that number their messages.</summary>
    public long Sequence { get; set; }

    /// <summary>How many pushes have run (one every 200 ms).</summary>
    public long Ticks { get; private set; }

    public void Send(JsonNode message) => Send(message.ToJsonString());

    public void Send(string text) => _outgoing.Writer.TryWrite(text);

    public static async Task RunAsync(HttpContext context, bool gzip, Action<DialectSocket, string> receive, Action<DialectSocket> push)
    {
        using var webSocket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var client = new DialectSocket(webSocket, gzip);
        var cancellation = context.RequestAborted;
        var sending = client.SendLoopAsync(cancellation);
        var pushing = Task.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested && webSocket.State == WebSocketState.Open)
            {
                await Task.Delay(200, cancellation).ConfigureAwait(false);
                push(client);
                client.Ticks++;
            }
        }, cancellation);
        try
        {
            var buffer = new byte[64 * 1024];
            while (webSocket.State == WebSocketState.Open)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult received;
                do
                {
                    received = await webSocket.ReceiveAsync(buffer, cancellation).ConfigureAwait(false);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
                }
                while (!received.EndOfMessage);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;
                try
                {
                    receive(client, text.ToString());
                }
                catch (System.Text.Json.JsonException)
                {
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }

        client._outgoing.Writer.TryComplete();
        await Task.WhenAll(sending, pushing.ContinueWith(_ => { }, TaskScheduler.Default)).ConfigureAwait(false);
    }

    private async Task SendLoopAsync(CancellationToken cancellation)
    {
        try
        {
            await foreach (var text in _outgoing.Reader.ReadAllAsync(cancellation).ConfigureAwait(false))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                if (gzip)
                {
                    using var zipped = new MemoryStream();
                    using (var stream = new GZipStream(zipped, CompressionLevel.Fastest))
                        stream.Write(bytes);
                    bytes = zipped.ToArray();
                }

                await socket.SendAsync(bytes, gzip ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, cancellation).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
    }
}

internal sealed partial class Market
{
    public bool Futures => _futures;

    internal static string Text(decimal value) => D(value);

    internal static int DecimalsOf(decimal step) => Decimals(step);

    /// <summary>The book of a symbol named BASEUSDT (as the other dialects name it without their separators), or null.</summary>
    public OrderBook? BookOf(string? symbol)
    {
        lock (Sync)
            return symbol is not null && _books.TryGetValue(symbol, out var entry) ? entry.Book : null;
    }

    /// <summary>One JSON node per listed book.</summary>
    public JsonArray Each(Func<(OrderBook Book, string Base), JsonNode> node)
    {
        lock (Sync)
            return new JsonArray(_books.Values.Select(b => node((b.Book, b.Base))).ToArray());
    }

    /// <summary>The trades after the given id (at most the last count of them), one node each.</summary>
    public JsonArray TradesAfter(OrderBook book, long after, int count, Func<Trade, JsonNode> node)
    {
        lock (Sync)
            return new JsonArray(book.Trades.Where(t => t.Id > after).TakeLast(count).Select(node).ToArray());
    }

    public long LastTradeId(OrderBook book)
    {
        lock (Sync)
            return book.Trades.Count > 0 ? book.Trades[^1].Id : 0;
    }

    /// <summary>Binance-shaped candles (open time, open, high, low, close, volume, close time, quote volume, count, ...), oldest first.</summary>
    public JsonArray Candles(OrderBook book, Dictionary<string, string> query)
    {
        lock (Sync)
            return Klines(book, query).AsArray();
    }

    /// <summary>The last price, the price a day ago and the day's volume.</summary>
    public (decimal Last, decimal Open, decimal Volume) Day(OrderBook book)
    {
        lock (Sync)
        {
            var day = book.Trades.Where(t => t.Time >= Clock.Now - 86_400_000).ToList();
            return (book.LastPrice, day.Count > 0 ? day[0].Price : book.LastPrice, day.Sum(t => t.Quantity));
        }
    }

    /// <summary>
    /// The book's top levels (depth each side, gathered into steps of unit where given: bids down,
    /// asks up) against what the subscriber last saw: the whole book on its first call (Full), else
    /// the levels changed since, a level gone with quantity 0. What it returns counts as seen.
    /// </summary>
    public (List<(decimal Price, decimal Quantity)> Bids, List<(decimal Price, decimal Quantity)> Asks, bool Full) BookChanges(DialectSocket.Subscription seen, int depth, decimal unit = 0)
    {
        lock (Sync)
        {
            var full = seen.Bids.Count + seen.Asks.Count == 0;
            List<(decimal, decimal)> Side(bool bids, Dictionary<decimal, decimal> before)
            {
                var now = seen.Book.Levels(bids, 1000)
                    .GroupBy(l => unit == 0 ? l.Price : (bids ? Math.Floor(l.Price / unit) : Math.Ceiling(l.Price / unit)) * unit)
                    .Take(depth).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
                var changes = full ? now.Select(x => (x.Key, x.Value)).ToList()
                    : before.Keys.Union(now.Keys).Where(p => before.GetValueOrDefault(p) != now.GetValueOrDefault(p)).Select(p => (p, now.GetValueOrDefault(p))).ToList();
                before.Clear();
                foreach (var (price, quantity) in now)
                    before[price] = quantity;
                return changes;
            }

            return (Side(true, seen.Bids), Side(false, seen.Asks), full);
        }
    }
}
