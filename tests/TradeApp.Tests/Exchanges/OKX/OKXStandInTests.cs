using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.Tests.Exchanges.Binance;

namespace TradeApp.Tests.Exchanges.OKX;

/// <summary>
/// The OKX connector as the program joins it, pointed by TRADEAPP_OKX_ENDPOINT at the stand-in
/// exchange's OKX dialect: its symbols and moving book, a key check with the passphrase, and orders
/// through its one (unified) account connection.
/// </summary>
public sealed class OKXStandInTests
{
    [AvaloniaFact]
    public async Task SymbolsAndBookLoad_KeyConnects_LimitOrderRestsAndIsCancelled_MarketOrderFillsIntoAPosition()
    {
        var (exchange, connection) = await ExchangeTestKit.ConnectStandInAsync(ExchangeType.OKX, (name, credential) => new OKXUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, credential),
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey, "wrong-passphrase"), new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey, StandInExchange.Passphrase));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTC-USDT-SWAP");
        Assert.Contains(exchange.SymbolStorage.GetSymbols(SymbolType.Spot), s => s.Name == "ETH-USDT");
        await ExchangeTestKit.BookMovesAndOrdersTradeAsync(exchange, connection, connection.GetUserConnection(SymbolType.Unified)!, symbol);
    }

    [AvaloniaFact]
    public Task PositionStop_RestsIsListedFiresAndIsCancelled() => ExchangeTestKit.PositionStopRestsIsListedFiresAndIsCancelledAsync(ExchangeType.OKX,
        name => new OKXUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey, StandInExchange.Passphrase)),
        "BTC-USDT-SWAP", SymbolType.Unified);
}
