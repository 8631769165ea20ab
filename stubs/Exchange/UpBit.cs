// Stand-in for UpBit's market data (its /v1 REST and the /websocket/v1 socket), served on its own
// port (--upbit-url) over the stand-in exchange's spot books (ExchangeApp.cs), named as UpBit's KRW
// markets (KRW-BTC, KRW-ETH), which are the ones the connector lists: markets, tickers (their HTTP
// Date is the connector's server time), the order book (UpBit quotes in whole price units, so the
// book's levels are gathered to them), trades and candles; on the socket (SIMPLE_LIST format) the
// orderbook (the whole book each time), trade and ticker types, and PING answered with the status.
using System.Globalization;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal static class UpBit
{
    private const int Depth = 30;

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
            OrderBook? Book(string? market) => market?.StartsWith("KRW-", StringComparison.Ordinal) == true ? spot.BookOf(market[4..] + "USDT") : null;
            var book = Book(query.GetValueOrDefault("market") ?? query.GetValueOrDefault("markets"));
            JsonNode? reply = path switch
            {
                "/v1/market/all" => spot.Each(b => new JsonObject { ["market"] = "KRW-" + b.Base, ["korean_name"] = b.Base, ["english_name"] = b.Base }),
                // Only the markets it lists (none for KRW-USDT, whose price the connector would take as its KRW rate).
                "/v1/ticker" => new JsonArray((query.GetValueOrDefault("markets") ?? string.Empty).Split(',').Where(m => Book(m) is not null)
                    .Select(m => (JsonNode)Ticker(spot, m, Book(m)!)).ToArray()),
                "/v1/orderbook" when book is not null => new JsonArray(new JsonObject
                {
                    ["market"] = query["markets"], ["timestamp"] = Clock.Now, ["orderbook_units"] = Units(spot, new DialectSocket.Subscription(book), "ask_price", "bid_price", "ask_size", "bid_size"),
                }),
                "/v1/trades/ticks" when book is not null => new JsonArray(spot.TradesAfter(book, 0, int.TryParse(query.GetValueOrDefault("count"), out var c) ? c : 100, t => Trade(query["market"], t))
                    .Reverse().Select(t => t!.DeepClone()).ToArray()),
                _ when path.StartsWith("/v1/candles/", StringComparison.Ordinal) && book is not null => Candles(spot, book, query, path["/v1/candles/".Length..]),
                _ => null,
            };
            context.Response.StatusCode = reply is null ? 404 : 200;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync((reply ?? new JsonObject { ["error"] = new JsonObject { ["name"] = "404", ["message"] = "Code not found" } }).ToJsonString()).ConfigureAwait(false);
        }));
    }

    private static JsonObject Ticker(Market spot, string market, OrderBook book)
    {
        var (last, open, volume) = spot.Day(book);
        return new JsonObject
        {
            ["market"] = market, ["trade_price"] = last, ["opening_price"] = open, ["acc_trade_volume_24h"] = volume, ["acc_trade_price_24h"] = volume * last,
            ["signed_change_rate"] = open == 0 ? 0 : Math.Round((last - open) / open, 6), ["timestamp"] = Clock.Now,
        };
    }

    private static JsonObject Trade(string market, Trade t) => new()
    {
        ["market"] = market, ["timestamp"] = t.Time, ["trade_price"] = t.Price, ["trade_volume"] = t.Quantity, ["ask_bid"] = t.BuyerIsMaker ? "ASK" : "BID", ["sequential_id"] = t.Id,
        ["trade_date_utc"] = DateTimeOffset.FromUnixTimeMilliseconds(t.Time).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ["trade_time_utc"] = DateTimeOffset.FromUnixTimeMilliseconds(t.Time).ToString("HH:mm:ss", CultureInfo.InvariantCulture),
    };

    /// <summary>The book as UpBit's units (one ask and one bid each, best first), gathered to whole price units.</summary>
    private static JsonArray Units(Market spot, DialectSocket.Subscription sub, string askPrice, string bidPrice, string askSize, string bidSize)
    {
        sub.Bids.Clear();
        sub.Asks.Clear();
        var (bids, asks, _) = spot.BookChanges(sub, Depth, 1m);
        return new JsonArray(Enumerable.Range(0, Math.Min(bids.Count, asks.Count)).Select(i => (JsonNode)new JsonObject
        {
            [askPrice] = asks[i].Price, [bidPrice] = bids[i].Price, [askSize] = asks[i].Quantity, [bidSize] = bids[i].Quantity,
        }).ToArray());
    }

    /// <summary>The candles before "to" (the newest first), count at most: seconds, minutes/N, days, weeks or months.</summary>
    private static JsonArray Candles(Market spot, OrderBook book, Dictionary<string, string> query, string unit)
    {
        var interval = unit switch
        {
            "seconds" => "1s", "days" => "1d", "weeks" => "1w", "months" => "1M",
            _ when unit.StartsWith("minutes/", StringComparison.Ordinal) => unit["minutes/".Length..] + "m", _ => "1m",
        };
        var to = DateTimeOffset.TryParse(query.GetValueOrDefault("to"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t.ToUnixTimeMilliseconds() : Clock.Now;
        var candles = spot.Candles(book, new Dictionary<string, string>
        {
            ["interval"] = interval, ["endTime"] = (to - 1).ToString(CultureInfo.InvariantCulture), ["limit"] = query.GetValueOrDefault("count") ?? "200",
        });
        decimal N(JsonNode? value) => decimal.Parse(value!.ToString(), CultureInfo.InvariantCulture);
        return new JsonArray(candles.Reverse().Select(k => (JsonNode)new JsonObject
        {
            ["market"] = query["market"], ["timestamp"] = k![6]!.GetValue<long>(), ["unit"] = 1,
            ["candle_date_time_utc"] = DateTimeOffset.FromUnixTimeMilliseconds(k[0]!.GetValue<long>()).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            ["opening_price"] = N(k[1]), ["high_price"] = N(k[2]), ["low_price"] = N(k[3]), ["trade_price"] = N(k[4]),
            ["candle_acc_trade_volume"] = N(k[5]), ["candle_acc_trade_price"] = N(k[7]),
        }).ToArray());
    }

    /// <summary>A request is [{ticket}, {type, codes}, {format}]; each push is a list of SIMPLE-format objects.</summary>
    private static Task SocketAsync(HttpContext context, Market spot) => DialectSocket.RunAsync(context, gzip: false, (socket, text) =>
    {
        if (text == "PING")
        {
            socket.Send("""[{"status":"UP"}]""");
            return;
        }

        foreach (var part in JsonNode.Parse(text) as JsonArray ?? [])
            if (part?["type"]?.ToString() is { } type)
                foreach (var code in part["codes"] as JsonArray ?? [])
                    if (code?.ToString() is { } market && market.StartsWith("KRW-", StringComparison.Ordinal) && spot.BookOf(market[4..] + "USDT") is { } book)
                        socket.Subscriptions[type + ":" + market] = new DialectSocket.Subscription(book);
    }, socket =>
    {
        foreach (var (key, sub) in socket.Subscriptions)
        {
            var (type, market) = (key[..key.IndexOf(':')], key[(key.IndexOf(':') + 1)..]);
            switch (type)
            {
                case "orderbook":
                    var units = Units(spot, sub, "ap", "bp", "as", "bs");
                    if (units.ToJsonString() != (string?)sub.State)
                    {
                        sub.State = units.ToJsonString();
                        socket.Send(new JsonArray(new JsonObject { ["ty"] = "orderbook", ["cd"] = market, ["tms"] = Clock.Now, ["obu"] = units, ["st"] = "REALTIME" }));
                    }

                    break;
                case "trade":
                    var trades = spot.TradesAfter(sub.Book, sub.LastTrade, 1000, t => new JsonObject
                    {
                        ["ty"] = "trade", ["cd"] = market, ["tms"] = t.Time, ["ttms"] = t.Time, ["tp"] = t.Price, ["tv"] = t.Quantity,
                        ["ab"] = t.BuyerIsMaker ? "ASK" : "BID", ["sid"] = t.Id, ["st"] = "REALTIME",
                        ["bap"] = sub.Book.BestAsk ?? 0, ["bbp"] = sub.Book.BestBid ?? 0,
                    });
                    sub.LastTrade = Math.Max(sub.LastTrade, spot.LastTradeId(sub.Book));
                    if (!sub.First && trades.Count > 0)
                        socket.Send(trades);
                    break;
                case "ticker" when socket.Ticks % 5 == 0:
                    var (last, open, volume) = spot.Day(sub.Book);
                    socket.Send(new JsonArray(new JsonObject
                    {
                        ["ty"] = "ticker", ["cd"] = market, ["tp"] = last, ["scr"] = open == 0 ? 0 : Math.Round((last - open) / open, 6), ["atp24h"] = volume * last,
                        ["tms"] = Clock.Now, ["st"] = "REALTIME",
                    }));
                    break;
            }

            sub.First = false;
        }
    });
}
