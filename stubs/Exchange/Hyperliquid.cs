// Stand-in for Hyperliquid's servers (POST /info, POST /exchange and the /ws socket), served on its
// own port (--hyperliquid-url) over the stand-in exchange's books (ExchangeApp.cs): exchange status
// (server time), perpetual and spot metadata, candle snapshots; the socket's l2Book snapshots,
// trades, ping and subscription confirmations. Perpetual coins are the futures books' base assets
// (BTC), spot pairs are named BASE/USDC over the spot books. The referral request answers that no
// wallet came through the product's referral (an empty referralStates list), so the terminal refuses
// every connection there; /exchange therefore answers only with an error.
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal static class Hyperliquid
{
    public static void Map(WebApplication app, string url, Market spot, Market futures) => ExchangeApp.MapDialect(app, url,
        (context, _) => SocketAsync(context, spot, futures),
        (_, path, body) => (path, body.Length > 0 ? JsonNode.Parse(body) as JsonObject : null) switch
        {
            ("/info", { } request) => Info(request, spot, futures),
            ("/exchange", _) => (200, new JsonObject { ["status"] = "err", ["response"] = "User or API Wallet does not exist." }),
            _ => (422, JsonValue.Create("Failed to deserialize the JSON body into the target type")),
        });

    private static (int, JsonNode) Info(JsonObject request, Market spot, Market futures)
    {
        switch (request["type"]?.ToString())
        {
            case "exchangeStatus":
                return (200, new JsonObject { ["time"] = Clock.Now, ["specialStatuses"] = null });
            case "allPerpMetas":
                return (200, new JsonArray(new JsonObject { ["universe"] = futures.HyperliquidUniverse() }));
            case "meta":
                return (200, new JsonObject { ["universe"] = futures.HyperliquidUniverse() });
            case "spotMeta":
                return (200, spot.HyperliquidSpotMeta());
            case "candleSnapshot":
                var req = request["req"] as JsonObject ?? [];
                var coin = req["coin"]?.ToString() ?? string.Empty;
                return (coin.Contains('/') ? spot : futures).HyperliquidCandles(coin, req) is { } candles ? (200, candles) : (500, JsonValue.Create("null")!);
            case "referral":
                // The stand-in knows of no wallet that came through the product's referral.
                return (200, new JsonObject
                {
                    ["referredBy"] = null, ["cumVlm"] = "0", ["unclaimedRewards"] = "0", ["claimedRewards"] = "0", ["builderRewards"] = "0",
                    ["referrerState"] = new JsonObject { ["stage"] = "ready", ["data"] = new JsonObject { ["code"] = "STANDIN", ["referralStates"] = new JsonArray() } },
                    ["rewardHistory"] = new JsonArray(),
                });
            case "userRole":
                return (200, new JsonObject { ["role"] = "missing" });
            default:
                return (422, JsonValue.Create("Failed to deserialize the JSON body into the target type")!);
        }
    }

    /// <summary>One socket for both markets: the coin of each subscription names its market (a spot pair holds a '/').</summary>
    private static async Task SocketAsync(HttpContext context, Market spot, Market futures)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var books = new HashSet<string>();
        var trades = new Dictionary<string, long>();
        var send = new SemaphoreSlim(1, 1);
        async Task SendAsync(JsonNode message)
        {
            await send.WaitAsync().ConfigureAwait(false);
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, context.RequestAborted).ConfigureAwait(false);
            }
            finally
            {
                send.Release();
            }
        }

        Market Of(string coin) => coin.Contains('/') ? spot : futures;
        var pushing = Task.Run(async () =>
        {
            while (!context.RequestAborted.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                await Task.Delay(500, context.RequestAborted).ConfigureAwait(false);
                foreach (var coin in books.ToArray())
                    if (Of(coin).HyperliquidBook(coin) is { } book)
                        await SendAsync(new JsonObject { ["channel"] = "l2Book", ["data"] = book }).ConfigureAwait(false);
                foreach (var (coin, last) in trades.ToArray())
                    if (Of(coin).HyperliquidTrades(coin, last) is { Count: > 0 } list)
                    {
                        trades[coin] = list[^1]!["tid"]!.GetValue<long>();
                        await SendAsync(new JsonObject { ["channel"] = "trades", ["data"] = list }).ConfigureAwait(false);
                    }
            }
        });
        try
        {
            await foreach (var request in socket.RequestsAsync(context.RequestAborted).ConfigureAwait(false))
            {
                var method = request["method"]?.ToString();
                if (method == "ping")
                {
                    await SendAsync(new JsonObject { ["channel"] = "pong" }).ConfigureAwait(false);
                    continue;
                }

                var subscription = request["subscription"] as JsonObject ?? [];
                var coin = subscription["coin"]?.ToString() ?? string.Empty;
                var on = method == "subscribe";
                switch (subscription["type"]?.ToString())
                {
                    case "l2Book":
                        _ = on ? books.Add(coin) : books.Remove(coin);
                        break;
                    case "trades" when on:
                        trades[coin] = 0;
                        break;
                    case "trades":
                        trades.Remove(coin);
                        break;
                }

                await SendAsync(new JsonObject { ["channel"] = "subscriptionResponse", ["data"] = new JsonObject { ["method"] = method, ["subscription"] = subscription.DeepClone() } }).ConfigureAwait(false);
                if (on && subscription["type"]?.ToString() == "l2Book" && Of(coin).HyperliquidBook(coin) is { } book)
                    await SendAsync(new JsonObject { ["channel"] = "l2Book", ["data"] = book }).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException)
        {
        }

        await pushing.ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
    }
}

internal sealed partial class Market
{
    private (OrderBook Book, MarketMaker Maker, string Base)? HyperliquidEntry(string coin) =>
        _books.Values.Where(b => b.Base == coin.Split('/')[0]).Select(b => ((OrderBook, MarketMaker, string)?)b).FirstOrDefault();

    private static int Decimals(decimal step) => (int)Math.Round(-Math.Log10((double)step));

    public JsonArray HyperliquidUniverse()
    {
        lock (Sync)
            return new JsonArray(_books.Values.Select(b => (JsonNode)new JsonObject
            {
                ["name"] = b.Base, ["szDecimals"] = Decimals(b.Book.Step), ["maxLeverage"] = 50, ["marginTableId"] = 50, ["isDelisted"] = false,
            }).ToArray());
    }

    public JsonObject HyperliquidSpotMeta()
    {
        lock (Sync)
        {
            var bases = _books.Values.ToArray();
            return new JsonObject
            {
                ["tokens"] = new JsonArray(bases.Select((b, i) => (JsonNode)new JsonObject { ["name"] = b.Base, ["szDecimals"] = Decimals(b.Book.Step), ["index"] = i + 1, ["fullName"] = null })
                    .Prepend(new JsonObject { ["name"] = "USDC", ["szDecimals"] = 8, ["index"] = 0, ["fullName"] = null }).ToArray()),
                ["universe"] = new JsonArray(bases.Select((b, i) => (JsonNode)new JsonObject { ["name"] = b.Base + "/USDC", ["tokens"] = new JsonArray(i + 1, 0), ["index"] = i, ["isCanonical"] = true }).ToArray()),
            };
        }
    }

    public JsonArray? HyperliquidCandles(string coin, JsonObject req)
    {
        if (HyperliquidEntry(coin) is not { } entry)
            return null;
        lock (Sync)
        {
            var interval = req["interval"]?.ToString() ?? "1m";
            var klines = Klines(entry.Book, new Dictionary<string, string>
            {
                ["interval"] = interval, ["limit"] = "5000", ["startTime"] = req["startTime"]?.ToString() ?? "0", ["endTime"] = req["endTime"]?.ToString() ?? long.MaxValue.ToString(CultureInfo.InvariantCulture),
            }).AsArray();
            return new JsonArray(klines.Select(k => (JsonNode)new JsonObject
            {
                ["t"] = k![0]!.DeepClone(), ["T"] = k[6]!.DeepClone(), ["s"] = coin, ["i"] = interval, ["o"] = k[1]!.DeepClone(), ["c"] = k[4]!.DeepClone(),
                ["h"] = k[2]!.DeepClone(), ["l"] = k[3]!.DeepClone(), ["v"] = k[5]!.DeepClone(), ["n"] = k[8]!.DeepClone(),
            }).ToArray());
        }
    }

    public JsonObject? HyperliquidBook(string coin)
    {
        if (HyperliquidEntry(coin) is not { } entry)
            return null;
        lock (Sync)
        {
            // Hyperliquid quotes at most five significant figures: the levels are gathered to that (bids down, asks up).
            static decimal Unit(decimal price) => (decimal)Math.Pow(10, Math.Floor(Math.Log10((double)price)) - 4);
            JsonArray Side(bool bids) => new(entry.Book.Levels(bids, 100)
                .GroupBy(l => (bids ? Math.Floor(l.Price / Unit(l.Price)) : Math.Ceiling(l.Price / Unit(l.Price))) * Unit(l.Price))
                .Take(20).Select(g => (JsonNode)new JsonObject { ["px"] = D(g.Key), ["sz"] = D(g.Sum(l => l.Quantity)), ["n"] = g.Count() }).ToArray());
            return new JsonObject { ["coin"] = coin, ["time"] = Clock.Now, ["levels"] = new JsonArray(Side(true), Side(false)) };
        }
    }

    /// <summary>The trades after the given id (the last 20 on the first call).</summary>
    public JsonArray? HyperliquidTrades(string coin, long after)
    {
        if (HyperliquidEntry(coin) is not { } entry)
            return null;
        lock (Sync)
            return new JsonArray(entry.Book.Trades.Where(t => t.Id > after).TakeLast(after == 0 ? 20 : 1000).Select(t => (JsonNode)new JsonObject
            {
                ["coin"] = coin, ["side"] = t.BuyerIsMaker ? "A" : "B", ["px"] = D(t.Price), ["sz"] = D(t.Quantity), ["time"] = t.Time, ["tid"] = t.Id,
                ["hash"] = "0x" + t.Id.ToString("x64", CultureInfo.InvariantCulture), ["users"] = new JsonArray("0x0000000000000000000000000000000000000000", "0x0000000000000000000000000000000000000000"),
            }).ToArray());
    }
}
