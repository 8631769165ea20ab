// Stand-in for Aster's market data (its Binance-shaped /fapi/v3 and /api/v3 REST and the /stream and
// /ws/<stream> sockets), served on its own port (--aster-url) by the stand-in exchange's futures market
// (ExchangeApp.cs): time, exchange info, depth, klines, aggregated trades and the depth and trade
// streams. Aster's futures and spot socket hosts differ only by name, and one setting points both at
// this one port, so both markets are answered from the futures books. Its signed calls (EIP-712 agent
// signatures) are not served.
namespace TradeApp.Stubs.Exchange;

internal static class Aster
{
    public static void Map(WebApplication app, string url, Market futures)
    {
        var port = new Uri(url).Port;
        app.MapWhen(c => c.Connection.LocalPort == port, branch => branch.Run(async context =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            context.Request.Path = path.Replace("/fapi/v3/", "/fapi/v1/").Replace("/api/v3/", "/fapi/v1/");
            if (context.WebSockets.IsWebSocketRequest)
            {
                await futures.SocketAsync(context).ConfigureAwait(false);
                return;
            }

            var (status, reply) = futures.Rest(context.Request);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(reply.ToJsonString()).ConfigureAwait(false);
        }));
    }
}
