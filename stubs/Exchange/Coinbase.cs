// Stand-in for Coinbase's market data (Advanced Trade: the /api/v3/brokerage REST and its public
// socket), served on its own port (--coinbase-url) over the stand-in exchange's spot books
// (ExchangeApp.cs), named BTC-USDT and ETH-USDT: server time, products (SPOT; no perpetuals),
// market trades, candles; on the socket the level2 channel (a snapshot on each subscription, then
// updates, as l2_data), market_trades and ticker_batch, every message numbered per connection
// (sequence_num), as the connector checks.
using System.Globalization;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal static class Coinbase
{
    public static void Map(WebApplication app, string url, Market spot)
    {
        var port = new Uri(url).Port;
        app.MapWhen(c => c.Connection.LocalPort == port, branch => branch.Run(async context =>
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                await SocketAsync(context, spot).ConfigureAwait(false);
                return;
            }

            var path = context.Request.Path.Value ?? string.Empty;
            var query = context.Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
            const string products = "/api/v3/brokerage/market/products";
            var parts = path.StartsWith(products + "/", StringComparison.Ordinal) ? path[(products.Length + 1)..].Split('/') : [];
            var book = parts.Length == 2 ? spot.BookOf(parts[0].Replace("-", string.Empty, StringComparison.Ordinal)) : null;
            JsonNode? reply = path switch
            {
                "/api/v3/brokerage/time" => new JsonObject
                {
                    ["iso"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), ["epochSeconds"] = (Clock.Now / 1000).ToString(CultureInfo.InvariantCulture),
                    ["epochMillis"] = Clock.Now.ToString(CultureInfo.InvariantCulture),
                },
                products => new JsonObject
                {
                    ["products"] = query.GetValueOrDefault("product_type") is null or "SPOT" ? spot.Each(b => new JsonObject
                    {
                        ["product_id"] = b.Base + "-USDT", ["base_increment"] = Market.Text(b.Book.Step), ["price_increment"] = Market.Text(b.Book.Tick),
                        ["base_currency_id"] = b.Base, ["quote_currency_id"] = "USDT", ["status"] = "online", ["product_type"] = "SPOT", ["alias"] = "",
                        ["trading_disabled"] = false, ["is_disabled"] = false, ["price"] = Market.Text(b.Book.LastPrice),
                    }) : new JsonArray(),
                    ["pagination"] = new JsonObject { ["next_cursor"] = "", ["has_next"] = false },
                },
                _ when book is not null && parts[1] == "ticker" => new JsonObject
                {
                    ["trades"] = new JsonArray(spot.TradesAfter(book, 0, int.TryParse(query.GetValueOrDefault("limit"), out var n) ? Math.Min(n, 1000) : 100, t => Trade(parts[0], t))
                        .Reverse().Select(t => t!.DeepClone()).ToArray()),
                    ["best_bid"] = Market.Text(book.BestBid ?? 0), ["best_ask"] = Market.Text(book.BestAsk ?? 0),
                },
                _ when book is not null && parts[1] == "candles" => new JsonObject { ["candles"] = Candles(spot, book, query) },
                _ => null,
            };
            context.Response.StatusCode = reply is null ? 404 : 200;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync((reply ?? new JsonObject { ["error"] = "NOT_FOUND", ["message"] = $"{path} is not served by the stand-in" }).ToJsonString()).ConfigureAwait(false);
        }));
    }

    private static JsonObject Trade(string product, Trade t) => new()
    {
        ["trade_id"] = t.Id.ToString(CultureInfo.InvariantCulture), ["product_id"] = product, ["price"] = Market.Text(t.Price), ["size"] = Market.Text(t.Quantity),
        ["time"] = DateTimeOffset.FromUnixTimeMilliseconds(t.Time).UtcDateTime.ToString("O", CultureInfo.InvariantCulture), ["side"] = t.BuyerIsMaker ? "SELL" : "BUY",
    };

    /// <summary>Candles of the granularity (ONE_MINUTE ...) between start and end (seconds), the newest first.</summary>
    private static JsonArray Candles(Market spot, OrderBook book, Dictionary<string, string> query)
    {
        var interval = query.GetValueOrDefault("granularity") switch
        {
            "FIVE_MINUTE" => "5m", "FIFTEEN_MINUTE" => "15m", "THIRTY_MINUTE" => "30m", "ONE_HOUR" => "1h", "TWO_HOUR" => "2h", "SIX_HOUR" => "6h", "ONE_DAY" => "1d", _ => "1m",
        };
        string Ms(string key, string otherwise) => long.TryParse(query.GetValueOrDefault(key), out var seconds) ? (seconds * 1000).ToString(CultureInfo.InvariantCulture) : otherwise;
        var candles = spot.Candles(book, new Dictionary<string, string>
        {
            ["interval"] = interval, ["startTime"] = Ms("start", "0"), ["endTime"] = Ms("end", long.MaxValue.ToString(CultureInfo.InvariantCulture)), ["limit"] = query.GetValueOrDefault("limit") ?? "350",
        });
        return new JsonArray(candles.Reverse().Select(k => (JsonNode)new JsonObject
        {
            ["start"] = (k![0]!.GetValue<long>() / 1000).ToString(CultureInfo.InvariantCulture), ["low"] = k[3]!.DeepClone(), ["high"] = k[2]!.DeepClone(),
            ["open"] = k[1]!.DeepClone(), ["close"] = k[4]!.DeepClone(), ["volume"] = k[5]!.DeepClone(),
        }).ToArray());
    }

    private static Task SocketAsync(HttpContext context, Market spot) => DialectSocket.RunAsync(context, gzip: false, (socket, text) =>
    {
        if (JsonNode.Parse(text) is not JsonObject request || request["channel"]?.ToString() is not { } channel)
            return;
        var subscribe = request["type"]?.ToString() == "subscribe";
        foreach (var product in (request["product_ids"] as JsonArray ?? []).Select(p => p!.ToString()))
            if (!subscribe)
                socket.Subscriptions.TryRemove(channel + ":" + product, out _);
            else if (spot.BookOf(product.Replace("-", string.Empty, StringComparison.Ordinal)) is { } book)
                // A new subscription (also after an unsubscribe) starts with a fresh snapshot.
                socket.Subscriptions[channel + ":" + product] = new DialectSocket.Subscription(book);
        Send(socket, "subscriptions", new JsonObject
        {
            ["subscriptions"] = new JsonObject(socket.Subscriptions.Keys.GroupBy(k => k[..k.IndexOf(':')])
                .Select(g => KeyValuePair.Create(g.Key, (JsonNode?)new JsonArray(g.Select(k => (JsonNode)k[(k.IndexOf(':') + 1)..]).ToArray())))),
        });
    }, socket =>
    {
        foreach (var (key, sub) in socket.Subscriptions)
        {
            var (channel, product) = (key[..key.IndexOf(':')], key[(key.IndexOf(':') + 1)..]);
            switch (channel)
            {
                case "level2" when spot.BookChanges(sub, 100) is var (bids, asks, full) && (full || bids.Count + asks.Count > 0):
                    var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                    JsonNode Level(string side, (decimal Price, decimal Quantity) l) => new JsonObject
                    {
                        ["side"] = side, ["event_time"] = now, ["price_level"] = Market.Text(l.Price), ["new_quantity"] = Market.Text(l.Quantity),
                    };
                    Send(socket, "l2_data", new JsonObject
                    {
                        ["type"] = full ? "snapshot" : "update", ["product_id"] = product,
                        ["updates"] = new JsonArray(bids.Select(l => Level("bid", l)).Concat(asks.Select(l => Level("offer", l))).ToArray()),
                    });
                    break;
                case "market_trades":
                    var trades = spot.TradesAfter(sub.Book, sub.LastTrade, 1000, t => Trade(product, t));
                    sub.LastTrade = Math.Max(sub.LastTrade, spot.LastTradeId(sub.Book));
                    if (!sub.First && trades.Count > 0)
                        Send(socket, channel, new JsonObject { ["type"] = "update", ["trades"] = trades });
                    break;
                case "ticker" or "ticker_batch" when socket.Ticks % 5 == 0:
                    var (last, open, volume) = spot.Day(sub.Book);
                    Send(socket, channel, new JsonObject
                    {
                        ["type"] = sub.First ? "snapshot" : "update", ["tickers"] = new JsonArray(new JsonObject
                        {
                            ["type"] = "ticker", ["product_id"] = product, ["price"] = Market.Text(last), ["volume_24_h"] = Market.Text(volume),
                            ["price_percent_chg_24_h"] = Market.Text(open == 0 ? 0 : Math.Round((last - open) / open * 100, 4)),
                            ["best_bid"] = Market.Text(sub.Book.BestBid ?? 0), ["best_ask"] = Market.Text(sub.Book.BestAsk ?? 0),
                        }),
                    });
                    break;
                default:
                    continue;
            }

            sub.First = false;
        }
    });

    /// <summary>One message of the channel with the next sequence number of the connection (queued in that order).</summary>
    private static void Send(DialectSocket socket, string channel, JsonObject evt)
    {
        lock (socket)
            socket.Send(new JsonObject
            {
                ["channel"] = channel, ["client_id"] = "", ["timestamp"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                ["sequence_num"] = socket.Sequence++, ["events"] = new JsonArray(evt),
            });
    }
}
