using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Tests.Exchanges.Binance;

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
        var (exchange, connection) = await ExchangeTestKit.ConnectStandInAsync(ExchangeType.Bybit, (name, credential) => new BybitUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, credential),
            new ExchangeCredential(StandInExchange.ApiKey, "wrong-secret"), new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        Assert.Contains(exchange.SymbolStorage.GetSymbols(SymbolType.Spot), s => s.Name == "ETHUSDT");
        await ExchangeTestKit.BookMovesAndOrdersTradeAsync(exchange, connection, connection.GetUserConnection(SymbolType.Future)!, symbol);
    }

    [AvaloniaFact]
    public Task PositionStop_RestsIsListedFiresAndIsCancelled() => ExchangeTestKit.PositionStopRestsIsListedFiresAndIsCancelledAsync(ExchangeType.Bybit,
        name => new BybitUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
}
