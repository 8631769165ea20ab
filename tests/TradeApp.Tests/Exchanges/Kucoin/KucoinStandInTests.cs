using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Tests.Exchanges.Binance;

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
        var (exchange, connection) = await ExchangeTestKit.ConnectStandInAsync(ExchangeType.Kucoin, (name, credential) => new KucoinUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, credential),
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey, "wrong-passphrase"), new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey, StandInExchange.Passphrase));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDTM");
        Assert.Contains(exchange.SymbolStorage.GetSymbols(SymbolType.Spot), s => s.Name == "ETH-USDT");
        await ExchangeTestKit.BookMovesAndOrdersTradeAsync(exchange, connection, connection.GetUserConnection(SymbolType.Future)!, symbol);
    }

    /// <summary>The DOM's stop on a position (a reduce-only futures order with stop, of the position's size), told on the stop-order topic.</summary>
    [AvaloniaFact]
    public Task PositionStop_RestsIsListedFiresAndIsCancelled() => ExchangeTestKit.PositionStopRestsIsListedFiresAndIsCancelledAsync(ExchangeType.Kucoin,
        name => new KucoinUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey, StandInExchange.Passphrase)),
        "BTCUSDTM", stopQuantity: 10m);
}
