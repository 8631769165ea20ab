using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.Tests.Windows;

namespace TradeApp.Tests.Core;

/// <summary>Where the terminal keeps its data, and the knowledge base links it opens.</summary>
public sealed class DataFolderAndLinksTests
{
    /// <summary>A user whose data folder (~/.local/share) does not exist yet gets it made, rather
    /// than a profile in whatever folder the terminal was started from.</summary>
    [Fact]
    public void TheDataFolderIsUnderTheUsersDataFolderEvenBeforeThatExists()
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var missing = Path.Combine(Path.GetTempPath(), "tradeapp-" + Guid.NewGuid().ToString("N"), "share");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", missing);
        try
        {
            Assert.Equal(Path.Combine(missing, Program.DefaultAppName), Program.GetLocalAppDataFolder());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(Path.GetDirectoryName(missing)!, true);
        }
    }

    /// <summary>The callers append their page to the knowledge base's address: after the sign-in
    /// (whose reply names no address of its own) it ends with a "/".</summary>
    [AvaloniaFact]
    public async Task AnExchangesKnowledgeBasePageIsAPageUnderTheKnowledgeBase()
    {
        await HeadlessSetup.SignInAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        var previous = exchange.BaseKnowledgeBaseURL;
        exchange.BaseKnowledgeBaseURL = "binance-errors";
        try
        {
            Assert.EndsWith("/docs/terminal/binance-errors", DefaultRestException.GetFullKnowledgeBaseLink(ExchangeType.Binance, ""));
        }
        finally
        {
            exchange.BaseKnowledgeBaseURL = previous;
        }
    }
}
