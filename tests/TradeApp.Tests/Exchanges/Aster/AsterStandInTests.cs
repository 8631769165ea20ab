using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;

namespace TradeApp.Tests.Exchanges.Aster;

/// <summary>
/// The Aster connector as the program joins it, pointed by TRADEAPP_ASTER_ENDPOINT at the stand-in
/// exchange's Aster dialect: the wallet connection's agent approval (signed by the stand-in's wallet;
/// another wallet's refused), then its symbols, moving book and orders signed by the approved agent.
/// </summary>
public sealed class AsterStandInTests
{
    [AvaloniaFact]
    public async Task WalletApprovesTheAgent_WhichConnects_LimitOrderRestsAndIsCancelled_MarketOrderFillsIntoAPosition()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Aster];
        exchange.IsConnectSpot = exchange.IsConnectFutures = exchange.MarketDataProvider.IsUserEnabled = true;
        var connection = exchange.AddUserConnection(new AsterUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true,
            new ExchangeCredential(string.Empty, string.Empty), UserConnectionType.Wallet));
        var auth = exchange.GetWalletAuthService(connection.Settings.Network)!;
        // What the connect page has the user's wallet sign: the payload's typed data.
        async Task<bool> ApproveAsync(EthECKey wallet) => await auth.ApproveAgentOnExchangeAsync(exchange, connection.Settings, new Eip712TypedDataSigner().SignTypedDataV4(
            JsonNode.Parse(await auth.GetApprovePayloadAsync(wallet.GetPublicAddress()))![0]!.ToJsonString(), wallet));

        Assert.False(await ApproveAsync(new EthECKey(new string('2', 64))));
        Assert.True(await ApproveAsync(StandInExchange.AsterWallet));
        Assert.True(await connection.ConnectAsync());
        await ExchangeTestKit.WaitForAsync(() => connection.Status == ExchangeStatus.Connected, "spot not connected");
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        await ExchangeTestKit.BookMovesAndOrdersTradeAsync(exchange, connection, connection.GetUserConnection(SymbolType.Future)!, symbol);
    }
}
