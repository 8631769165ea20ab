using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.ViewModels.Docking.Documents;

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
        var exchange = await ExchangeTestKit.StandInAsync(ExchangeType.Aster);
        var connection = exchange.AddUserConnection(new AsterUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true,
            new ExchangeCredential(string.Empty, string.Empty), UserConnectionType.Wallet));
        Assert.False(await ApproveAsync(exchange, connection.Settings, new EthECKey(new string('2', 64))));
        Assert.True(await ApproveAsync(exchange, connection.Settings, StandInExchange.AsterWallet));
        Assert.True(await connection.ConnectAsync());
        await ExchangeTestKit.WaitForAsync(() => connection.Status == ExchangeStatus.Connected, "spot not connected");
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        await ExchangeTestKit.BookMovesAndOrdersTradeAsync(exchange, connection, connection.GetUserConnection(SymbolType.Future)!, symbol);
    }

    /// <summary>The DOM's stop on a position (STOP_MARKET with closePosition on Aster's order call), each connection's agent approved by the wallet.</summary>
    [AvaloniaFact]
    public async Task PositionStop_RestsIsListedFiresAndIsCancelled()
    {
        var exchange = await ExchangeTestKit.StandInAsync(ExchangeType.Aster);
        var approved = new Dictionary<string, IUserConnectionSettings>();
        foreach (var name in new[] { "stop", "listing" })
        {
            approved[name] = new AsterUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, new ExchangeCredential(string.Empty, string.Empty), UserConnectionType.Wallet);
            Assert.True(await ApproveAsync(exchange, approved[name], StandInExchange.AsterWallet));
        }

        await ExchangeTestKit.PositionStopRestsIsListedFiresAndIsCancelledAsync(ExchangeType.Aster, name => approved[name]);
    }

    /// <summary>
    /// The DOM's stop key on a futures symbol with the default settings (no slippage): a stop market, which
    /// the stand-in takes (a stop limit is refused by the connection, so nothing reached it).
    /// </summary>
    [AvaloniaFact]
    public async Task DomStop_WithTheDefaultSettings_GoesOutAsAStopMarket()
    {
        var exchange = await ExchangeTestKit.StandInAsync(ExchangeType.Aster);
        var connection = exchange.AddUserConnection(new AsterUserConnectionSettings(Guid.NewGuid(), "dom", 0, default, false, true,
            new ExchangeCredential(string.Empty, string.Empty), UserConnectionType.Wallet));
        var dom = new DomViewModel { Title = "DOM" };
        Assert.True(await ApproveAsync(exchange, connection.Settings, StandInExchange.AsterWallet));
        Assert.True(await connection.ConnectAsync());
        await ExchangeTestKit.WaitForAsync(() => connection.Status == ExchangeStatus.Connected, "not connected");
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        var futures = connection.GetUserConnection(SymbolType.Future)!;
        long Held() => connection.Account.GetPosition(symbol)?.Quantity ?? 0;
        var before = Held();
        try
        {
            await ExchangeTestKit.BookMovesAsync(exchange, symbol);
            await ExchangeTestKit.WaitForAsync(() => symbol.LastTick is not null, "no trade");
            dom.UpdateSymbol(new SelectedSymbolArgs(connection, symbol));
            dom.SellByStop();
            await ExchangeTestKit.WaitForAsync(() => connection.Account.GetOrders().Any(o => o.Symbol == symbol && o.Type == OrderType.StopMarket && o.Status is OrderStatus.Open or OrderStatus.Filled),
                "the DOM's stop is not on the stand-in");
        }
        finally
        {
            dom.Dispose();
            // The account is left as it was found (the stand-in's account serves every test).
            await futures.CancelAllOrdersAsync(symbol, "test");
            await Task.Delay(500);
            if (Held() - before is var left and not 0)
            {
                await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, left > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.UtcNow)
                    { Quantity = symbol.GetRealQuantity(Math.Abs(left)) }, "test");
                await ExchangeTestKit.WaitForAsync(() => Held() == before, "the position was not closed");
            }
            await ExchangeTestKit.RemoveConnectionAsync(connection);
            await exchange.DisconnectMarketDataAsync();
        }
    }

    /// <summary>What the connect page has the user's wallet sign for the connection: the approval payload's typed data.</summary>
    private static async Task<bool> ApproveAsync(IExchange exchange, IUserConnectionSettings settings, EthECKey wallet)
    {
        var auth = exchange.GetWalletAuthService(settings.Network)!;
        return await auth.ApproveAgentOnExchangeAsync(exchange, settings, new Eip712TypedDataSigner().SignTypedDataV4(
            JsonNode.Parse(await auth.GetApprovePayloadAsync(wallet.GetPublicAddress()))![0]!.ToJsonString(), wallet));
    }
}
