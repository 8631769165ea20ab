using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Newtonsoft.Json;
using TradeApp.Models.Exceptions;
using TradeApp.TradingSystem.Exchanges.Aster;
using TradeApp.TradingSystem.Exchanges.Binance;

namespace TradeApp.Tests.Exchanges;

public sealed class ExchangeSigningTests
{
    // The exchange's documented example: HMAC-SHA256 of the query string, lowercase hex.
    private const string Secret = "NhqMdurVZNhDcYAxH3XZu3Mcz5G0HFvS2l1XCnSvHtJF41MWplbaD0D1H7pFTf7v";
    private const string Query = "symbol=LTCBTC&side=BUY&type=LIMIT&timeInForce=GTC&quantity=1&price=0.1&recvWindow=5000&timestamp=1499827319559";
    private const string Signature = "c8db56825ae71d6d79447849e617115f4a920fa2acdcab2b053c4b2838bd6b71";

    [Fact]
    public void BinanceSignsTheQueryWithHmacSha256InLowercaseHex()
    {
        // This is the same secret and query, so the same lowercase hex is expected.
        Assert.Equal(Signature, new BinanceSignatureService(Secret).Sign(Query));
    }

    [Fact]
    public void AsterApiKeySigningFollowsTheSameHmacRule()
    {
        // Aster's API-key service must give exactly the Binance digest for the same input.
        Assert.Equal(Signature, new AsterSignatureService(Secret).Sign(Query));
    }

    [Fact]
    public void BlankSecretIsRefusedBeforeAnythingIsSigned()
    {
        // A whitespace-only secret counts as blank. Each service refuses it in its constructor.
        Assert.Throws<AppException>(() => new BinanceSignatureService(" "));
        Assert.Throws<AppException>(() => new AsterSignatureService(""));
        Assert.Throws<AppException>(() => new AsterPublicWalletSignatureService(""));
    }

    [Fact]
    public void AsterWalletSignatureRecoversToTheAgentAddress()
    {
        // A fresh key each run, so the check never depends on one fixed key.
        var agent = EthECKey.GenerateKey();
        var payload = "symbol=BTCUSDT&side=BUY&type=MARKET&quantity=0.01&timestamp=1700000000000";

        var signature = new AsterPublicWalletSignatureService(agent.GetPrivateKey()).Sign(payload);

        // The verifier rebuilds the typed data the exchange expects: domain AsterSignTransaction,
        // version 1, chain 1666, zero contract, one "msg" field holding the payload.
        var typedData = JsonConvert.SerializeObject(new
        {
            types = new
            {
                EIP712Domain = new[]
                {
                    new { name = "name", type = "string" },
                    new { name = "version", type = "string" },
                    new { name = "chainId", type = "uint256" },
                    new { name = "verifyingContract", type = "address" },
                },
                Message = new[] { new { name = "msg", type = "string" } },
            },
            primaryType = "Message",
            domain = new
            {
                name = "AsterSignTransaction",
                version = "1",
                chainId = 1666,
                verifyingContract = "0x0000000000000000000000000000000000000000",
            },
            message = new { msg = payload },
        });
        // Recovery gives the signer's address only if this typed data hashes the same as what was
        // signed. Any differing domain or message field yields another address.
        var recovered = new Eip712TypedDataSigner().RecoverFromSignatureV4(typedData, signature);

        // Hex addresses may differ only in checksum letter case, so the comparison ignores case.
        Assert.Equal(agent.GetPublicAddress(), recovered, ignoreCase: true);
    }
}
