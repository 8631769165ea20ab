using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Braroro;
using Microsoft.AspNetCore.Builder;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Stubs.Exchange;
using TradeApp.TradingSystem.Exchanges.Binance;

namespace TradeApp.Tests.Servers;

/// <summary>
/// The stand-in exchange's futures book, read as the Binance connector reads it: the depth
/// snapshot and account into its REST models (SpanJson), the depth stream checked with the
/// connector's own sequence rules (BinanceFuturesOrderBookUpdate), orders signed with its
/// signature service.
/// </summary>
public sealed class ExchangeStandInTests : IAsyncLifetime
{
    private const string ApiKey = "test-key";
    private const string SecretKey = "test-secret";
    private WebApplication _server = null!;
    private HttpClient _http = null!;

    public async ValueTask InitializeAsync()
    {
        // Port 0 lets the system pick a free port, so the real address is known only after
        // StartAsync.
        _server = ExchangeApp.Build(new ExchangeOptions { Url = "http://127.0.0.1:0", ApiKey = ApiKey, SecretKey = SecretKey, Seed = 7 });
        await _server.StartAsync(TestContext.Current.CancellationToken);
        // Urls holds the bound port only once the server has started, so the client is built after
        // StartAsync.
        _http = new HttpClient { BaseAddress = new Uri(_server.Urls.First()) };
        _http.DefaultRequestHeaders.Add("X-MBX-APIKEY", ApiKey);
    }

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// Raw value 12345 with Decimals 2 gives 123.45.
    /// </summary>
    private static decimal Value(RawDecimal raw) => raw.Value / (decimal)Math.Pow(10, raw.Decimals);

    private async Task<T> GetAsync<T>(string uri) =>
        SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(await _http.GetByteArrayAsync(uri, TestContext.Current.CancellationToken));

    private Task<HttpResponseMessage> SendSignedAsync(HttpMethod method, string path, string query, string secret = SecretKey)
    {
        // The timestamp goes in before signing, so the signature covers it. The signature itself
        // is appended last and is not part of the signed string. With an empty query the signed
        // string starts with "&timestamp=", exactly as it is sent.
        query += "&timestamp=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        return _http.SendAsync(new HttpRequestMessage(method, $"{path}?{query}&signature={new BinanceSignatureService(secret).Sign(query)}"),
            TestContext.Current.CancellationToken);
    }

    [Fact]
    public async Task DepthStream_ContinuesTheSnapshotUnderTheConnectorsSequenceRules()
    {
        var token = TestContext.Current.CancellationToken;
        using var socket = new ClientWebSocket();
        // The stream is on the same host and port as REST; only the scheme and path change.
        await socket.ConnectAsync(new UriBuilder(_http.BaseAddress!) { Scheme = "ws", Path = "/public/stream" }.Uri, token);
        await socket.SendAsync("""{"method":"SUBSCRIBE","params":["btcusdt@depth@0ms"],"id":4}"""u8.ToArray(), WebSocketMessageType.Text, true, token);
        // Each message is read with one ReceiveAsync, so a message has to arrive whole and fit in
        // these 256 KB.
        var buffer = new byte[256 * 1024];
        async Task<JsonElement> ReceiveAsync()
        {
            var received = await socket.ReceiveAsync(buffer, token);
            return JsonDocument.Parse(buffer.AsMemory(0, received.Count)).RootElement;
        }

        // The first reply acknowledges the subscription with its id 4. Depth events follow it.
        Assert.Equal(4, (await ReceiveAsync()).GetProperty("id").GetInt32());
        // As the connector does: subscribe first, then take the snapshot.
        var snapshot = await GetAsync<BinanceFuturesOrderBook>("/fapi/v1/depth?symbol=BTCUSDT&limit=1000");
        Assert.True(Value(snapshot.Bids[0].Price) < Value(snapshot.Asks[0].Price));
        // Bids come best first, in descending price order.
        Assert.Equal(snapshot.Bids.Select(x => Value(x.Price)).OrderDescending(), snapshot.Bids.Select(x => Value(x.Price)));

        BinanceFuturesOrderBookUpdate? previous = null;
        // Reading goes on until the stream is 20 update IDs past the snapshot, so several
        // increments after the first are checked.
        while (previous is null || previous.LastUpdateId < snapshot.LastUpdateId + 20)
        {
            var data = (await ReceiveAsync()).GetProperty("data");
            var update = new BinanceFuturesOrderBookUpdate
            {
                FirstUpdateId = data.GetProperty("U").GetInt64(), LastUpdateId = data.GetProperty("u").GetInt64(), LastInStreamUpdateId = data.GetProperty("pu").GetInt64(),
            };
            // Events older than the snapshot may be dropped only before the first event is
            // accepted. After that, each event is checked against the previous event's last ID.
            if (previous is null && update.ShouldBeDropped(snapshot.LastUpdateId))
                continue;
            Assert.True(previous is null ? update.IsFirstProcessedIncrementUpdateValid(snapshot.LastUpdateId) : update.IsIncrementUpdateValid(previous.LastUpdateId));
            previous = update;
        }
    }

    [Fact]
    public async Task SignedOrders_RestInTheBookAndMatchIntoThePosition()
    {
        var book = await GetAsync<BinanceFuturesOrderBook>("/fapi/v1/depth?symbol=BTCUSDT");
        // The price is 1000 below the lowest bid in the default depth, so the order cannot match
        // and opens its own level.
        var farBid = (Value(book.Bids[^1].Price) - 1000m).ToString(CultureInfo.InvariantCulture);

        // A bid far below the book rests at its own level; cancelled, the level is gone.
        using var placed = await SendSignedAsync(HttpMethod.Post, "/fapi/v1/order", $"symbol=BTCUSDT&side=BUY&type=LIMIT&timeInForce=GTC&quantity=0.5&price={farBid}");
        var orderId = JsonDocument.Parse(await placed.Content.ReadAsStringAsync(TestContext.Current.CancellationToken)).RootElement.GetProperty("orderId").GetInt64();
        // Limit 1000 returns levels deeper than the default depth, which is where the far bid
        // sits.
        book = await GetAsync<BinanceFuturesOrderBook>("/fapi/v1/depth?symbol=BTCUSDT&limit=1000");
        // A quantity of exactly 0.5 means the level holds only this order.
        Assert.Contains(book.Bids, x => Value(x.Price) == decimal.Parse(farBid, CultureInfo.InvariantCulture) && Value(x.Quantity) == 0.5m);
        using var cancelled = await SendSignedAsync(HttpMethod.Delete, "/fapi/v1/order", $"symbol=BTCUSDT&orderId={orderId}");
        book = await GetAsync<BinanceFuturesOrderBook>("/fapi/v1/depth?symbol=BTCUSDT&limit=1000");
        Assert.DoesNotContain(book.Bids, x => Value(x.Price) == decimal.Parse(farBid, CultureInfo.InvariantCulture));

        // A sell far below the bids takes them at once: a short at their prices.
        using var sold = await SendSignedAsync(HttpMethod.Post, "/fapi/v1/order", $"symbol=BTCUSDT&side=SELL&type=LIMIT&timeInForce=IOC&quantity=0.2&price={farBid}");
        // FILLED means all 0.2 matched at once, with nothing left for IOC to cancel.
        Assert.Equal("FILLED", JsonDocument.Parse(await sold.Content.ReadAsStringAsync(TestContext.Current.CancellationToken)).RootElement.GetProperty("status").GetString());
        using var accountReply = await SendSignedAsync(HttpMethod.Get, "/fapi/v2/account", string.Empty);
        var account = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BinanceFuturesAccount>(await accountReply.Content.ReadAsByteArrayAsync(TestContext.Current.CancellationToken));
        var position = account.Positions.Single(x => x.Symbol == "BTCUSDT");
        // A negative quantity is a short.
        Assert.Equal(-0.2m, position.Quantity);
        Assert.True(position.EntryPrice > decimal.Parse(farBid, CultureInfo.InvariantCulture));

        // Signed with another secret, a call is refused.
        using var refused = await SendSignedAsync(HttpMethod.Get, "/fapi/v2/account", string.Empty, "other-secret");
        // A bad signature is answered with 400, not 401.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }
}
