// Stand-in for Aster's servers (its Binance-shaped /fapi/v3 and /api/v3 REST and the /stream and
// /ws/<stream> sockets), served on its own port (--aster-url) by the stand-in exchange's markets
// (ExchangeApp.cs): time, exchange info, depth, klines, aggregated trades and the depth and trade
// streams. Aster's futures and spot socket hosts differ only by name, and one setting points both at
// this one port, so both markets' data are answered from the futures books. The wallet connection:
// POST /fapi/v3/approveAgent approves an agent when its EIP-712 ApproveAgent data recovers to the
// wallet the stand-in was started with (--aster-wallet); every signed call (user, signer, nonce,
// signature: EIP-712 over the query as its "msg") is served when its signature recovers to an agent
// that wallet approved: futures calls on the futures account, spot calls on the spot account, and the
// user streams at /ws/<listenKey>.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Nethereum.Signer.EIP712;

namespace TradeApp.Stubs.Exchange;

internal static class Aster
{
    public static void Map(WebApplication app, string url, Market spot, Market futures, string? wallet)
    {
        var agents = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        ExchangeApp.MapDialect(app, url, (context, path) =>
        {
            // A user stream is a listen key's: the market that issued the key serves it.
            var key = path.StartsWith("/ws/", StringComparison.Ordinal) ? path[4..] : string.Empty;
            var market = spot.HasListenKey(key) ? spot : futures;
            if (market.HasListenKey(key))
                context.Request.Path = "/private/ws/" + key;
            return market.SocketAsync(context);
        }, (context, path, _) =>
        {
            var query = context.Request.Query;
            var (status, reply) = (0, (JsonNode?)null);
            var signed = query.ContainsKey("signature");
            if (path == "/fapi/v3/approveAgent")
                (status, reply) = wallet is not null && string.Equals(Recover(ApproveAgent(query), query["signature"]!), wallet, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(query["user"], wallet, StringComparison.OrdinalIgnoreCase) && agents.TryAdd(query["agentAddress"].ToString(), 0)
                    ? (200, new JsonObject { ["code"] = 200, ["msg"] = "success" })
                    : (400, new JsonObject { ["code"] = -1022, ["msg"] = "Signature for this request is not valid." });
            else if (signed && !(string.Equals(query["user"], wallet, StringComparison.OrdinalIgnoreCase) && agents.ContainsKey(query["signer"].ToString())
                         && string.Equals(Recover(Message(context.Request.QueryString.Value!), query["signature"]!), query["signer"], StringComparison.OrdinalIgnoreCase)))
                (status, reply) = (401, new JsonObject { ["code"] = -1022, ["msg"] = "Signature for this request is not valid." });
            else
            {
                var onSpot = signed && !path.StartsWith("/fapi/", StringComparison.Ordinal);
                context.Request.Path = path.Replace("/fapi/v3/", "/fapi/v1/").Replace("/api/v3/", onSpot ? "/api/v3/" : "/fapi/v1/");
                (status, reply) = (onSpot ? spot : futures).Rest(context.Request, signed);
                // Aster answers a spot cancel-all as its futures one, with a code and a message.
                if (onSpot && status == 200 && path == "/api/v3/allOpenOrders")
                    reply = new JsonObject { ["code"] = 200, ["msg"] = "The operation of cancel all open order is done." };
            }

            return (status, reply!);
        });
    }

    /// <summary>The typed data a signed call's query (up to its signature) is signed as.</summary>
    private static string Message(string query)
    {
        var text = query.TrimStart('?');
        var at = text.LastIndexOf("&signature=", StringComparison.Ordinal);
        var msg = at >= 0 ? text[..at] : text.StartsWith("signature=", StringComparison.Ordinal) ? string.Empty : text;
        return TypedData("AsterSignTransaction", 1666, "Message", [("msg", "string", msg)]);
    }

    /// <summary>The ApproveAgent typed data the wallet signed, rebuilt from the approval's query.</summary>
    private static string ApproveAgent(IQueryCollection q)
    {
        JsonNode S(string key) => q[key].ToString();
        JsonNode B(string key) => bool.Parse(q[key].ToString());
        JsonNode N(string key) => long.Parse(q[key].ToString(), System.Globalization.CultureInfo.InvariantCulture);
        return TypedData("AsterSignTransaction", long.Parse(q["signatureChainId"].ToString(), System.Globalization.CultureInfo.InvariantCulture), "ApproveAgent",
        [
            ("AgentName", "string", S("agentName")), ("AgentAddress", "string", S("agentAddress")), ("IpWhitelist", "string", S("ipWhitelist")),
            ("Expired", "uint256", N("expired")), ("CanSpotTrade", "bool", B("canSpotTrade")), ("CanPerpTrade", "bool", B("canPerpTrade")),
            ("CanWithdraw", "bool", B("canWithdraw")), ("Builder", "string", S("builder")), ("MaxFeeRate", "string", S("maxFeeRate")),
            ("BuilderName", "string", S("builderName")), ("AsterChain", "string", S("asterChain")), ("User", "string", S("user")), ("Nonce", "uint256", N("nonce")),
        ]);
    }

    /// <summary>EIP-712 typed data of one struct in a domain with no verifying contract (Aster's AsterSignTransaction, version 1; Hyperliquid's too).</summary>
    internal static string TypedData(string domain, long chainId, string type, (string Name, string Type, JsonNode? Value)[] fields)
    {
        JsonArray Types(params (string Name, string Type)[] members) => new(members.Select(m => (JsonNode)new JsonObject { ["name"] = m.Name, ["type"] = m.Type }).ToArray());
        return new JsonObject
        {
            ["types"] = new JsonObject
            {
                ["EIP712Domain"] = Types(("name", "string"), ("version", "string"), ("chainId", "uint256"), ("verifyingContract", "address")),
                [type] = Types(fields.Select(f => (f.Name, f.Type)).ToArray()),
            },
            ["primaryType"] = type,
            ["domain"] = new JsonObject { ["name"] = domain, ["version"] = "1", ["chainId"] = chainId, ["verifyingContract"] = "0x0000000000000000000000000000000000000000" },
            ["message"] = new JsonObject(fields.Select(f => KeyValuePair.Create(f.Name, f.Value))),
        }.ToJsonString();
    }

    /// <summary>The address whose key made the typed data's signature (none for one that does not parse).</summary>
    internal static string? Recover(string typedData, string signature)
    {
        try
        {
            return new Eip712TypedDataSigner().RecoverFromSignatureV4(typedData, signature);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or InvalidOperationException or Nethereum.ABI.FunctionEncoding.AbiEncodingException)
        {
            return null;
        }
    }
}

internal sealed partial class Market
{
    /// <summary>Whether this market issued the listen key (Aster's user streams share the market streams' /ws/ path).</summary>
    public bool HasListenKey(string key)
    {
        lock (Sync)
            return _listenKeys.Contains(key);
    }
}
