using Braroro;
using Braroro.Enums;
using Google.Protobuf;

namespace TradeApp.Tests.BraroroJson;

/// <summary>
/// The listing server's symbol stream: a symbol as LightSymbol sends it, inside the hand-written
/// StreamResponse, read back.
/// </summary>
public class SymbolsStreamTests
{
    [Fact]
    public void ASymbolSnapshotKeepsItsSizesAndStateOnTheWire()
    {
        var light = new LightSymbol("BTCUSDT", ExchangeType.Binance, SymbolType.Future)
        {
            BaseAsset = "BTC",
            QuoteAsset = "USDT",
            TickSize = 0.1m,
            StepSize = 0.00001m,
            ContractValue = null,
            AllowedOrderTypes = (ulong)(OrderType.Market | OrderType.Limit),
            ListingTime = 1_700_000_000_000,
            ModifyState = 2,
        };
        var response = new StreamResponse { Response = new SymbolsResponse { Type = 0, Symbols = { light.ToProtoSymbol() } } };

        var symbol = Assert.Single(StreamResponse.Parser.ParseFrom(response.ToByteArray()).Response.Symbols);

        Assert.Equal("BTCUSDT", symbol.Name);
        // Title is not set on LightSymbol and comes back equal to Name.
        Assert.Equal("BTCUSDT", symbol.Title);
        Assert.Equal((uint)SymbolType.Future, symbol.Type);
        Assert.Equal(0.1m, symbol.TickSize);
        Assert.Equal(0.00001m, symbol.StepSize);
        // A null ContractValue goes on the wire as 0.
        Assert.Equal(0m, symbol.ContractValue);
        // MinLeverage is not set and reads −1.
        Assert.Equal(-1m, symbol.MinLeverage);
        // Market | Limit gives 3.
        Assert.Equal(3ul, symbol.AllowedOrderTypes);
        Assert.Equal(2u, symbol.ModifyState);
        Assert.Equal(1_700_000_000_000, symbol.ListingTime);
    }
}
