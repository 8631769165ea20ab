// Stand-in for Hyperliquid's servers (POST /info, POST /exchange and the /ws socket), served on its
// own port (--hyperliquid-url) over the stand-in exchange's books (ExchangeApp.cs): exchange status
// (server time), perpetual and spot metadata, candle snapshots; the socket's l2Book snapshots,
// trades, ping and subscription confirmations. Perpetual coins are the futures books' base assets
// (BTC, asset index from 0), spot pairs are named BASE/USDC over the spot books (asset index from
// 10 000; the spot books' USDT is shown as USDC). The referral request answers that no wallet came
// through the product's referral (an empty referralStates list), so the terminal refuses an API-key
// connection there. The wallet connection: approveAgent is accepted when its EIP-712 data recovers to
// the wallet the stand-in was started with (--hyperliquid-wallet), approveBuilderFee only for a
// builder that is an address, signed by that wallet; every other action (order, cancel, batchModify,
// updateLeverage) is served when its signature (the phantom agent over the action's MessagePack hash,
// as the connector signs) recovers to an agent that wallet approved: on the futures books for
// perpetuals, the spot books for spot pairs. /info answers that wallet's account (clearinghouseState,
// spotClearinghouseState, frontendOpenOrders, userFills, allMids, userRole), and the socket's user
// channels (orderUpdates, userFills, clearinghouseState, spotState) hear of its orders and fills.
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using MessagePack;
using Nethereum.Signer.EIP712;
using Nethereum.Util;
using static TradeApp.Stubs.Exchange.Aster;

namespace TradeApp.Stubs.Exchange;

internal static class Hyperliquid
{
    public static void Map(WebApplication app, string url, Market spot, Market futures, string? wallet)
    {
        var agents = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        ExchangeApp.MapDialect(app, url,
            (context, _) => SocketAsync(context, spot, futures, wallet),
            (_, path, body) => (path, body.Length > 0 ? JsonNode.Parse(body) as JsonObject : null) switch
            {
                ("/info", { } request) => Info(request, spot, futures, wallet, agents),
                ("/exchange", { } request) => (200, Exchange(request, spot, futures, wallet, agents)),
                _ => (422, JsonValue.Create("Failed to deserialize the JSON body into the target type")),
            });
    }

    private static bool Same(string? address, string? other) => address is not null && string.Equals(address, other, StringComparison.OrdinalIgnoreCase);

    private static JsonObject Ok(JsonNode response) => new() { ["status"] = "ok", ["response"] = response };

    private static JsonObject Err(string message) => new() { ["status"] = "err", ["response"] = message };

    private static JsonObject Statuses(string type, IEnumerable<JsonNode> statuses) =>
        Ok(new JsonObject { ["type"] = type, ["data"] = new JsonObject { ["statuses"] = new JsonArray(statuses.ToArray()) } });

    /// <summary>An action on /exchange: the wallet's own approvals, or an approved agent's trading.</summary>
    private static JsonObject Exchange(JsonObject request, Market spot, Market futures, string? wallet, ConcurrentDictionary<string, byte> agents)
    {
        var action = request["action"] as JsonObject ?? [];
        var signature = request["signature"] is JsonObject s && s["r"]?.ToString() is { Length: 66 } r && s["s"]?.ToString() is { Length: 66 } sPart
            && s["v"] is JsonValue v && v.TryGetValue<int>(out var recovery) ? $"0x{r[2..]}{sPart[2..]}{recovery:x2}" : string.Empty;
        // The wallet signs its approvals as typed data of the chain its signatureChainId names.
        string? WalletSigner(string type, params (string Name, string Type)[] fields) =>
            long.TryParse(action["signatureChainId"]?.ToString().Replace("0x", string.Empty, StringComparison.Ordinal), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var chain)
                ? Recover(TypedData("HyperliquidSignTransaction", chain, "HyperliquidTransaction:" + type, fields.Select(f => (f.Name, f.Type, action[f.Name]?.DeepClone())).ToArray()), signature)
                : null;
        JsonObject Refused(string? signer) => Err(signer is null ? "Invalid signature." : $"Must deposit before performing actions. User: {signer.ToLowerInvariant()}");
        switch (action["type"]?.ToString())
        {
            case "approveAgent":
                var owner = WalletSigner("ApproveAgent", ("hyperliquidChain", "string"), ("agentAddress", "address"), ("agentName", "string"), ("nonce", "uint64"));
                if (!Same(owner, wallet) || !IsAddress(action["agentAddress"]?.ToString()))
                    return Refused(owner);
                agents[action["agentAddress"]!.ToString()] = 0;
                return Ok(new JsonObject { ["type"] = "default" });
            case "approveBuilderFee" when !IsAddress(action["builder"]?.ToString()):
                return Err($"Failed to deserialize the JSON body into the target type: builder {action["builder"]} is not an address.");
            case "approveBuilderFee":
                var approver = WalletSigner("ApproveBuilderFee", ("hyperliquidChain", "string"), ("maxFeeRate", "string"), ("builder", "address"), ("nonce", "uint64"));
                return Same(approver, wallet) ? Ok(new JsonObject { ["type"] = "default" }) : Refused(approver);
        }

        // The nonce enters only the signed hash. Hyperliquid also refuses a nonce that was already
        // used or lies too far from its own time, but this stub accepts any, including 0 when none
        // is sent.
        var nonce = request["nonce"] is JsonValue n && n.TryGetValue<long>(out var value) ? value : 0;
        var agent = Recover(TypedData("Exchange", 1337, "Agent", [("source", "string", "a"), ("connectionId", "bytes32", ConnectionId(action, nonce, request["vaultAddress"]?.ToString()))]), signature);
        if (agent is null || !agents.ContainsKey(agent))
            return Err($"User or API Wallet {agent?.ToLowerInvariant()} does not exist.");
        // An asset index names its market: perpetuals from 0, spot pairs from 10 000.
        static int Asset(JsonNode? node) => node is JsonValue a && a.TryGetValue<int>(out var index) ? index : -1;
        static long Id(JsonNode? node) => node is JsonValue o && o.TryGetValue<long>(out var id) ? id : -1;
        Market MarketOf(int asset) => asset >= 10_000 ? spot : futures;
        var list = (string key) => (action[key] as JsonArray ?? []).OfType<JsonObject>();
        switch (action["type"]?.ToString())
        {
            case "order":
                return Statuses("order", list("orders").Select(o => MarketOf(Asset(o["a"])).HyperliquidPlace(Asset(o["a"]) % 10_000, o)));
            case "cancel":
                return Statuses("cancel", list("cancels").Select(c => MarketOf(Asset(c["a"])).HyperliquidCancel(Id(c["o"]))));
            case "batchModify":
                return Statuses("order", list("modifies").Select(m => m["order"] is JsonObject o
                    ? MarketOf(Asset(o["a"])).HyperliquidModify(Id(m["oid"]), Asset(o["a"]) % 10_000, o)
                    : new JsonObject { ["error"] = "Order has invalid size." }));
            case "updateLeverage":
                // The action's isCross flag is ignored, and positions are always reported as
                // cross. Hyperliquid also sets isolated margin through this action.
                return futures.HyperliquidLeverage(Asset(action["asset"]), Asset(action["leverage"]))
                    ? Ok(new JsonObject { ["type"] = "default" })
                    : Err("Invalid asset.");
            default:
                return Err($"Action {action["type"]} is not served by the stand-in exchange.");
        }
    }

    private static bool IsAddress(string? text) => text is not null && Regex.IsMatch(text, "^0x[0-9a-fA-F]{40}$");

    /// <summary>
    /// What the agent signs for an action: the Keccak hash of the action packed as MessagePack (maps in their
    /// order, whole numbers in their shortest form, other numbers as 64-bit floats), the nonce (8 bytes,
    /// big-endian) and a vault byte (0, or 1 and the vault's address).
    /// </summary>
    private static string ConnectionId(JsonObject action, long nonce, string? vault)
    {
        var buffer = new ArrayBufferWriter<byte>();
        var writer = new MessagePackWriter(buffer);
        Pack(ref writer, action);
        writer.Flush();
        var vaultBytes = vault is null ? [] : Convert.FromHexString(vault.Replace("0x", string.Empty, StringComparison.Ordinal));
        var data = new byte[buffer.WrittenCount + 9 + vaultBytes.Length];
        buffer.WrittenSpan.CopyTo(data);
        BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(buffer.WrittenCount), (ulong)nonce);
        data[buffer.WrittenCount + 8] = vault is null ? (byte)0 : (byte)1;
        vaultBytes.CopyTo(data, buffer.WrittenCount + 9);
        return "0x" + Convert.ToHexStringLower(Sha3Keccack.Current.CalculateHash(data));
    }

    private static void Pack(ref MessagePackWriter writer, JsonNode? node)
    {
        switch (node)
        {
            case null:
                writer.WriteNil();
                break;
            case JsonObject map:
                writer.WriteMapHeader(map.Count);
                foreach (var (key, item) in map)
                {
                    writer.Write(key);
                    Pack(ref writer, item);
                }

                break;
            case JsonArray list:
                writer.WriteArrayHeader(list.Count);
                foreach (var item in list)
                    Pack(ref writer, item);
                break;
            case JsonValue text when text.GetValueKind() == JsonValueKind.String:
                writer.Write(text.GetValue<string>());
                break;
            case JsonValue flag when flag.GetValueKind() is JsonValueKind.True or JsonValueKind.False:
                writer.Write(flag.GetValue<bool>());
                break;
            case JsonValue number when number.ToJsonString() is var raw && raw.IndexOfAny(['.', 'e', 'E']) < 0:
                writer.Write(long.Parse(raw, CultureInfo.InvariantCulture));
                break;
            case JsonValue number:
                writer.Write(number.GetValue<double>());
                break;
        }
    }

    private static (int, JsonNode) Info(JsonObject request, Market spot, Market futures, string? wallet, ConcurrentDictionary<string, byte> agents)
    {
        // The account is the wallet's: another user, or another perpetual dex than the first, holds nothing.
        var user = request["user"]?.ToString();
        var own = Same(user, wallet) && string.IsNullOrEmpty(request["dex"]?.ToString());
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
                return (200, new JsonObject { ["role"] = Same(user, wallet) ? "user" : user is not null && agents.ContainsKey(user) ? "agent" : "missing" });
            case "clearinghouseState":
                return (200, futures.HyperliquidClearinghouse(own));
            case "spotClearinghouseState":
                return (200, spot.HyperliquidSpotState(own));
            case "frontendOpenOrders":
                return (200, new JsonArray(own ? futures.HyperliquidOpenOrders().Concat(spot.HyperliquidOpenOrders()).ToArray() : []));
            case "userFills":
                return (200, new JsonArray(own ? futures.HyperliquidFills().Concat(spot.HyperliquidFills()).OrderByDescending(f => f["time"]!.GetValue<long>()).ToArray() : []));
            case "allMids":
                return (200, futures.HyperliquidMids());
            default:
                return (422, JsonValue.Create("Failed to deserialize the JSON body into the target type")!);
        }
    }

    /// <summary>One socket for both markets: the coin of each subscription names its market (a spot pair holds a '/').</summary>
    private static async Task SocketAsync(HttpContext context, Market spot, Market futures, string? wallet)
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
        // The wallet's user channels hear of its orders and fills, in the order the markets made them.
        var userChannels = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        var userUpdates = Channel.CreateUnbounded<JsonNode>();
        Action<Order, Fill?> Changed(Market market) => (order, fill) =>
        {
            foreach (var message in market.HyperliquidUserUpdates(order, fill, wallet!, userChannels.Keys))
                userUpdates.Writer.TryWrite(message);
        };
        var (spotChanged, futuresChanged) = (Changed(spot), Changed(futures));
        spot.AccountChanged += spotChanged;
        futures.AccountChanged += futuresChanged;
        var updating = Task.Run(async () =>
        {
            await foreach (var message in userUpdates.Reader.ReadAllAsync(context.RequestAborted).ConfigureAwait(false))
                await SendAsync(message).ConfigureAwait(false);
        });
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
                    // A userFills subscription here hears only of later fills. Hyperliquid first
                    // sends the past fills as one message with isSnapshot true.
                    case "orderUpdates" or "userFills" or "clearinghouseState" or "spotState" when on && Same(subscription["user"]?.ToString(), wallet):
                        userChannels[subscription["type"]!.ToString()] = 0;
                        break;
                    case { } channel:
                        userChannels.TryRemove(channel, out _);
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

        spot.AccountChanged -= spotChanged;
        futures.AccountChanged -= futuresChanged;
        userUpdates.Writer.TryComplete();
        await pushing.ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
        await updating.ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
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
                // Every coin is given a maxLeverage of 50. On Hyperliquid the limit differs from
                // coin to coin.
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

    private string HyperliquidCoin(string symbol) => _futures ? _books[symbol].Base : _books[symbol].Base + "/USDC";

    /// <summary>Places an order of the action on the asset's book: resting, filled, or the reason it is not.</summary>
    public JsonNode HyperliquidPlace(int asset, JsonObject order, long? orderId = null)
    {
        lock (Sync)
        {
            if (_books.Values.ElementAtOrDefault(asset).Book is not { } book)
                return new JsonObject { ["error"] = "Invalid asset." };
            // A limit order names its time in force; one with no type is a market order; trigger orders are not served.
            var limit = order["t"]?["limit"];
            // Hyperliquid serves trigger orders, but this stub refuses any order whose type is not
            // a limit order.
            if (order["t"] is not null && limit is null)
                return new JsonObject { ["error"] = "Trigger orders are not served by the stand-in exchange." };
            var (status, reply) = PlaceOrder(book, new Dictionary<string, string>
            {
                ["side"] = order["b"]?.GetValue<bool>() == true ? "BUY" : "SELL", ["type"] = limit is null ? "MARKET" : "LIMIT",
                ["timeInForce"] = limit?["tif"]?.ToString() switch { "Ioc" => "IOC", "Alo" => "GTX", _ => limit is null ? "IOC" : "GTC" },
                ["quantity"] = order["s"]?.ToString() ?? "0", ["price"] = order["p"]?.ToString() ?? "0",
                ["newClientOrderId"] = order["c"]?.ToString() ?? Guid.NewGuid().ToString("N"), ["reduceOnly"] = order["r"]?.GetValue<bool>() == true ? "true" : "false",
            }, orderId);
            if (status != 200)
                return new JsonObject { ["error"] = reply["msg"]?.ToString() };
            var placed = Find(reply["orderId"]!.ToString(), null)!;
            var ids = new JsonObject { ["oid"] = placed.Id, ["cloid"] = placed.ClientId };
            if (placed.Status is "NEW" or "PARTIALLY_FILLED")
                return new JsonObject { ["resting"] = ids };
            ids["totalSz"] = D(placed.Filled);
            ids["avgPx"] = D(placed.Filled == 0 ? 0 : placed.QuoteFilled / placed.Filled);
            return placed.Filled > 0 ? new JsonObject { ["filled"] = ids } : new JsonObject { ["error"] = "Order could not immediately match against any resting orders." };
        }
    }

    public JsonNode HyperliquidCancel(long orderId)
    {
        lock (Sync)
            return Find(orderId.ToString(CultureInfo.InvariantCulture), null) is { } order && Cancel(order)
                ? "success"
                : new JsonObject { ["error"] = "Order was never placed, already canceled, or filled." };
    }

    /// <summary>The order keeps its id and client id, at its new price and size.</summary>
    public JsonNode HyperliquidModify(long orderId, int asset, JsonObject order)
    {
        lock (Sync)
        {
            if (Find(orderId.ToString(CultureInfo.InvariantCulture), null) is not { } old || !Cancel(old))
                return new JsonObject { ["error"] = "Cannot modify canceled or filled order." };
            var moved = (JsonObject)order.DeepClone();
            moved["c"] = old.ClientId;
            return HyperliquidPlace(asset, moved, old.Id);
        }
    }

    public bool HyperliquidLeverage(int asset, int leverage)
    {
        lock (Sync)
        {
            if (_books.Values.ElementAtOrDefault(asset).Book is not { } book || leverage <= 0)
                return false;
            _positions[book.Symbol] = _positions.GetValueOrDefault(book.Symbol) with { Leverage = leverage };
            return true;
        }
    }

    /// <summary>The perpetual account (none held unless own): margin summary, withdrawable and open positions.</summary>
    public JsonObject HyperliquidClearinghouse(bool own)
    {
        lock (Sync)
        {
            var positions = own ? _positions.Where(p => p.Value.Amount != 0).ToList() : [];
            var used = positions.Sum(p => Math.Abs(p.Value.Amount) * p.Value.Entry / (p.Value.Leverage == 0 ? 20 : p.Value.Leverage));
            var value = own ? _balances["USDT"] + positions.Sum(p => Unrealized(p.Key)) : 0m;
            JsonObject Summary() => new()
            {
                ["accountValue"] = D(value), ["totalNtlPos"] = D(positions.Sum(p => Math.Abs(p.Value.Amount) * _books[p.Key].Book.LastPrice)),
                ["totalRawUsd"] = D(value), ["totalMarginUsed"] = D(used),
            };
            return new JsonObject
            {
                ["marginSummary"] = Summary(), ["crossMarginSummary"] = Summary(), ["withdrawable"] = D(Math.Max(0, value - used)), ["time"] = Clock.Now,
                ["assetPositions"] = new JsonArray(positions.Select(p => (JsonNode)new JsonObject
                {
                    ["type"] = "oneWay",
                    ["position"] = new JsonObject
                    {
                        ["coin"] = HyperliquidCoin(p.Key), ["szi"] = D(p.Value.Amount), ["entryPx"] = D(p.Value.Entry), ["unrealizedPnl"] = D(Unrealized(p.Key)),
                        ["positionValue"] = D(Math.Abs(p.Value.Amount) * _books[p.Key].Book.LastPrice),
                        ["leverage"] = new JsonObject { ["type"] = "cross", ["value"] = p.Value.Leverage == 0 ? 20 : p.Value.Leverage },
                    },
                }).ToArray()),
            };
        }
    }

    /// <summary>The spot balances (none unless own), USDT named USDC, each token by its index in spotMeta.</summary>
    public JsonObject HyperliquidSpotState(bool own)
    {
        lock (Sync)
        {
            var bases = _books.Values.Select(b => b.Base).ToList();
            return new JsonObject
            {
                ["balances"] = new JsonArray((own ? _balances.ToList() : []).Select(b => (JsonNode)new JsonObject
                {
                    ["coin"] = b.Key == "USDT" ? "USDC" : b.Key, ["token"] = bases.IndexOf(b.Key) + 1, ["total"] = D(b.Value), ["hold"] = D(Locked(b.Key)), ["entryNtl"] = "0",
                }).ToArray()),
            };
        }
    }

    public List<JsonNode> HyperliquidOpenOrders()
    {
        lock (Sync)
            return _orders.Values.Where(o => o.Status is "NEW" or "PARTIALLY_FILLED").Select(o => (JsonNode)HyperliquidOrder(o)).ToList();
    }

    public List<JsonNode> HyperliquidFills()
    {
        lock (Sync)
            return _accountFills.Select(f => (JsonNode)HyperliquidFill(f.Id, f.Order, f.Fill, f.Time)).Reverse().ToList();
    }

    /// <summary>Each perpetual's middle price (its last trade's when a side is empty).</summary>
    public JsonObject HyperliquidMids()
    {
        lock (Sync)
            return new JsonObject(_books.Values.Select(b => KeyValuePair.Create(b.Base,
                (JsonNode?)D(b.Book is { BestBid: { } bid, BestAsk: { } ask } ? (bid + ask) / 2 : b.Book.LastPrice))));
    }

    private JsonObject HyperliquidOrder(Order o) => new()
    {
        ["coin"] = HyperliquidCoin(o.Symbol), ["side"] = o.Buy ? "B" : "A", ["limitPx"] = D(o.Price), ["sz"] = D(o.Remaining), ["oid"] = o.Id, ["timestamp"] = o.Time,
        ["origSz"] = D(o.Quantity), ["cloid"] = o.ClientId, ["triggerPx"] = "0", ["orderType"] = o.Type == "MARKET" ? "Market" : "Limit", ["reduceOnly"] = o.ReduceOnly,
        ["tif"] = o.TimeInForce switch { "IOC" => "Ioc", "GTX" => "Alo", _ => "Gtc" },
    };

    /// <summary>
    /// Fills always show a fee and closedPnl of "0". Hyperliquid reports the fee charged and the
    /// profit a closing fill realised.
    /// </summary>
    private JsonObject HyperliquidFill(long id, Order order, Fill fill, long time) => new()
    {
        ["coin"] = HyperliquidCoin(order.Symbol), ["px"] = D(fill.Price), ["sz"] = D(fill.Quantity), ["side"] = order.Buy ? "B" : "A", ["time"] = time,
        ["oid"] = order.Id, ["cloid"] = order.ClientId, ["crossed"] = fill.Taker == order, ["fee"] = "0", ["feeToken"] = "USDC", ["tid"] = id, ["closedPnl"] = "0",
    };

    /// <summary>What the user channels subscribed to hear of an order's change (and of its fill, with the account after it).</summary>
    public List<JsonNode> HyperliquidUserUpdates(Order order, Fill? fill, string user, ICollection<string> channels)
    {
        var updates = new List<JsonNode>();
        lock (Sync)
        {
            if (channels.Contains("orderUpdates"))
                updates.Add(new JsonObject
                {
                    ["channel"] = "orderUpdates",
                    ["data"] = new JsonArray(new JsonObject
                    {
                        ["order"] = HyperliquidOrder(order), ["statusTimestamp"] = Clock.Now,
                        ["status"] = order.Status switch { "NEW" or "PARTIALLY_FILLED" => "open", "FILLED" => "filled", _ => "canceled" },
                    }),
                });
            if (fill is null)
                return updates;
            if (channels.Contains("userFills") && _accountFills.LastOrDefault(f => f.Fill == fill && f.Order == order) is { Order: not null } booked)
                updates.Add(new JsonObject
                {
                    ["channel"] = "userFills",
                    ["data"] = new JsonObject { ["isSnapshot"] = false, ["user"] = user, ["fills"] = new JsonArray(HyperliquidFill(booked.Id, order, fill, booked.Time)) },
                });
            if (_futures && channels.Contains("clearinghouseState"))
                updates.Add(new JsonObject { ["channel"] = "clearinghouseState", ["data"] = new JsonObject { ["dex"] = "", ["user"] = user, ["clearinghouseState"] = HyperliquidClearinghouse(true) } });
            if (!_futures && channels.Contains("spotState"))
                updates.Add(new JsonObject { ["channel"] = "spotState", ["data"] = new JsonObject { ["user"] = user, ["spotState"] = HyperliquidSpotState(true) } });
        }

        return updates;
    }

    /// <summary>The trades after the given id (the last 20 on the first call).</summary>
    public JsonArray? HyperliquidTrades(string coin, long after)
    {
        if (HyperliquidEntry(coin) is not { } entry)
            return null;
        lock (Sync)
            return new JsonArray(entry.Book.Trades.Where(t => t.Id > after).TakeLast(after == 0 ? 20 : 1000).Select(t => (JsonNode)new JsonObject
            {
                // The hash is the trade id written in hex, and both users are the zero address.
                // Hyperliquid's trades carry a transaction hash and the two counterparties'
                // addresses.
                ["coin"] = coin, ["side"] = t.BuyerIsMaker ? "A" : "B", ["px"] = D(t.Price), ["sz"] = D(t.Quantity), ["time"] = t.Time, ["tid"] = t.Id,
                ["hash"] = "0x" + t.Id.ToString("x64", CultureInfo.InvariantCulture), ["users"] = new JsonArray("0x0000000000000000000000000000000000000000", "0x0000000000000000000000000000000000000000"),
            }).ToArray());
    }
}
