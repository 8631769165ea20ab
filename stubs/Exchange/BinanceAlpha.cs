// Stand-in for Binance Alpha's market data (the web's /bapi/defi routes and the /w3w/wsa/stream
// socket, in Binance's stream grammar), served on its own port (--binancealpha-url) over the stand-in
// exchange's spot books (ExchangeApp.cs): the token list (each book's base asset under an alpha id,
// ALPHA_1, ALPHA_2, ...), exchange info, full depth, aggregated trades, klines (Alpha's rows of
// strings), the ticker, each in Alpha's {"code","data"} envelope; the socket's SUBSCRIBE with the
// <symbol>@fulldepth@100ms, @aggTrade, @ticker and @bookTicker streams. Market data only: Alpha has no trading.
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal static class BinanceAlpha
{
    public static void Map(WebApplication app, string url, Market spot)
    {
        var port = new Uri(url).Port;
        app.MapWhen(c => c.Connection.LocalPort == port, branch => branch.Run(async context =>
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                await spot.SocketAsync(context).ConfigureAwait(false);
                return;
            }

            var route = (context.Request.Path.Value ?? string.Empty).Replace("/bapi/defi/v1/public/", "/", StringComparison.Ordinal);
            (int Status, JsonNode? Data) reply = route switch
            {
                "/wallet-direct/buw/wallet/cex/alpha/all/token/list" => (200, spot.AlphaTokens()),
                "/alpha-trade/get-exchange-info" => (200, spot.AlphaExchangeInfo()),
                "/alpha-trade/fullDepth" => Spot("/api/v3/depth"),
                "/alpha-trade/agg-trades" => Spot("/api/v3/aggTrades"),
                // Alpha sends every field of a kline row as a string.
                "/alpha-trade/klines" when Spot("/api/v3/klines") is (200, JsonArray rows) =>
                    (200, new JsonArray(rows.Select(r => (JsonNode)new JsonArray(r!.AsArray().Select(x => (JsonNode)x!.ToString()).ToArray())).ToArray())),
                "/alpha-trade/klines" => (400, null),
                "/alpha-trade/ticker" => spot.AlphaTicker(context.Request.Query["symbol"].ToString()) is { } ticker ? (200, ticker) : (400, null),
                _ => (404, null),
            };
            var (status, data) = reply;
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(new JsonObject
            {
                ["code"] = status == 200 ? "000000" : status.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["message"] = status == 200 ? null : "Invalid symbol.", ["data"] = data, ["success"] = status == 200,
            }.ToJsonString()).ConfigureAwait(false);

            (int, JsonNode?) Spot(string path)
            {
                context.Request.Path = path;
                var (code, reply) = spot.Rest(context.Request);
                return (code, code == 200 ? reply : null);
            }
        }));
    }
}

internal sealed partial class Market
{
    private string[] AlphaSymbols() => _books.Keys.Order(StringComparer.Ordinal).ToArray();

    public JsonNode AlphaTokens()
    {
        lock (Sync)
            return new JsonArray(AlphaSymbols().Select((s, i) => (JsonNode)new JsonObject
            {
                ["alphaId"] = $"ALPHA_{i + 1}", ["symbol"] = _books[s].Base, ["name"] = _books[s].Base, ["chainId"] = "56",
            }).ToArray());
    }

    public JsonNode AlphaExchangeInfo()
    {
        lock (Sync)
            return new JsonObject
            {
                ["symbols"] = new JsonArray(AlphaSymbols().Select((s, i) => (JsonNode)new JsonObject
                {
                    ["symbol"] = s, ["status"] = "TRADING", ["baseAsset"] = $"ALPHA_{i + 1}", ["quoteAsset"] = "USDT",
                    ["pricePrecision"] = -(int)Math.Log10((double)_books[s].Book.Tick), ["quantityPrecision"] = -(int)Math.Log10((double)_books[s].Book.Step),
                    ["filters"] = new JsonArray(
                        new JsonObject { ["filterType"] = "PRICE_FILTER", ["minPrice"] = D(_books[s].Book.Tick), ["maxPrice"] = "1000000", ["tickSize"] = D(_books[s].Book.Tick) },
                        new JsonObject { ["filterType"] = "LOT_SIZE", ["minQty"] = D(_books[s].Book.Step), ["maxQty"] = "100000", ["stepSize"] = D(_books[s].Book.Step) }),
                }).ToArray()),
            };
    }

    public JsonNode? AlphaTicker(string symbol)
    {
        lock (Sync)
        {
            if (!_books.TryGetValue(symbol, out var entry))
                return null;
            var book = entry.Book;
            return new JsonObject { ["s"] = book.Symbol, ["lastPrice"] = D(book.LastPrice), ["lastId"] = book.Trades.Count > 0 ? book.Trades[^1].Id : 0 };
        }
    }
}
