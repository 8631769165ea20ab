using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using Nethereum.Signer.EIP712;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.Tests.Exchanges.Binance;

namespace TradeApp.Tests.Exchanges.Hyperliquid;

/// <summary>
/// The Hyperliquid connector as the program joins it, pointed by TRADEAPP_HYPERLIQUID_ENDPOINT at the
/// stand-in exchange's Hyperliquid dialect: its symbols and moving book, and an API-key connection
/// refused by the exchange's referral check (the stand-in lists no referred wallet); the wallet
/// connection's builder-fee approval of the code's placeholder builder refused, and a connection
/// behind it (an agent the stand-in's wallet approved) trading.
/// </summary>
public sealed class HyperliquidStandInTests
{
    [AvaloniaFact]
    public async Task SymbolsAndBookLoad_AndAWalletNotReferredIsRefused()
    {
        var exchange = await ExchangeTestKit.StandInAsync(ExchangeType.Hyperliquid);
        var connection = exchange.AddUserConnection(new HyperliquidUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true,
            new ExchangeCredential("0x00000000000000000000000000000000000000a1", new string('c', 64), string.Empty, "0x00000000000000000000000000000000000000b2"))
        { ConnectionType = UserConnectionType.ApiKey });

        Assert.False(await connection.ConnectAsync());
        Assert.Equal(UserReferralStatus.NotReferral, connection.Settings.IsReferralUser);

        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTC");
        Assert.Contains(exchange.SymbolStorage.GetSymbols(SymbolType.Spot), s => s.Name == "ETH/USDC");
        await ExchangeTestKit.BookMovesAsync(exchange, symbol);
        // Disconnected again, so the connector tests' symbols (ExchangeTestKit.AddSymbol) are not taken for listings.
        await exchange.MarketDataProvider.DisconnectAsync();
    }

    [AvaloniaFact]
    public async Task PlaceholderBuilderFeeIsRefused_AnApprovedAgentConnects_AndItsOrdersRestMoveCancelAndFill()
    {
        var exchange = await ExchangeTestKit.StandInAsync(ExchangeType.Hyperliquid);
        var wallet = StandInExchange.HyperliquidWallet;
        var settings = new HyperliquidUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true, new ExchangeCredential(string.Empty, string.Empty))
        { ConnectionType = UserConnectionType.Wallet };
        // The wallet button's approvals: the wallet signs the agent's document; the builder fee's names the code's placeholder builder,
        // which no wallet signs and the exchange refuses, so no credential is written.
        var auth = exchange.GetWalletAuthService(settings.Network)!;
        var agentDocument = JsonNode.Parse(JsonNode.Parse(await auth.GetApprovePayloadAsync(wallet.GetPublicAddress()))![0]!.GetValue<string>())!;
        var walletSignature = new Eip712TypedDataSigner().SignTypedDataV4(agentDocument.ToJsonString(), wallet);
        Assert.False(await auth.ApproveAgentOnExchangeAsync(exchange, settings, walletSignature + "." + walletSignature));
        Assert.Empty(settings.Credential.APISecret);

        // Behind that approval: the wallet approves an agent of the test's own, which the connection is given as ApproveAgentOnExchangeAsync gives it.
        var agent = HyperliquidAgent.Create();
        agentDocument["message"]!["agentAddress"] = agent.Address;
        var signature = new Eip712TypedDataSigner().SignTypedDataV4(agentDocument.ToJsonString(), wallet);
        var nonce = agentDocument["message"]!["nonce"]!.GetValue<long>();
        var approval = new JsonObject
        {
            ["action"] = new JsonObject
            {
                ["agentAddress"] = agent.Address, ["agentName"] = agent.Name, ["hyperliquidChain"] = "Mainnet", ["nonce"] = nonce, ["signatureChainId"] = "0xa4b1", ["type"] = "approveAgent",
            },
            ["nonce"] = nonce, ["signature"] = new JsonObject { ["r"] = "0x" + signature[2..66], ["s"] = "0x" + signature[66..130], ["v"] = Convert.ToInt32(signature[130..], 16) },
        };
        using var http = new HttpClient();
        var reply = await http.PostAsync(Environment.GetEnvironmentVariable("TRADEAPP_HYPERLIQUID_ENDPOINT") + "/exchange", new StringContent(approval.ToJsonString()));
        Assert.Equal("ok", JsonNode.Parse(await reply.Content.ReadAsStringAsync())!["status"]!.ToString());
        settings.Credential.PublicWallet = wallet.GetPublicAddress();
        settings.Credential.APIKey = agent.Address;
        settings.Credential.APISecret = agent.PrivateKey;

        var connection = exchange.AddUserConnection(settings);
        Assert.True(await connection.ConnectAsync());
        await ExchangeTestKit.WaitForAsync(() => connection.Status == ExchangeStatus.Connected, "not connected");
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTC");
        await ExchangeTestKit.BookMovesAndOrdersTradeAsync(exchange, connection, connection.GetUserConnection(SymbolType.Future)!, symbol);
    }
}
