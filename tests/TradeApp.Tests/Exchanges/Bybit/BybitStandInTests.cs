using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.Exchanges.Bybit;

/// <summary>
/// The Bybit connector as the program joins it, pointed by TRADEAPP_BYBIT_ENDPOINT at the stand-in
/// exchange's Bybit dialect: its symbols and moving book, a key check, and orders through the account.
/// </summary>
public sealed class BybitStandInTests
{
    [AvaloniaFact]
    public async Task SymbolsAndBookLoad_KeyConnects_LimitOrderRestsAndIsCancelled_MarketOrderFillsIntoAPosition()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Bybit];
        exchange.IsConnectSpot = exchange.IsConnectFutures = exchange.MarketDataProvider.IsUserEnabled = true;
        var wrong = exchange.AddUserConnection(new BybitUserConnectionSettings(Guid.NewGuid(), "wrong", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, "wrong-secret")));
        Assert.False(await wrong.ConnectAsync());

        var connection = exchange.AddUserConnection(new BybitUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        // Spot connects after futures, on the private socket futures opened.
        await ExchangeTestKit.WaitForAsync(() => connection.Status == ExchangeStatus.Connected, "spot not connected");
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        Assert.Contains(exchange.SymbolStorage.GetSymbols(SymbolType.Spot), s => s.Name == "ETHUSDT");
        await ExchangeTestKit.BookMovesAndOrdersTradeAsync(exchange, connection, connection.GetUserConnection(SymbolType.Future)!, symbol);
    }
}
