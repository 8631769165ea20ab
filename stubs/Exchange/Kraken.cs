// Stand-in for Kraken's market data, served on its own port (--kraken-url) over the stand-in
// exchange's books (ExchangeApp.cs). Spot (REST /0/public, socket /v2), over the spot books as
// XBTUSDT and ETHUSDT (socket names BTC/USDT, ETH/USDT): time, asset pairs, OHLC, trades; the book
// channel (a snapshot, then updates, each with the CRC32 checksum of the top ten levels), trade
// and ticker channels and ping. Futures (REST /derivatives/api/v3 and /api/charts/v1, socket
// /ws/v1), over the futures books as PF_XBTUSD and PF_ETHUSD: instrument status (server time),
// instruments, trade history, candles; the book feed (book_snapshot, then one numbered message per
// level), trade, ticker and heartbeat feeds; any other feed is refused with an error event.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal static class Kraken
{
    public static void Map(WebApplication app, string url, Market spot, Market futures)
    {
        var port = new Uri(url).Port;
        app.MapWhen(c => c.Connection.LocalPort == port, branch => branch.Run(async context =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            if (context.WebSockets.IsWebSocketRequest)
            {
                await (path.StartsWith("/ws/v1", StringComparison.Ordinal) ? FuturesSocketAsync(context, futures) : SpotSocketAsync(context, spot)).ConfigureAwait(false);
                return;
            }

            var query = context.Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
            var reply = path.StartsWith("/0/public/", StringComparison.Ordinal) ? SpotRest(spot, path[2..], query) : FuturesRest(futures, path, query);
            context.Response.StatusCode = reply is null ? 404 : 200;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync((reply ?? new JsonObject { ["result"] = "error", ["error"] = "Not found" }).ToJsonString()).ConfigureAwait(false);
        }));
    }

    private static string Asset(string baseAsset) => baseAsset == "BTC" ? "XBT" : baseAsset;

    private static string Base(string krakenAsset) => krakenAsset == "XBT" ? "BTC" : krakenAsset;

    private static string Iso(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>The spot book of a pair named XBTUSDT, or by its socket name BTC/USDT.</summary>
    private static OrderBook? SpotBook(Market spot, string? pair) =>
        pair is null ? null : spot.BookOf(pair.Contains('/') ? pair.Replace("/", string.Empty, StringComparison.Ordinal) : Base(pair[..^4]) + "USDT");

    private static OrderBook? FuturesBook(Market futures, string? product) =>
        product is { Length: > 6 } && product.StartsWith("PF_", StringComparison.Ordinal) ? futures.BookOf(Base(product[3..^3]) + "USDT") : null;

    private static JsonNode? SpotRest(Market spot, string path, Dictionary<string, string> query)
    {
        var pair = query.GetValueOrDefault("pair");
        var book = SpotBook(spot, pair);
        JsonNode? result = path switch
        {
            "/public/Time" => new JsonObject { ["unixtime"] = Clock.Now / 1000, ["rfc1123"] = DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture) },
            "/public/AssetPairs" => new JsonObject(spot.Each(b => new JsonObject
            {
                ["altname"] = Asset(b.Base) + "USDT", ["wsname"] = Asset(b.Base) + "/USDT", ["base"] = Asset(b.Base), ["quote"] = "USDT", ["lot"] = "unit",
                ["pair_decimals"] = Market.DecimalsOf(b.Book.Tick), ["lot_decimals"] = Market.DecimalsOf(b.Book.Step), ["cost_decimals"] = 5,
                ["tick_size"] = Market.Text(b.Book.Tick), ["ordermin"] = Market.Text(b.Book.Step), ["status"] = "online",
            }).Select(p => KeyValuePair.Create(p!["altname"]!.ToString(), (JsonNode?)p.DeepClone()))),
            // Candles since the given time (seconds), oldest first: time, open, high, low, close, vwap, volume, count.
            "/public/OHLC" when book is not null => new JsonObject
            {
                [pair!] = new JsonArray(spot.Candles(book, new Dictionary<string, string>
                {
                    ["interval"] = (int.TryParse(query.GetValueOrDefault("interval"), out var minutes) ? minutes : 1) + "m", ["limit"] = "720",
                    ["startTime"] = long.TryParse(query.GetValueOrDefault("since"), out var since) ? (since * 1000).ToString(CultureInfo.InvariantCulture) : "0",
                }).Select(k => (JsonNode)new JsonArray(k![0]!.GetValue<long>() / 1000, k[1]!.ToString(), k[2]!.ToString(), k[3]!.ToString(), k[4]!.ToString(),
                    Market.Text(decimal.Parse(k[7]!.ToString(), CultureInfo.InvariantCulture) / Math.Max(decimal.Parse(k[5]!.ToString(), CultureInfo.InvariantCulture), 1e-8m)),
                    k[5]!.ToString(), k[8]!.GetValue<int>())).ToArray()),
                ["last"] = Clock.Now / 60_000 * 60,
            },
            "/public/Trades" when book is not null => new JsonObject
            {
                [pair!] = spot.TradesAfter(book, 0, 1000, t => new JsonArray(Market.Text(t.Price), Market.Text(t.Quantity), t.Time / 1000.0, t.BuyerIsMaker ? "s" : "b", "l", "", t.Id)),
                ["last"] = (Clock.Now * 1_000_000).ToString(CultureInfo.InvariantCulture),
            },
            _ => null,
        };
        return result is null ? null : new JsonObject { ["error"] = new JsonArray(), ["result"] = result };
    }

    private static JsonNode? FuturesRest(Market futures, string path, Dictionary<string, string> query)
    {
        const string charts = "/api/charts/v1/trade/";
        if (path.StartsWith(charts, StringComparison.Ordinal) && path[charts.Length..].Split('/') is [var product, var resolution] && FuturesBook(futures, product) is { } chartBook)
        {
            string Ms(string key, string otherwise) => long.TryParse(query.GetValueOrDefault(key), out var s) ? (s * 1000).ToString(CultureInfo.InvariantCulture) : otherwise;
            return new JsonObject
            {
                ["candles"] = new JsonArray(futures.Candles(chartBook, new Dictionary<string, string>
                {
                    ["interval"] = resolution, ["limit"] = query.GetValueOrDefault("count") ?? "2000", ["startTime"] = Ms("from", "0"), ["endTime"] = Ms("to", long.MaxValue.ToString(CultureInfo.InvariantCulture)),
                }).Select(k => (JsonNode)new JsonObject
                {
                    ["time"] = k![0]!.GetValue<long>(), ["open"] = k[1]!.DeepClone(), ["high"] = k[2]!.DeepClone(), ["low"] = k[3]!.DeepClone(), ["close"] = k[4]!.DeepClone(), ["volume"] = k[5]!.DeepClone(),
                }).ToArray()),
                ["more_candles"] = false,
            };
        }

        var book = FuturesBook(futures, query.GetValueOrDefault("symbol"));
        JsonObject? reply = path switch
        {
            "/derivatives/api/v3/instruments/status" => new JsonObject { ["instrumentStatus"] = new JsonArray() },
            "/derivatives/api/v3/instruments" => new JsonObject
            {
                ["instruments"] = futures.Each(b => new JsonObject
                {
                    ["symbol"] = "PF_" + Asset(b.Base) + "USD", ["type"] = "flexible_futures", ["base"] = b.Base, ["quote"] = "USD", ["pair"] = b.Base + ":USD",
                    ["tradeable"] = true, ["tickSize"] = b.Book.Tick, ["contractSize"] = 1, ["contractValueTradePrecision"] = Market.DecimalsOf(b.Book.Step),
                    ["openingDate"] = "2022-01-01T00:00:00.000Z",
                }),
            },
            "/derivatives/api/v3/history" when book is not null => new JsonObject
            {
                ["history"] = new JsonArray(futures.TradesAfter(book, 0, 100, t => new JsonObject
                {
                    ["trade_id"] = t.Id, ["price"] = t.Price, ["size"] = t.Quantity, ["side"] = t.BuyerIsMaker ? "sell" : "buy", ["type"] = "fill", ["time"] = Iso(t.Time),
                }).Reverse().Select(t => t!.DeepClone()).ToArray()),
            },
            _ => null,
        };
        if (reply is not null)
        {
            reply["result"] = "success";
            reply["serverTime"] = Iso(Clock.Now);
        }

        return reply;
    }

    /// <summary>Spot socket v2: {"method":"subscribe","params":{"channel","symbol":[..]}}; pushes {"channel","type","data":[..]}.</summary>
    private static Task SpotSocketAsync(HttpContext context, Market spot) => DialectSocket.RunAsync(context, gzip: false, (socket, text) =>
    {
        if (JsonNode.Parse(text) is not JsonObject request)
            return;
        var method = request["method"]?.ToString();
        if (method == "ping")
        {
            socket.Send(new JsonObject { ["method"] = "pong", ["req_id"] = request["req_id"]?.DeepClone(), ["time_in"] = Iso(Clock.Now), ["time_out"] = Iso(Clock.Now) });
            return;
        }

        var channel = request["params"]?["channel"]?.ToString() ?? string.Empty;
        foreach (var symbol in (request["params"]?["symbol"] as JsonArray ?? []).Select(s => s!.ToString()))
        {
            var book = SpotBook(spot, symbol);
            if (book is not null && method == "subscribe")
                socket.Subscriptions[channel + ":" + symbol] = new DialectSocket.Subscription(book);
            else
                socket.Subscriptions.TryRemove(channel + ":" + symbol, out _);
            socket.Send(new JsonObject
            {
                ["method"] = method, ["result"] = new JsonObject { ["channel"] = channel, ["symbol"] = symbol }, ["success"] = book is not null,
                ["error"] = book is null ? "Currency pair not supported " + symbol : null, ["time_in"] = Iso(Clock.Now), ["time_out"] = Iso(Clock.Now),
            });
        }
    }, socket =>
    {
        foreach (var (key, sub) in socket.Subscriptions)
        {
            var (channel, symbol) = (key[..key.IndexOf(':')], key[(key.IndexOf(':') + 1)..]);
            switch (channel)
            {
                case "book" when spot.BookChanges(sub, 1000) is var (bids, asks, full) && (full || bids.Count + asks.Count > 0):
                    JsonArray Levels(List<(decimal Price, decimal Quantity)> levels) => new(levels.Select(l => (JsonNode)new JsonObject { ["price"] = l.Price, ["qty"] = l.Quantity }).ToArray());
                    socket.Send(new JsonObject
                    {
                        ["channel"] = "book", ["type"] = full ? "snapshot" : "update", ["data"] = new JsonArray(new JsonObject
                        {
                            ["symbol"] = symbol, ["bids"] = Levels(bids), ["asks"] = Levels(asks), ["checksum"] = Checksum(sub), ["timestamp"] = Iso(Clock.Now),
                        }),
                    });
                    break;
                case "trade":
                    var trades = spot.TradesAfter(sub.Book, sub.LastTrade, sub.First ? 50 : 1000, t => new JsonObject
                    {
                        ["symbol"] = symbol, ["side"] = t.BuyerIsMaker ? "sell" : "buy", ["price"] = t.Price, ["qty"] = t.Quantity, ["ord_type"] = "market",
                        ["trade_id"] = t.Id, ["timestamp"] = Iso(t.Time),
                    });
                    sub.LastTrade = Math.Max(sub.LastTrade, spot.LastTradeId(sub.Book));
                    if (sub.First || trades.Count > 0)
                        socket.Send(new JsonObject { ["channel"] = "trade", ["type"] = sub.First ? "snapshot" : "update", ["data"] = trades });
                    break;
                case "ticker" when socket.Ticks % 5 == 0:
                    var (last, open, volume) = spot.Day(sub.Book);
                    socket.Send(new JsonObject
                    {
                        ["channel"] = "ticker", ["type"] = sub.First ? "snapshot" : "update", ["data"] = new JsonArray(new JsonObject
                        {
                            ["symbol"] = symbol, ["last"] = last, ["bid"] = sub.Book.BestBid ?? 0, ["ask"] = sub.Book.BestAsk ?? 0, ["volume"] = volume,
                            ["change"] = last - open, ["change_pct"] = open == 0 ? 0 : Math.Round((last - open) / open * 100, 2),
                        }),
                    });
                    break;
                default:
                    continue;
            }

            sub.First = false;
        }
    });

    /// <summary>Kraken's book checksum: CRC32 of the top ten asks then the top ten bids, each price and quantity at the pair's decimals without the point and leading zeros.</summary>
    private static long Checksum(DialectSocket.Subscription sub)
    {
        var text = new StringBuilder();
        void Add(decimal value, decimal step) => text.Append(value.ToString("F" + Market.DecimalsOf(step), CultureInfo.InvariantCulture).Replace(".", string.Empty, StringComparison.Ordinal).TrimStart('0'));
        foreach (var (price, quantity) in sub.Asks.OrderBy(l => l.Key).Take(10).Concat(sub.Bids.OrderByDescending(l => l.Key).Take(10)))
        {
            Add(price, sub.Book.Tick);
            Add(quantity, sub.Book.Step);
        }

        return System.IO.Hashing.Crc32.HashToUInt32(Encoding.ASCII.GetBytes(text.ToString()));
    }

    /// <summary>Futures socket: {"event":"subscribe","feed","product_ids"}; the book feed numbers its messages per product (seq).</summary>
    private static Task FuturesSocketAsync(HttpContext context, Market futures) => DialectSocket.RunAsync(context, gzip: false, (socket, text) =>
    {
        if (JsonNode.Parse(text) is not JsonObject request)
            return;
        var (subscribe, feed) = (request["event"]?.ToString() == "subscribe", request["feed"]?.ToString() ?? string.Empty);
        var products = (request["product_ids"] as JsonArray ?? []).Select(p => p!.ToString()).ToList();
        if (feed is not ("book" or "trade" or "ticker" or "heartbeat") || products.Any(p => FuturesBook(futures, p) is null))
        {
            socket.Send(new JsonObject { ["event"] = "error", ["message"] = feed is "book" or "trade" or "ticker" or "heartbeat" ? "Invalid product id" : "Invalid feed" });
            return;
        }

        // The heartbeat feed names no product: it is kept under the first book's name.
        foreach (var product in feed == "heartbeat" ? [string.Empty] : products)
            if (subscribe)
                socket.Subscriptions[feed + ":" + product] = new DialectSocket.Subscription(FuturesBook(futures, product) ?? futures.BookOf("BTCUSDT")!);
            else
                socket.Subscriptions.TryRemove(feed + ":" + product, out _);
        socket.Send(new JsonObject { ["event"] = subscribe ? "subscribed" : "unsubscribed", ["feed"] = feed, ["product_ids"] = request["product_ids"]?.DeepClone() });
    }, socket =>
    {
        foreach (var (key, sub) in socket.Subscriptions)
        {
            var (feed, product) = (key[..key.IndexOf(':')], key[(key.IndexOf(':') + 1)..]);
            switch (feed)
            {
                case "book" when futures.BookChanges(sub, 100) is var (bids, asks, full):
                    if (full)
                    {
                        JsonArray Levels(List<(decimal Price, decimal Quantity)> levels) => new(levels.Select(l => (JsonNode)new JsonObject { ["price"] = l.Price, ["qty"] = l.Quantity }).ToArray());
                        socket.Send(new JsonObject
                        {
                            ["feed"] = "book_snapshot", ["product_id"] = product, ["timestamp"] = Clock.Now, ["seq"] = sub.Sequence++, ["tickSize"] = null,
                            ["bids"] = Levels(bids), ["asks"] = Levels(asks),
                        });
                    }
                    else
                        // Levels gone first, so that the book never crosses between two messages.
                        foreach (var (side, (price, quantity)) in bids.Select(l => ("buy", l)).Concat(asks.Select(l => ("sell", l))).OrderBy(l => l.Item2.Quantity != 0))
                            socket.Send(new JsonObject
                            {
                                ["feed"] = "book", ["product_id"] = product, ["side"] = side, ["seq"] = sub.Sequence++, ["price"] = price, ["qty"] = quantity, ["timestamp"] = Clock.Now,
                            });
                    break;
                case "trade":
                    var trades = futures.TradesAfter(sub.Book, sub.LastTrade, sub.First ? 50 : 1000, t => new JsonObject
                    {
                        ["feed"] = "trade", ["product_id"] = product, ["uid"] = t.Id.ToString(CultureInfo.InvariantCulture), ["side"] = t.BuyerIsMaker ? "sell" : "buy",
                        ["type"] = "fill", ["seq"] = t.Id, ["time"] = t.Time, ["qty"] = t.Quantity, ["price"] = t.Price,
                    });
                    sub.LastTrade = Math.Max(sub.LastTrade, futures.LastTradeId(sub.Book));
                    if (sub.First)
                        socket.Send(new JsonObject { ["feed"] = "trade_snapshot", ["product_id"] = product, ["trades"] = trades });
                    else
                        foreach (var trade in trades.ToArray())
                            socket.Send(trade!.DeepClone());
                    break;
                case "ticker" when socket.Ticks % 5 == 0:
                    var (last, open, volume) = futures.Day(sub.Book);
                    socket.Send(new JsonObject
                    {
                        ["feed"] = "ticker", ["product_id"] = product, ["time"] = Clock.Now, ["last"] = last, ["bid"] = sub.Book.BestBid ?? 0, ["ask"] = sub.Book.BestAsk ?? 0,
                        ["volumeQuote"] = volume * last, ["change"] = open == 0 ? 0 : Math.Round((last - open) / open * 100, 2), ["markPrice"] = last,
                        ["funding_rate"] = 0.01m, ["next_funding_rate_time"] = Clock.Now / 3_600_000 * 3_600_000 + 3_600_000,
                    });
                    break;
                case "heartbeat" when socket.Ticks % 300 == 0:
                    socket.Send(new JsonObject { ["feed"] = "heartbeat", ["time"] = Clock.Now });
                    break;
                default:
                    continue;
            }

            sub.First = false;
        }
    });
}
