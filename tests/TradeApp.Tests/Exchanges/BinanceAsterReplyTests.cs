using System.Text;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST;

namespace TradeApp.Tests.Exchanges;

/// <summary>
/// Replies of the Binance and Aster connectors, read the way their REST service and sockets read
/// them (SpanJson over UTF-8), into the exchange models and on into the program's models.
/// </summary>
public sealed class BinanceAsterReplyTests
{
    private static T Read<T>(string json) => SpanJson.JsonSerializer.Generic.Utf8.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void BinanceKlines_ReadInTheExchangeFieldOrder()
    {
        // /api/v3/klines rows: open time, open, high, low, close, volume, close time, quote volume,
        // trades, taker base volume, taker quote volume, ignore.
        var klines = Read<BinanceKlineData>("""
            [[1499040000000,"0.01634790","0.80000000","0.01575800","0.01577100","148976.11427815",1499644799999,"2434.19055334",308,"1756.87402397","28.46694368","0"],
             [1499644800000,"0.01577100","0.01600000","0.01500000","0.01590000","1000.5",1499731199999,"15.9",12,"500","7.9","0"]]
            """);

        Assert.Equal(2, klines.KlineData.Count);
        var first = klines.KlineData[0];
        Assert.Equal(1499040000000L, first.OpenTime);
        Assert.Equal(0.01634790m, first.Open);
        Assert.Equal(0.8m, first.High);
        Assert.Equal(0.015758m, first.Low);
        Assert.Equal(0.015771m, first.Close);
        Assert.Equal(1499644799999L, first.CloseTime);
        Assert.Equal(308, first.NumberOfTrades);
        Assert.Equal(148976.11427815m, first.Volume);
        Assert.Equal(0.0159m, klines.KlineData[1].Close);
    }

    [Fact]
    public void BinanceKlines_TruncatedReplyIsRefused()
    {
        Assert.ThrowsAny<Exception>(() => Read<BinanceKlineData>("""
            [[1499040000000,"1","2","0.5","1.5","10",1499644799999,"15",3,"5","7","0"],
             [1499644800000,"1.5","
            """));
    }

    [Fact]
    public void BinanceAlphaKlines_ComeWrappedInDataWithEveryFieldAsText()
    {
        var reply = Read<BinanceAlphaRestResponse<BinanceAlphaKlineData>>("""
            {"code":"000000","message":null,"data":[["1746748800000","0.00281","0.00301","0.00270","0.00290","123456.7","1746835199999","350.1","812","60000","170.2","0"]],"success":true}
            """);

        var row = Assert.Single(reply.Data!.KlineData);
        Assert.Equal(1746748800000L, row.OpenTime);
        Assert.Equal(0.00281m, row.Open);
        Assert.Equal(0.0029m, row.Close);
        Assert.Equal(1746835199999L, row.CloseTime);
        Assert.Equal(812, row.NumberOfTrades);
        Assert.Equal(123456.7m, row.Volume);
    }

    [Fact]
    public void BinanceAggTrades_TakeTheSideOfTheTaker()
    {
        // /fapi/v1/aggTrades: "m" is true when the buyer was the maker, so the seller took the trade.
        var symbol = new Symbol("BTCUSDT", ExchangeType.Binance, SymbolType.Future) { TickSize = 0.1m, StepSize = 0.001m };
        var trades = Read<BinanceFuturesTrade[]>("""
            [{"a":26129,"p":"67000.5","q":"0.010","f":27781,"l":27781,"T":1498793709153,"m":true},
             {"a":26130,"p":"67000.6","q":"0.020","f":27782,"l":27782,"T":1498793709154,"m":false}]
            """);

        Assert.Equal([OrderSide.Sell, OrderSide.Buy], trades.Select(t => t.ToTick(symbol).OrderSide));
    }

    [Fact]
    public void BinanceOrderBookSnapshot_KeepsPriceAndQuantityOfEachLevel()
    {
        var book = Read<BinanceSpotOrderBook>("""
            {"lastUpdateId":1027024,"bids":[["4.00000000","431.00000000"],["3.99","12.5"]],"asks":[["4.00000200","12.00000000"]]}
            """);

        Assert.Equal(1027024L, book.LastUpdateId);
        Assert.Equal(2, book.Bids.Count);
        // Scaled to the symbol's tick and step counts the way the order book stores levels.
        Assert.Equal(400L, book.Bids[0].Price.ToScaled(2));
        Assert.Equal(431000L, book.Bids[0].Quantity.ToScaled(3));
        Assert.Equal(399L, book.Bids[1].Price.ToScaled(2));
        Assert.Equal(12500L, book.Bids[1].Quantity.ToScaled(3));
        Assert.Equal(400000200L, Assert.Single(book.Asks).Price.ToScaled(8));
    }

    [Fact]
    public void BinanceSpotAccount_BalancesBecomeAssetsHoldingFreePlusLocked()
    {
        var account = Read<BinanceSpotAccount>("""
            {"makerCommission":15,"canTrade":true,"balances":[{"asset":"BTC","free":"4723846.89208129","locked":"0.00000000"},{"asset":"LTC","free":"4763368.68006011","locked":"1.5"}]}
            """);

        Assert.True(account.CanTrade);
        var assets = account.Assets.Select(a => a.ToAsset()).ToList();
        Assert.Equal(["BTC", "LTC"], assets.Select(a => a.Name));
        Assert.All(assets, a => Assert.Equal(AssetType.Spot, a.Type));
        Assert.Equal(4763370.18006011m, assets[1].TotalBalance);
        Assert.Equal(4763368.68006011m, assets[1].AvailableBalance);
    }

    [Fact]
    public void AsterFuturesAccountUpdate_WalletBalancesBecomeAssetUpdates()
    {
        // ACCOUNT_UPDATE event of the futures user stream: balances under a.B, wallet balance "wb".
        var message = Read<AsterFuturesAccountMessage>("""
            {"e":"ACCOUNT_UPDATE","E":1564745798939,"T":1564745798938,"a":{"m":"ORDER","B":[{"a":"USDT","wb":"122624.12345678","cw":"100.12345678","bc":"50.12345678"},{"a":"BUSD","wb":"1.5","cw":"1","bc":"0"}],"P":[]}}
            """);

        var updates = message.UpdateData.Balances.Select(b => b.ToAssetUpdate()).ToList();
        Assert.Equal(["USDT", "BUSD"], updates.Select(u => u.Name));
        Assert.All(updates, u => Assert.Equal(AssetType.Future, u.Type));
        Assert.Equal(122624.12345678m, updates[0].NewTotalBalance);
        Assert.Equal(1.5m, updates[1].NewTotalBalance);
    }

    [Fact]
    public void BinanceFuturesAccount_PositionsKeepSignedSizeEntryAndLeverage()
    {
        // /fapi/v2/account: the leverage comes as text, a short position as a negative amount.
        var account = Read<BinanceFuturesAccount>("""
            {"canTrade":true,"assets":[{"asset":"USDT","walletBalance":"23.72469206","unrealizedProfit":"0.00000000","availableBalance":"23.72469206"}],
             "positions":[{"symbol":"BTCUSDT","leverage":"20","entryPrice":"67000.5","unrealizedProfit":"-1.25","positionAmt":"-0.010"}]}
            """);

        var position = Assert.Single(account.Positions);
        Assert.Equal("BTCUSDT", position.Symbol);
        Assert.Equal(-0.01m, position.Quantity);
        Assert.Equal(67000.5m, position.EntryPrice);
        Assert.Equal(20, position.Leverage);
        var asset = Assert.Single(account.Assets).ToAsset();
        Assert.Equal(AssetType.Future, asset.Type);
        Assert.Equal(23.72469206m, asset.AvailableBalance);
    }

    [Fact]
    public void BinanceOrderReply_CarriesTheIdsTheOrderEventsUse()
    {
        var order = Read<BinanceOrder>("""
            {"symbol":"LTCBTC","origClientOrderId":"myOrder1","orderId":4,"orderListId":-1,"clientOrderId":"cancelMyOrder1","price":"2.00000000","status":"CANCELED"}
            """);

        Assert.Equal(4L, order.OrderID);
        Assert.Equal("cancelMyOrder1", order.ClientOrderID);
        Assert.Equal("myOrder1", order.OrigClientOrderID);
    }

    [Fact]
    public void AsterAggTrades_TakeTheSideOfTheTaker()
    {
        // /fapi/v3/aggTrades, in Binance's shape: "m" true means the seller took the trade.
        var symbol = new Symbol("BTCUSDT", ExchangeType.Aster, SymbolType.Future) { TickSize = 0.1m, StepSize = 0.001m };
        var trades = Read<AsterTrade[]>("""
            [{"a":26129,"p":"67000.5","q":"0.010","f":27781,"l":27781,"T":1498793709153,"m":true},
             {"a":26130,"p":"67000.6","q":"0.020","f":27782,"l":27782,"T":1498793709154,"m":false}]
            """);

        Assert.Equal([OrderSide.Sell, OrderSide.Buy], trades.Select(t => t.ToTick(symbol).OrderSide));
    }

    [Fact]
    public void AsterFuturesDepthUpdate_KeepsTheUpdateIdsAndLevels()
    {
        var update = Read<AsterFuturesOrderBookMessage>("""
            {"e":"depthUpdate","E":1571889248277,"T":1571889248276,"s":"BTCUSDT","U":390497796,"u":390497878,"pu":390497794,"b":[["7403.89","0.002"],["7403.90","3.906"]],"a":[["7405.96","3.340"]]}
            """);

        Assert.Equal(390497796L, update.FirstUpdateId);
        Assert.Equal(390497878L, update.LastUpdateId);
        Assert.Equal(2, update.Bids.Count);
        Assert.Equal(740390L, update.Bids[1].Price.ToScaled(2));
        Assert.Equal(3906L, update.Bids[1].Quantity.ToScaled(3));
        Assert.Equal(740596L, Assert.Single(update.Asks).Price.ToScaled(2));
    }

    [Fact]
    public void AsterFuturesDepthUpdate_TruncatedFrameIsRefused()
    {
        Assert.ThrowsAny<Exception>(() => Read<AsterFuturesOrderBookMessage>("""
            {"e":"depthUpdate","E":1571889248277,"s":"BTCUSDT","U":1,"u":2,"pu":0,"b":[["7403.89","0.002"],["74
            """));
    }
}
