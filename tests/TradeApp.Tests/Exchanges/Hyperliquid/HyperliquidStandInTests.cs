using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;

namespace TradeApp.Tests.Exchanges.Hyperliquid;

/// <summary>
/// The Hyperliquid connector as the program joins it, pointed by TRADEAPP_HYPERLIQUID_ENDPOINT at the
/// stand-in exchange's Hyperliquid dialect: its symbols and moving book, and an API-key connection
/// refused by the exchange's referral check (the stand-in lists no referred wallet).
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
}
