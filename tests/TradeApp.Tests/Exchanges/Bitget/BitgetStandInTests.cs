using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Tests.Exchanges.Binance;

namespace TradeApp.Tests.Exchanges.Bitget;

/// <summary>
/// The Bitget connector as the program joins it, pointed by TRADEAPP_Bitget_ENDPOINT at the stand-in
/// exchange's Bitget dialect: its symbols and moving book, a key check with the passphrase (a wrong one refused), and orders
/// through its futures account connection.
/// </summary>
public sealed class BitgetStandInTests
{
    [AvaloniaFact]
    public async Task SymbolsAndBookLoad_KeyConnects_LimitOrderRestsAndIsCancelled_MarketOrderFillsIntoAPosition()
    {
        var (exchange, connection) = await ExchangeTestKit.ConnectStandInAsync(ExchangeType.Bitget, (name, credential) => new BitgetUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, credential),
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey, "wrong-passphrase"), new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey, StandInExchange.Passphrase));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        Assert.Contains(exchange.SymbolStorage.GetSymbols(SymbolType.Spot), s => s.Name == "ETHUSDT");
        await ExchangeTestKit.BookMovesAndOrdersTradeAsync(exchange, connection, connection.GetUserConnection(SymbolType.Future)!, symbol);
    }

    [AvaloniaFact]
    public Task PositionStop_RestsIsListedFiresAndIsCancelled() => ExchangeTestKit.PositionStopRestsIsListedFiresAndIsCancelledAsync(ExchangeType.Bitget,
        name => new BitgetUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey, StandInExchange.Passphrase)));

    [AvaloniaFact]
    public async Task ASymbolAboutToList_IsNotListedByItsListingSubscriptionsReply()
    {
        var exchange = await ExchangeTestKit.StandInAsync(ExchangeType.Bitget);
        Assert.True(await exchange.ConnectMarketDataAsync(null!));
        // Not yet on the exchange (the stand-in has no book for it): added while connected, its listing socket waits for a first trade.
        var symbol = new Symbol("SOONUSDT", ExchangeType.Bitget, SymbolType.Spot) { TickSize = 0.01m, StepSize = 0.01m, BaseAsset = "SOON", QuoteAsset = "USDT" };
        symbol.Initialize(exchange.MarketDataProvider[SymbolType.Spot]);
        exchange.SymbolStorage.AddRange([symbol], SymbolType.Spot, SymbolsStorageInsertMode.Modify);

        await Task.Delay(1500);

        Assert.Equal(TradeStatus.PreTrading, symbol.Status);
        await exchange.DisconnectMarketDataAsync();
    }
}
