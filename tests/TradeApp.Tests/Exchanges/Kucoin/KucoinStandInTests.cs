using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.Exchanges.Kucoin;

/// <summary>
/// The KuCoin connector as the program joins it, pointed by TRADEAPP_KUCOIN_ENDPOINT at the stand-in
/// exchange's KuCoin dialect: its symbols and moving book (socket address from bullet-public), a key
/// check with the passphrase, and orders through the futures account (private socket from bullet-private).
/// </summary>
public sealed class KucoinStandInTests
{
    [AvaloniaFact]
    public async Task SymbolsAndBookLoad_KeyConnects_LimitOrderRestsAndIsCancelled_MarketOrderFillsIntoAPosition()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Kucoin];
        exchange.IsConnectSpot = exchange.IsConnectFutures = exchange.MarketDataProvider.IsUserEnabled = true;
        var wrong = exchange.AddUserConnection(new KucoinUserConnectionSettings(Guid.NewGuid(), "wrong", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey, "wrong-passphrase")));
        Assert.False(await wrong.ConnectAsync());

        var connection = exchange.AddUserConnection(new KucoinUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey, StandInExchange.Passphrase)));
        Assert.True(await connection.ConnectAsync());
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDTM");
        Assert.Contains(exchange.SymbolStorage.GetSymbols(SymbolType.Spot), s => s.Name == "ETH-USDT");
        await ExchangeTestKit.BookMovesAndOrdersTradeAsync(exchange, connection, connection.GetUserConnection(SymbolType.Future)!, symbol);
    }
}
