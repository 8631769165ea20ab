using Avalonia.Headless.XUnit;
using Microsoft.Data.Sqlite;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.TradingSystem;
using Braroro.Enums;

namespace TradeApp.Tests.Exchanges.Binance;

/// <summary>
/// A Binance connection added with no proxy (as the connections page adds one) is written to the
/// exchanges database and read back on the next start.
/// </summary>
public sealed class BinanceConnectionStorageTests
{
    [AvaloniaFact]
    public void AConnectionWithNoProxyIsSavedAndLoadedBack()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("binance-db-").FullName, ExchangeDBContext.DBFileName);
        var id = Guid.NewGuid();
        using (var context = new ExchangeDBContext(path))
        {
            context.BinanceUserConnections.Add(new BinanceUserConnectionSettings(id, "Binance", 0, default, false, true, new ExchangeCredential("key", "secret")));
            context.SaveChanges();
        }

        using (var reopened = new ExchangeDBContext(path))
            Assert.Equal("key", reopened.BinanceUserConnections.Single(c => c.ID == id).Credential.APIKey);
        SqliteConnection.ClearAllPools();
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [AvaloniaFact]
    public void BinanceAlphaSpotOffFuturesOnIsSavedAndLoadedBack()
    {
        ExchangeTestKit.EnsureExchanges();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.BinanceAlpha];
        var (spot, futures) = (exchange.IsConnectSpot, exchange.IsConnectFutures);
        var path = Path.Combine(Directory.CreateTempSubdirectory("binance-db-").FullName, ExchangeDBContext.DBFileName);
        try
        {
            (exchange.IsConnectSpot, exchange.IsConnectFutures) = (false, true);
            using (var context = new ExchangeDBContext(path))
            {
                exchange.SaveToDB(context);
                context.SaveChanges();
            }

            (exchange.IsConnectSpot, exchange.IsConnectFutures) = (true, false);
            using (var reopened = new ExchangeDBContext(path))
                exchange.LoadFromDB(reopened);
            Assert.Equal((false, true), (exchange.IsConnectSpot, exchange.IsConnectFutures));
        }
        finally
        {
            (exchange.IsConnectSpot, exchange.IsConnectFutures) = (spot, futures);
            SqliteConnection.ClearAllPools();
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }
}
