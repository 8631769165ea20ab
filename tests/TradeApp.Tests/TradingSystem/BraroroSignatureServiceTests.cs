using System.Text;
using TradeApp.TradingSystem.Braroro;

namespace TradeApp.Tests.TradingSystem;

// The account server checks these signatures: V1 is SHA-256 over URL, query and secret; V2 is an
// HMAC-SHA256 keyed by the secret over method, path, query, body and timestamp joined by newlines.
public class BraroroSignatureServiceTests
{
    private readonly BraroroSignatureService _service = new();

    [Fact]
    public void Sign_V1_HashesUrlQueryAndSecretAsLowercaseHex()
    {
        Assert.Equal("109c46b6421f862f4791839ea1b646d171289895f4209aecc34fbfbe5f5f5099",
            _service.Sign("/v1/users/limits/" + "page=1" + "secret-1"));
    }

    [Fact]
    public void SignV2_SignsMethodPathQueryBodyAndTimestampInOrder()
    {
        // The query is empty: its line stays, so the body follows two newlines after the path.
        Assert.Equal("ddee45033d92d8c2a4447ad5c2a571891f389a021fd9c1effa7d62f427de1cb7",
            _service.SignV2("POST", "/v2/terminal/validatekey", "", Encoding.UTF8.GetBytes("{\"exchange\":1}"),
                "1700000000", "secret-2"));
    }
}
