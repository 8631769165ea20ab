using Braroro.OpenInterest.Protos;
using Google.Protobuf;

namespace TradeApp.Tests.BraroroJson;

/// <summary>
/// The open-interest stream's messages: the hand-written ones (TerminalResponse, ErrorResponse, ...)
/// and the generated rest of openinterest.proto travel together.
/// </summary>
public class OpenInterestProtosTests
{
    [Fact]
    public void AnUpdateBatchAndARequestSurviveTheWire()
    {
        var response = new TerminalResponse
        {
            OiUpdateBatch = new OiUpdateBatch
            {
                Updates =
                {
                    new OiUpdate { Exchange = 1, Symbol = "BTCUSDT", Candle = new OiCandleProto { TimeMs = 1_700_000_000_000, CloseCoin = 81234.5, CloseUsdt = 3.1e9 } },
                    new OiUpdate { Exchange = 4, Symbol = "ETHUSDT" },
                },
            },
        };

        // Assert.Equal uses the generated messages' value equality, so the update without a candle
        // must also come back without one.
        var read = TerminalResponse.Parser.ParseFrom(response.ToByteArray());

        Assert.Equal(TerminalResponse.PayloadOneofCase.OiUpdateBatch, read.PayloadCase);
        Assert.Equal(response, read);
        Assert.Equal(81234.5, read.OiUpdateBatch.Updates[0].Candle.CloseCoin);
        Assert.Equal("TerminalResponse", TerminalResponse.Descriptor.Name);

        // TerminalRequest holds its command in a oneof, read back through CommandCase.
        var request = new TerminalRequest { Version = "1", SubscribeOi = new SubscribeOiRequest { Exchange = 1, Symbol = "BTCUSDT" } };
        var readRequest = TerminalRequest.Parser.ParseFrom(request.ToByteArray());
        Assert.Equal(TerminalRequest.CommandOneofCase.SubscribeOi, readRequest.CommandCase);
        Assert.Equal("BTCUSDT", readRequest.SubscribeOi.Symbol);
    }
}
